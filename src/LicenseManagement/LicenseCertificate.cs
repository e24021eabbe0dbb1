/*
 * Describes an XML-serializable license: licensee, partner, products, editions, options and host
 * names, plus issue and expiry times stored as numbers. Load reads plain XML when no password is
 * given. With a password it decrypts the text first, and that text may be wrapped in a
 * LicenseCertificateContainer. GetEncryptedVersion produces the encrypted text, and Verify checks
 * expiry and host name against the current machine.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;
using Belveza.Security;
using System.Linq;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    [XmlRoot("licensecertificate")]
    public class LicenseCertificate : Interfaces.ILicenseCertificate
    {
        private long m_issueDate = 0;
        private Licensee m_licensee = null;
        private Partner m_partner = null;
        private ProductCollection m_products = new ProductCollection();
        private long m_validUntil = 0;
        private string m_serialNumber = string.Empty;
        private EditionCollection m_editions = new EditionCollection();
        private LicenseOptionCollection m_options = new LicenseOptionCollection();
        private HostNameCollection m_hostNames = new HostNameCollection();

        public LicenseCertificate()
        {
            // Stores the issue time as milliseconds since 1970-01-01 UTC; for example, 1.5 seconds
            // after that instant gives 1500.
            m_issueDate = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Without a password the stream is parsed as plain XML. With one, the whole stream is read
        /// as UTF-8 text, and if it is container XML only its crypted part is used.
        /// </summary>
        public static LicenseCertificate Load(Stream stm, string password = null)
        {
            LicenseCertificate cert = null;
            XmlSerializer xmls = new XmlSerializer(typeof(LicenseCertificate));
            if (string.IsNullOrEmpty(password))
            {
                cert = (LicenseCertificate)xmls.Deserialize(stm);
            }
            else
            {
                // Tries the password exactly as given, then the result of Utils.MD5 on it.
                string[] pwdToTry = new string[] { password, Utils.MD5(password) };
                StreamReader sreader = new StreamReader(stm, System.Text.Encoding.UTF8);
                string strData = sreader.ReadToEnd();
                if (LicenseCertificateContainer.IsContainerXml(strData))
                {
                    var container = LicenseCertificateContainer.FromString(strData);
                    strData = container.CryptedVersion;
                }

                foreach (var pwd in pwdToTry)
                {
                    try
                    {
                        using (MemoryStream mstm = new MemoryStream())
                        {
                            // The text is decoded to bytes, decrypted, and then deserialized from
                            // the same memory stream.
                            var data = DESPasswortCrypt.DecodeDataArray(strData);
                            mstm.Write(data, 0, data.Length);

                            mstm.Seek(0, SeekOrigin.Begin);
                            var decrData = Utils.DecryptStream(mstm, pwd);

                            // SetLength(0) drops the encrypted bytes before the decrypted ones are
                            // written, so no stale tail is left when the decrypted data is
                            // shorter.
                            mstm.SetLength(0);
                            mstm.Write(decrData, 0, decrData.Length);
                            mstm.Seek(0, SeekOrigin.Begin);

                            cert = (LicenseCertificate)xmls.Deserialize(mstm);
                        }

                    }
                    catch (Exception)
                    {
                        // A failure in any step (decoding, decrypting or parsing) moves on to the
                        // next candidate. The break after the try stops at the first success.
                        continue;
                    }
                    break;
                }
                // Reached only when every candidate password failed.
                if (cert == null) throw new Exception("Invalid password for license file");
            }
            return cert;
        }

        /// <summary>
        /// Serializes this license to XML, encrypts it with the password and encodes the bytes as
        /// text. MakeContainer stores the result as the container's CryptedVersion.
        /// </summary>
        public string GetEncryptedVersion(string password)
        {
            XmlSerializer xmls = new XmlSerializer(typeof(LicenseCertificate));
            using (MemoryStream mstm = new MemoryStream())
            {
                xmls.Serialize(mstm, this);
                mstm.Seek(0, SeekOrigin.Begin);
                var data = DESPasswortCrypt.EncryptStream(mstm, password);
                return DESPasswortCrypt.EncodeDataArray(data);
            }
        }

        public static LicenseCertificate Load(string fileName, string password = null)
        {
            LicenseCertificate cert = null;
            using (FileStream fs = File.OpenRead(fileName))
            {
                cert = Load(fs, password);
            }
            return cert;
        }

        /// <summary>
        /// Tries each MAC address reported by Utils.GetMACAddress as the password. The loop does
        /// not stop early, so the last address that loads wins. It throws only if none of them
        /// load.
        /// </summary>
        public static LicenseCertificate LoadByMACAddress(string fileName)
        {
            LicenseCertificate cert = null;
            var addrs = Utils.GetMACAddress();
            foreach (string strMAC in addrs)
            {
                try
                {
                    cert = LicenseCertificate.Load(fileName, strMAC);
                }
                catch (Exception)
                {
                }
            }

            if (cert == null)
                throw new Exception("Cannot load license certificate by active MAC address");
            return cert;
        }

        [XmlElement("issuedate")]
        [ReadOnly(true)]
        public long IssueDateAsNumber { get => m_issueDate; set => m_issueDate = value; }

        [XmlIgnore()]
        [ReadOnly(true)]
        public DateTime? IssueDate
        {
            get
            {
                DateTime? result = null;
                // A value of 0 or less means no issue date, and null is returned.
                if (m_issueDate > 0)
                    result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(m_issueDate);
                return result;
            }
        }

        [Browsable(false)]
        [XmlArray("editions")]
        [XmlArrayItem("edition")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public EditionCollection Editions { get => m_editions; set => m_editions = value; }

        [Browsable(false)]
        [XmlArray("hostnames")]
        [XmlArrayItem("hostname")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public HostNameCollection HostNames { get => m_hostNames; set => m_hostNames = value; }

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        [XmlElement("licensee")]
        public Licensee Licensee { get => m_licensee; set => m_licensee = value; }

        [Browsable(false)]
        [XmlArray("options")]
        [XmlArrayItem("option")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public LicenseOptionCollection Options { get => m_options; set => m_options = value; }

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        [XmlElement("partner")]
        public Partner Partner { get => m_partner; set => m_partner = value; }

        [Browsable(false)]
        [XmlArray("products")]
        [XmlArrayItem("product")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public ProductCollection Products { get => m_products; set => m_products = value; }

        [XmlElement("validuntil")]
        [ReadOnly(true)]
        public long ValidUntilAsNumber { get => m_validUntil; set => m_validUntil = value; }

        [XmlIgnore()]
        [ReadOnly(true)]
        public DateTime? ValidUntil
        {
            get
            {
                DateTime? result = null;
                // A value of 0 or less means no expiry, which Verify treats as unlimited.
                if (m_validUntil > 0)
                    result = m_validUntil.FromUnixTime();
                return result;
            }
            set
            {
                // Requires a non-null value, because Value on an empty nullable throws
                // InvalidOperationException.
                m_validUntil = value.Value.ToUnixTime();
            }
        }

        [XmlElement("serialnumber")]
        [ReadOnly(true)]
        public string SerialNumber { get => m_serialNumber; set => m_serialNumber = value; }

        /// <summary>
        /// Expiry is compared with local DateTime.Now. Nothing is returned, so with throwException
        /// false both checks run without any visible effect.
        /// </summary>
        public void Verify(bool throwException = true)
        {
            if (this.ValidUntil != null)
            {
                if (DateTime.Now > this.ValidUntil.Value)
                {
                    if(throwException) 
                        throw new Exception("License is expired. Expiration date " + this.ValidUntil.Value.ToString());
                }
            }

            // An empty host-name list means no restriction. Otherwise at least one entry's IsMatch
            // must return true.
            if (this.HostNames.Count > 0)
            {
                var hostName = this.HostNames.FirstOrDefault(i => i.IsMatch());
                if (hostName == null)
                {
                    if(throwException) 
                        throw new Exception("No host name match for host name " + Environment.MachineName);
                }
            }
        }
    }

}
