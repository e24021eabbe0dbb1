using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Security;

/// <summary>
/// Creates, signs, loads and saves X.509 certificates with .NET's own cryptography.
/// </summary>
public static class CertificateTools
{
    /// <summary>
    /// Creates a CA certificate with its exportable private key, self-signed without parent, else signed by parent.
    /// </summary>
    public static X509Certificate2 CreateCaCertificate(string subjectName, string password, X509Certificate2 parent = null, int keyStrength = 256, int validYears = 10)
    {
        var cert = createCertificate(subjectName, keyStrength, parent, DateTimeOffset.UtcNow.AddYears(validYears), request =>
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        });
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12, password), password, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Creates an end-entity certificate CN=subjectName signed by signingCertificate, returned with its private key.
    /// </summary>
    public static X509Certificate2 CreateAndSignCertificate(string subjectName, X509Certificate2 signingCertificate, int keySize, int validDays, bool webServer = false, string[] altDnsNames = null, string[] ipAddresses = null)
    {
        return createCertificate(subjectName, keySize, signingCertificate, DateTimeOffset.UtcNow.AddDays(validDays), request =>
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            var usage = new Oid(webServer ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2");
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { usage }, false));
            if (altDnsNames == null && ipAddresses == null)
                return;
            var names = new SubjectAlternativeNameBuilder();
            foreach (var dnsName in altDnsNames ?? [])
                names.AddDnsName(dnsName);
            foreach (var ipAddress in ipAddresses ?? [])
                names.AddIpAddress(IPAddress.Parse(ipAddress));
            request.CertificateExtensions.Add(names.Build());
        });
    }

    private static X509Certificate2 createCertificate(string subjectName, int keyStrength, X509Certificate2 issuer, DateTimeOffset notAfter, Action<CertificateRequest> addExtensions)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(subjectName);
        RSA rsa = null;
        ECDsa ecdsa = null;
        CertificateRequest request;
        if (CertificateGlobals.UseRSA)
            request = new CertificateRequest(subject.Build(), rsa = RSA.Create(keyStrength), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        else
            request = new CertificateRequest(subject.Build(), ecdsa = ECDsa.Create(ECCurve.CreateFromFriendlyName("nistP" + keyStrength)), HashAlgorithmName.SHA256);

        addExtensions(request);
        var keyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
        request.CertificateExtensions.Add(keyIdentifier);
        request.CertificateExtensions.Add(issuer == null
            ? X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(keyIdentifier)
            : X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));

        var notBefore = DateTimeOffset.UtcNow;
        if (issuer == null)
            return request.CreateSelfSigned(notBefore, notAfter);

        // a certificate may not outlive its issuer
        if (notAfter > issuer.NotAfter)
            notAfter = issuer.NotAfter;
        using var cert = request.Create(issuer, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        return rsa != null ? cert.CopyWithPrivateKey(rsa) : cert.CopyWithPrivateKey(ecdsa);
    }

    /// <summary>
    /// Writes a password-protected PKCS#12 file holding the certificate with its private key, then issuer and
    /// chain as public certificates only. With createBackup an existing file is first copied to fileName.bak.
    /// </summary>
    public static void SaveCertificateToPfxFile(string fileName, string password, X509Certificate2 certificate, X509Certificate2 issuer = null, X509Certificate2Collection chain = null, bool createBackup = false)
    {
        var collection = new X509Certificate2Collection(certificate);
        var others = new List<X509Certificate2> { issuer };
        if (chain != null)
            others.AddRange(chain);
        foreach (var other in others)
        {
            if (other != null && !collection.Any(c => c.Thumbprint == other.Thumbprint))
                collection.Add(ExportCertificatePublicKey(other));
        }

        if (createBackup && File.Exists(fileName))
            File.Copy(fileName, fileName + ".bak", true);
        File.WriteAllBytes(fileName, collection.Export(X509ContentType.Pkcs12, password));
    }

    /// <summary>
    /// Returns the certificate without its private key.
    /// </summary>
    public static X509Certificate2 ExportCertificatePublicKey(X509Certificate2 cert)
    {
        return X509CertificateLoader.LoadCertificate(cert.RawData);
    }

    /// <summary>
    /// Opens a PFX file and returns its certificate with a private key.
    /// </summary>
    public static X509Certificate2 OpenPFX(string fileName, string password)
    {
        return X509CertificateLoader.LoadPkcs12FromFile(fileName, password, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Opens a PFX file and returns its certificate with a private key and a collection of its other certificates.
    /// </summary>
    public static (X509Certificate2, X509Certificate2Collection) LoadCertificateAndCollectionFromPfx(string fileName, string password)
    {
        var all = X509CertificateLoader.LoadPkcs12CollectionFromFile(fileName, password, X509KeyStorageFlags.Exportable);
        var certificate = all.FirstOrDefault(c => c.HasPrivateKey);
        var others = new X509Certificate2Collection();
        foreach (var cert in all)
        {
            if (cert != certificate)
                others.Add(cert);
        }
        return (certificate, others);
    }

    /// <summary>
    /// Returns the common name (CN) of an X.500 name, or null when it has none.
    /// </summary>
    public static string GetCommonName(string subject)
    {
        var name = new X500DistinguishedName(subject);
        return name.EnumerateRelativeDistinguishedNames().Where(n => n.GetSingleElementType().Value == "2.5.4.3").Select(n => n.GetSingleElementValue()).FirstOrDefault();
    }
}
