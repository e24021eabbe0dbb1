/*
 * Pairs a readable LicenseCertificate with its encrypted text in one XML file.
 * LicenseCertificate.Load recognises this wrapper and decrypts only CryptedVersion. MakeContainer
 * builds a container from a certificate and password, or converts an existing encrypted license
 * file in place after making a dated backup.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace Belveza.Security.LicenseManagement
{
    [XmlRoot("licensecertificatecontainer")]
    public class LicenseCertificateContainer
    {
        [XmlElement("plainversion")] public LicenseCertificate PlainVersion { get => m_plainVersion; set => m_plainVersion = value; }
        [XmlElement("cryptedversion")] public string CryptedVersion { get => m_cryptedVersion; set => m_cryptedVersion = value; }

        /// <summary>
        /// Returns true when CryptedVersion can be decrypted and parsed through
        /// LicenseCertificate.Load, which also tries the MD5 form of the password. Any exception
        /// yields false, and an empty crypted version yields false without trying.
        /// </summary>
        public bool CheckPassword(string password)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(m_cryptedVersion))
            {
                using (MemoryStream mstm = new MemoryStream(Encoding.Default.GetBytes(m_cryptedVersion)))
                {
                    try
                    {

                        LicenseCertificate.Load(mstm, password);
                        result = true;
                    }
                    catch (Exception) { }
                }
            }
            return result;
        }

        public static bool IsContainerFile(string fileName)
        {
            bool result = false;
            if (File.Exists(fileName))
            {
                var xmlData = File.ReadAllText(fileName);
                result = IsContainerXml(xmlData);
            }
            return result;
        }

        /// <summary>
        /// Detection is a substring check for the closing root tag, not an XML parse.
        /// </summary>
        public static bool IsContainerXml(string xmlData)
        {
            if (xmlData.Contains("</licensecertificatecontainer>"))
                return true;
            return false;
        }

        public static LicenseCertificateContainer FromFile(string fileName)
        {
            using (FileStream fis = File.OpenRead(fileName))
            {
                return FromStream(fis);
            }
        }

        public static LicenseCertificateContainer FromString(string str)
        {
            using (var sreader = new StringReader(str))
            {
                var xmls = new XmlSerializer(typeof(LicenseCertificateContainer));
                return (LicenseCertificateContainer)xmls.Deserialize(sreader);
            }
        }

        /// <summary>
        /// Writes the new container to licFile, replacing any existing content.
        /// </summary>
        public static LicenseCertificateContainer MakeContainer(LicenseCertificate cer, string licFile, string password)
        {
            LicenseCertificateContainer result = new LicenseCertificateContainer();
            result.PlainVersion = cer;
            result.CryptedVersion = cer.GetEncryptedVersion(password);
            result.Save(licFile);
            return result;
        }

        public static LicenseCertificateContainer MakeContainer(LicenseCertificate cer, Stream licStream, string password)
        {
            LicenseCertificateContainer result = new LicenseCertificateContainer();
            result.PlainVersion = cer;
            result.CryptedVersion = cer.GetEncryptedVersion(password);
            result.Save(licStream);
            return result;
        }

        /// <summary>
        /// licFile must hold a bare encrypted license. After a successful Load with the password,
        /// its whole text becomes CryptedVersion unchanged, and the file is then overwritten with
        /// the container XML.
        /// </summary>
        public static LicenseCertificateContainer MakeContainer(string licFile, string password)
        {
            LicenseCertificate cer = LicenseCertificate.Load(licFile, password);
            LicenseCertificateContainer result = new LicenseCertificateContainer();

            result.PlainVersion = cer;
            result.CryptedVersion = File.ReadAllText(licFile);

            // The backup name is licFile plus "_", the current date as yyyyMMdd, and ".bak".
            // Converting twice on the same day replaces that day's backup.
            string backupFileName = licFile + "_" + DateTime.Now.ToString("yyyyMMdd") + ".bak";
            if (File.Exists(backupFileName))
            {
                // backup file exists for today
                File.Delete(backupFileName);
            }
            File.Copy(licFile, backupFileName);
            result.Save(licFile);
            return result;
        }

        public static LicenseCertificateContainer FromStream(Stream stm)
        {
            XmlSerializer xmls = new XmlSerializer(typeof(LicenseCertificateContainer));
            return (LicenseCertificateContainer)xmls.Deserialize(stm);
        }

        public void Save(string fileName)
        {
            // FileMode.Create truncates an existing file before the container is written.
            using (FileStream fos = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(fos);
            }
        }

        /// <summary>
        /// The stream is not closed here; the caller keeps ownership of it.
        /// </summary>
        public void Save(Stream stm)
        {
            XmlSerializer xmls = new XmlSerializer(typeof(LicenseCertificateContainer));
            xmls.Serialize(stm, this);

        }

        private string m_cryptedVersion = null;
        private LicenseCertificate m_plainVersion = null;
    }
}
