/*
 * Creates or reopens a certificate authority kept as files in one directory. Init either generates
 * a root CA certificate, plus an optional chain of intermediates, and writes its .pfx, .cer and
 * password files, or, when the .pfx already exists, reads the password and certificate back to
 * recover the CA name. Init has to run before MakeDeviceCertificate or MakeServerCertificate,
 * because those sign with m_rootPassword, which Init may generate or load from pwd.txt. New
 * certificates are signed by the root or a numbered intermediate and saved as "<subject>.pfx" with
 * the signer's chain. Dispose releases only the certificate that Init loaded.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Belveza.Security.Certificates
{
    public class CACertificateAuthority : IDisposable
    {
        private string m_dirPath = null;
        private string m_rootPassword = null;
        private string m_caName = null;
        private string m_caPfxFileName = null;

        private X509Certificate m_caCertificate = null;
        private int m_validDays = CertificateGlobals.ValidDaysClientCert;
        private int m_keySize = CertificateGlobals.KeySize;

        /// <summary>
        /// An argument naming an existing file is taken as the CA's .pfx, and its folder becomes
        /// the working directory. Anything else, including a directory that does not exist yet,
        /// becomes the working directory. A null argument makes File.Exists false, so m_dirPath
        /// stays null.
        /// </summary>
        public CACertificateAuthority(string dirPathOrPfxFile = null, string caName = null, string rootPassword = null) 
        {
            if (File.Exists(dirPathOrPfxFile))
            {
                m_caPfxFileName = dirPathOrPfxFile;
                m_dirPath = Path.GetDirectoryName(dirPathOrPfxFile);
            }
            else
            {
                m_dirPath = dirPathOrPfxFile;
            }
            m_rootPassword = rootPassword;
            m_caName = caName;
        }

        public void Dispose()
        {
            if (m_caCertificate != null)
            {
                m_caCertificate.Dispose();
                m_caCertificate = null;
            }
        }

        /// <summary>
        /// When no explicit .pfx was given, this falls back to "ca.pfx" inside the working
        /// directory. The setter lets callers point at a different file.
        /// </summary>
        public string CAPFXFileName
        {
            get
            {
                string result = m_caPfxFileName;
                if (string.IsNullOrEmpty(result))
                {
                    //  no file specified. Go for default
                    result = Path.Combine(m_dirPath, "ca.pfx");
                }
                return result;
            }
            set => m_caPfxFileName = value;
        }

        /// <summary>
        /// Init uses this to choose between generating a new CA and loading the existing one.
        /// </summary>
        public bool Exists
        {
            get
            {
                string pfxFileName = this.CAPFXFileName;
                if (File.Exists(pfxFileName))
                    return true;
                else
                    return false;
            }
        }

        public string Name { get => m_caName;  }

        public int ValidDays { get => m_validDays; set => m_validDays = value; }
        public int KeySize { get => m_keySize; set => m_keySize = value; }

        /// <summary>
        /// A null or 0 intermediateCount creates only the root. For example, 2 creates
        /// "intermediate-1" signed by the root and "intermediate-2" signed by intermediate-1. With
        /// overwrite false and an existing .pfx, nothing is generated and the existing files are
        /// read instead.
        /// </summary>
        public void Init(int? intermediateCount = null, bool overwrite = false)
        {
            string passwordFile = Path.Combine(m_dirPath, "pwd.txt");
            string pfxFile = CAPFXFileName;
            string certFile = Path.Combine(m_dirPath, "ca.cer");
            if (!Exists || overwrite)
            {
                // A name is required only on the generating path; the load path takes it from the
                // certificate's subject.
                if (string.IsNullOrEmpty(m_caName))
                    throw new ArgumentException("Certificate authority name is empty");

                if (!Directory.Exists(m_dirPath))
                    Directory.CreateDirectory(m_dirPath);

                // Without a supplied password, a random one is generated and stored encrypted in
                // pwd.txt so that the load branch can recover it later. A caller-supplied password
                // is never written to disk.
                if (string.IsNullOrEmpty(m_rootPassword))
                {
                    // generate random password
                    m_rootPassword = new PasswordGenerator().Generate();
                    
                    // configure password in crypted format
                    string pwd = Utils.EncryptPassword(m_rootPassword);
                    File.WriteAllText(passwordFile, pwd, Encoding.Default);
                }

                // generate the root certificate
                // the root certificate will have a validity period of 10 years
                var ca = CertificateTools.CreateCaCertificate(m_caName, m_rootPassword, keyStrength: m_keySize, validYears: 10);
                CertificateTools.SaveCertificateToPfxFile(pfxFile, m_rootPassword, ca);

                // write the certificate file
                var pubKeyCert = CertificateTools.ExportCertificatePublicKey(ca);
                // The .cer holds only the public certificate in DER form, so it can be handed out
                // without the password.
                var rawContent = pubKeyCert.Export(X509ContentType.Cert);
                File.WriteAllBytes(certFile, rawContent);
                var parent = ca;
                // Accumulates the public certificates above each new intermediate's direct signer.
                // Each intermediate's .pfx receives its whole chain: the signer passed separately,
                // plus these ancestors.
                X509Certificate2Collection caCollection = new X509Certificate2Collection();
                if (intermediateCount != null)
                {
                    // generate intermediate certificates if needed
                    for (int certNo = 1; certNo <= intermediateCount; certNo += 1)
                    {
                        // Every intermediate uses the root password, the configured key size and a
                        // 10-year validity.
                        var subCa = CertificateTools.CreateCaCertificate($"{m_caName} - Intermediate {certNo}", m_rootPassword, parent, keyStrength: m_keySize, validYears: 10);
                        var subPubKeyCert = CertificateTools.ExportCertificatePublicKey(parent);

                        // These names match the file MakeDeviceCertificate builds from
                        // intermediateIndex.
                        string subCaPfxFileName = Path.Combine(m_dirPath, $"intermediate-{certNo}.pfx");
                        string subCaCertFileName = Path.Combine(m_dirPath, $"intermediate-{certNo}.cer");

                        CertificateTools.SaveCertificateToPfxFile(subCaPfxFileName, m_rootPassword, subCa, subPubKeyCert, caCollection);

                        // Adding happens after saving. Trace: intermediate-1 is saved with the
                        // root as signer and an empty collection, and intermediate-2 is saved with
                        // intermediate-1 as signer and the root in the collection.
                        caCollection.Add(subPubKeyCert);

                        var subCaPubKeyCert = CertificateTools.ExportCertificatePublicKey(subCa);
                        var subRawContent = subCaPubKeyCert.Export(X509ContentType.Cert);
                        File.WriteAllBytes(subCaCertFileName, subRawContent);

                        // setup the parent certificate for next intermediate certificate
                        parent = subCa;
                    }
                }
            }
            else
            {
                // certificate authority already exists, load the requiered files
                if (File.Exists(passwordFile))
                {
                    // If pwd.txt is missing, the password given to the constructor is kept as it
                    // is.
                    m_rootPassword = File.ReadAllText(passwordFile, Encoding.Default);
                    // The stored text is decrypted only when Utils.IsEncrypted recognises it, so a
                    // plain-text pwd.txt is accepted too.
                    if(Utils.IsEncrypted(m_rootPassword))
                        m_rootPassword = Utils.DecryptPassword(m_rootPassword);
                }

                // load CA certificate
                if (File.Exists(certFile))
                {
                    // The public .cer is tried first because it needs no password; otherwise the
                    // .pfx is opened with the password.
                    m_caCertificate = X509Certificate.CreateFromCertFile(certFile);
                    m_caName = m_caCertificate.Subject;
                }
                else
                {
                    // file does not exists, load certificate from pfx file if possible
                    m_caCertificate = CertificateTools.OpenPFX(pfxFile, m_rootPassword);
                    m_caName = m_caCertificate.Subject;
                }

                // format the subject name, since we receive the whole X.500 subject name and need only CN
                m_caName = CertificateTools.GetCommonName(m_caName);
            }
        }

        /// <summary>
        /// Signs with ca.pfx, or with intermediate-&lt;intermediateIndex&gt;.pfx when an index is
        /// given (index 2 uses intermediate-2.pfx). The subject name goes straight into the output
        /// file name, so an existing "&lt;subject&gt;.pfx" is overwritten by the save.
        /// </summary>
        public string MakeDeviceCertificate(string deviceSubjectName, int? intermediateIndex = null, string[] altDnsNames = null,string[] ipAddresses = null, bool webServer = false)
        {
            string pfxFileName = CAPFXFileName;
            if (intermediateIndex != null)
            {
                pfxFileName = Path.Combine(m_dirPath, "intermediate-" + intermediateIndex.Value.ToString() + ".pfx");
            }
            var (certWithPrivateKey, parentCollection) = CertificateTools.LoadCertificateAndCollectionFromPfx(pfxFileName, m_rootPassword);
            if (certWithPrivateKey == null)
            {
                // The signer's private key is required to sign, so the method stops here before
                // creating anything.
                throw new Exception("Could not load a certificate with private key from " + pfxFileName + ".");
            }

            var signedCert = CertificateTools.CreateAndSignCertificate(subjectName: deviceSubjectName, signingCertificate: certWithPrivateKey,
                m_keySize, m_validDays, webServer: webServer, altDnsNames: altDnsNames, ipAddresses: ipAddresses);

            string pfxFile = Path.Combine(m_dirPath, deviceSubjectName + ".pfx");
            // The signer's public certificate is appended to the chain read from its .pfx. The new
            // .pfx therefore carries the signer and everything above it.
            var subPubKeyCert = CertificateTools.ExportCertificatePublicKey(certWithPrivateKey);
            parentCollection.Add(subPubKeyCert);

            // The device file is protected with the same password as the CA files.
            CertificateTools.SaveCertificateToPfxFile(pfxFile, m_rootPassword, signedCert, certWithPrivateKey, parentCollection);
            
            return pfxFile;
        }
        /// <summary>
        /// Behaves like MakeDeviceCertificate with webServer set to true, using the same file
        /// naming and signer choice.
        /// </summary>
        public string MakeServerCertificate(string serverSubjectName, int? intermediateIndex = null, string[] altDnsNames = null, string[] ipAddresses = null)
        {
            return MakeDeviceCertificate(serverSubjectName,  intermediateIndex, altDnsNames, ipAddresses, webServer:true);
        }

        public override string ToString()
        {
            // Returns null until the constructor or Init has set a name.
            return this.Name;
        }
    }
}
