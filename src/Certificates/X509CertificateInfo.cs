/*
 * Carries only a settable alias name. The internal constructor accepts a BouncyCastle certificate
 * and key entry but keeps nothing from them.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Belveza.Security.Certificates
{
    public class X509CertificateInfo
    {
        public string AliasName { get; set; }
        internal X509CertificateInfo(Org.BouncyCastle.X509.X509Certificate cert, AsymmetricKeyEntry keyEntry)
        {

        }
    }
}
