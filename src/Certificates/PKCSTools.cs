/*
 * Opens a PKCS#12 file with BouncyCastle and converts its private key, certificate and chain
 * certificates to PEM text. The results are keyed by file-style names: "key.pem", "cert.cer" and
 * "chainN.cer". ExportToPEM does the encoding for any object BouncyCastle's PemWriter accepts.
 */
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;


namespace Belveza.Security.Certificates
{
    public class PKCSTools
    {
        public static string ExportToPEM(object obj)
        {
            // The PEM text is built in memory and returned as one string once WriteObject has run.
            using (StringWriter textWriter = new StringWriter())
            {
                Org.BouncyCastle.OpenSsl.PemWriter pemWriter = new Org.BouncyCastle.OpenSsl.PemWriter(textWriter);
                pemWriter.WriteObject(obj);
                return textWriter.ToString();
            }
        }

        public static Dictionary<string, string> GetPEMData(string pfxFileName, string pwd = null)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (var fs = File.OpenRead(pfxFileName))
            {
                var builder = new Pkcs12StoreBuilder();
                var store = builder.Build();
                // A null password is loaded as an empty password.
                store.Load(fs, (pwd ?? string.Empty).ToCharArray());
                // The keys are fixed names, so in a store with several aliases a later alias
                // overwrites the entries of an earlier one.
                foreach (string alias in store.Aliases)
                {
                    Org.BouncyCastle.Pkcs.AsymmetricKeyEntry key = null;
                    Org.BouncyCastle.Pkcs.X509CertificateEntry cert = null;
                    Org.BouncyCastle.Pkcs.X509CertificateEntry[] chain = null;

                    // A failing lookup is ignored, so an alias with no key or no chain simply
                    // yields fewer entries.
                    try { cert = store.GetCertificate(alias); } catch (Exception) { }
                    try { key = store.GetKey(alias); } catch (Exception) { }
                    try { chain = store.GetCertificateChain(alias); } catch (Exception) { }

                    if (key != null)
                    {
                        result["key.pem"] = PKCSTools.ExportToPEM(key.Key);
                    }

                    if (cert != null)
                    {
                        result["cert.cer"] = PKCSTools.ExportToPEM(cert.Certificate);
                    }

                    if (chain != null)
                    {
                        int idx = 0;
                        foreach (var certEntry in chain)
                        {
                            // Chain entry 0 is skipped. A three-certificate chain therefore
                            // produces only chain1.cer and chain2.cer.
                            if (idx != 0)
                            {
                                result["chain" + idx.ToString() + ".cer"] = PKCSTools.ExportToPEM(certEntry.Certificate);
                            }
                            idx += 1;
                        }
                    }
                }
            }
            return result;
        }
    }
}
