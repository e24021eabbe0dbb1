/*
 * Rewrites a PFX in place so that it holds its private-key certificate together with extra
 * certificates read from PEM or binary files. The PFX is split into its first keyed certificate
 * and the rest. Certificates from each given file are merged in, with duplicates removed by
 * thumbprint. The result is saved through CertificateTools.SaveCertificateToPfxFile with the same
 * password. LoadCertificatesFromFile parses each file, and AddIfMissing keeps the certificates
 * unique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Belveza.Security;

public class CertificateJoiner
{
    /// <summary>
    /// join multiple certificates together with the PFX file into one
    /// dest pfx, the PFX file must contain the private key
    /// </summary>
    public static void JoinCertificates(string pfxFileName, string[] certFiles, string pfxPassword = "changeit")
    {
        if (string.IsNullOrWhiteSpace(pfxFileName))
            throw new ArgumentException("pfxFileName must be a valid filename.", nameof(pfxFileName));

        if (!File.Exists(pfxFileName))
            throw new FileNotFoundException("The PFX file does not exist.", pfxFileName);

        if (certFiles is null || certFiles.Length == 0)
            throw new ArgumentException("At least one certificate file must be provided.", nameof(certFiles));

        // Exportable is set so the private key can be written out again when the file is saved.
        X509Certificate2Collection sourceCertificates = new X509Certificate2Collection();
        sourceCertificates.Import(
            pfxFileName,
            pfxPassword,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

        X509Certificate2 leafCertificate = null;
        X509Certificate2Collection chainCertificates = new X509Certificate2Collection();
        // Thumbprints are compared ignoring case. This set is the only record of which
        // certificates chainCertificates already holds.
        HashSet<string> knownThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (X509Certificate2 certificate in sourceCertificates)
        {
            // Only the first certificate with a private key becomes the leaf. Any later keyed
            // certificate is treated as a chain certificate.
            if (leafCertificate == null && certificate.HasPrivateKey)
            {
                leafCertificate = certificate;
                continue;
            }

            AddIfMissing(chainCertificates, knownThumbprints, certificate);
        }

        if (leafCertificate == null)
            throw new InvalidOperationException("The PFX file does not contain a certificate with a private key.");

        foreach (string certFile in certFiles)
        {
            // Blank entries are skipped, but a missing file aborts the whole join before anything
            // is written.
            if (string.IsNullOrWhiteSpace(certFile))
                continue;

            if (!File.Exists(certFile))
                throw new FileNotFoundException("The certificate file does not exist.", certFile);

            foreach (X509Certificate2 certificate in LoadCertificatesFromFile(certFile))
            {
                // Skips any copy of the leaf so it is not stored a second time among the chain
                // certificates.
                if (string.Equals(certificate.Thumbprint, leafCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    continue;

                AddIfMissing(chainCertificates, knownThumbprints, certificate);
            }
        }

        // With nothing to add, the leaf is saved alone. Otherwise the first collected certificate,
        // in order PFX first and then files, becomes the issuer, and the rest are passed as
        // additional certificates. For example, a PFX holding leaf and A, plus a file holding A
        // and B, gives issuer A and additional B.
        if (chainCertificates.Count == 0)
        {
            CertificateTools.SaveCertificateToPfxFile(pfxFileName, pfxPassword, leafCertificate, null, null, false);
            return;
        }

        X509Certificate2 issuerCertificate = chainCertificates[0];
        X509Certificate2Collection additionalCertificates = null;

        if (chainCertificates.Count > 1)
        {
            additionalCertificates = new X509Certificate2Collection();
            for (int i = 1; i < chainCertificates.Count; i++)
                additionalCertificates.Add(chainCertificates[i]);
        }

        CertificateTools.SaveCertificateToPfxFile(
            pfxFileName,
            pfxPassword,
            leafCertificate,
            issuerCertificate,
            additionalCertificates,
            false);
    }

    /// <summary>
    /// Text containing a PEM header yields one certificate per BEGIN/END block, with whitespace
    /// stripped before base64 decoding. Otherwise the whole file goes to the X509Certificate2
    /// constructor, for example a DER file. As an iterator, it parses only as the caller
    /// enumerates.
    /// </summary>
    static IEnumerable<X509Certificate2> LoadCertificatesFromFile(string certFile)
    {
        string fileContent = File.ReadAllText(certFile);

        if (fileContent.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Regex pemRegex = new Regex(
                "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in pemRegex.Matches(fileContent))
            {
                string base64Data = Regex.Replace(match.Groups[1].Value, @"\s+", string.Empty);
                if (string.IsNullOrWhiteSpace(base64Data))
                    continue;

                yield return new X509Certificate2(Convert.FromBase64String(base64Data));
            }

            yield break;
        }

        yield return new X509Certificate2(certFile);
    }

    static void AddIfMissing(
        X509Certificate2Collection certificates,
        HashSet<string> knownThumbprints,
        X509Certificate2 certificate)
    {
        // Null certificates, or ones without a thumbprint, are dropped silently. HashSet.Add
        // returns false for a repeat, so only the first occurrence is kept.
        if (certificate == null || string.IsNullOrWhiteSpace(certificate.Thumbprint))
            return;

        if (knownThumbprints.Add(certificate.Thumbprint))
            certificates.Add(certificate);
    }
}
