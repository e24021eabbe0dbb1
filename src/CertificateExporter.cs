/*
 * Fetches the certificate that an https or ldaps server presents, by opening a connection and
 * capturing the certificate inside the validation callback. It can then walk up to the root of the
 * chain. The constructor fixes the URL and the credentials, and GetCertificate uses them.
 * GetCertificate records a connection failure in ConnectionException instead of throwing.
 * GetExportFileName derives a file name from the same URL. Any other scheme returns null.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Belveza.Security;

public class CertificateExporter : IDisposable
{
    Uri m_uri = null;
    string m_userName = null;
    string m_password = null;
    bool m_useDefaultCredentials = false;
    /// <summary>
    /// Holds the error from the last failed connection. A later successful call does not clear it.
    /// </summary>
    Exception m_connectionException = null;

    static CertificateExporter()
    {
    }

    public CertificateExporter(string url, bool useDefaultCrenditials):this(url,null,null,useDefaultCrenditials)
    {

    }
    public CertificateExporter(string url, string userName = null, string password = null,bool useDefaultCrenditials = false)
    {
        m_uri = new Uri(url);

        if (!string.IsNullOrEmpty(userName))
        {
            m_userName = userName;
            m_password = password;
        }
        else   if (!string.IsNullOrEmpty(m_uri.UserInfo))
        {
            var userinfoparts = m_uri.UserInfo.Split(new char[] { ':' });
            m_userName = userinfoparts[0];
            if (userinfoparts.Length > 1)
                m_password = userinfoparts[1];
        }

        m_useDefaultCredentials = useDefaultCrenditials;
    }

    public Exception ConnectionException { get { return m_connectionException; } }

    public void Dispose()
    {
    }

    public X509Certificate2 GetCertificate(bool getRootCertificate = false)
    {
        NetworkCredential credentials = null;
        X509Certificate2 ret = null;

        // Default network credentials apply only when no user name was set. Without either,
        // credentials stay null and the connection is anonymous.
        if (!string.IsNullOrEmpty(m_userName))
        {
            credentials = new NetworkCredential(m_userName, m_password);
        }
        else if (m_useDefaultCredentials)
        {
            credentials = CredentialCache.DefaultNetworkCredentials;
        }

        if (m_uri.Scheme == "https")
        {
            //use Http Request to get HTTPS certificate
            var request = (HttpWebRequest)HttpWebRequest.Create(m_uri.ToString());
            if (credentials != null)
            {
                request.Credentials = credentials;
                request.PreAuthenticate = true;
            }
            request.MaximumAutomaticRedirections = 30;
            request.AllowAutoRedirect = true;
            request.CookieContainer = new CookieContainer();
            // The callback copies the presented certificate and returns true, so the handshake
            // finishes even when validation reports errors. The request only serves to trigger
            // this callback.
            request.ServerCertificateValidationCallback = (sender, cer, chain, errors) => { ret = new X509Certificate2(cer); return true; };
            HttpWebResponse response = null;
            try
            {
                // Any error is kept in m_connectionException. ret can still be set when the
                // failure comes after the TLS handshake, such as an HTTP error status.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception exc)
            {
                m_connectionException = exc;
            }
            finally
            {
                try
                {
                    if (response != null)
                        response.Close();
                }
                catch (Exception) { }
            }
        }
        else if (m_uri.Scheme == "ldaps")
        {
            // Uri reports -1 for a scheme that has no known default port. An ldaps URL without an
            // explicit port therefore falls back to LDAPUrlBuilder.LDAP_PORT_SSL.
            int port = m_uri.Port;
            if (port <= 0)
                port = LDAPUrlBuilder.LDAP_PORT_SSL;

            LdapDirectoryIdentifier ldi = new LdapDirectoryIdentifier(m_uri.Host, port);
            using (LdapConnection con = new LdapConnection(ldi))
            {
                con.Credential = credentials;
                con.AuthType = AuthType.Negotiate;
                con.SessionOptions.SecureSocketLayer = true;
                con.SessionOptions.ProtocolVersion = 3;
                // Bind forces the SSL handshake, which runs this callback. As with https, the
                // certificate is kept and accepted whatever its trust status.
                con.SessionOptions.VerifyServerCertificate = (ldapcon, cer) => { ret = new X509Certificate2(cer); return true; };

                try
                {
                    con.Bind();
                }
                catch (LdapException exc)
                {
                    m_connectionException = exc;
                }
            }
        }

        // Revocation checking is off and unknown-revocation results are ignored, so Build does not
        // depend on reaching revocation servers; its result is not checked. The last chain element
        // is the topmost certificate found. If no issuer is available locally, that is the leaf
        // itself.
        if (getRootCertificate && ret != null)
        {
            X509Chain c = new X509Chain();
            c.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            c.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            c.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreCtlNotTimeValid | X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreRootRevocationUnknown;
            c.Build(ret);
            ret = c.ChainElements[c.ChainElements.Count - 1].Certificate;
        }

        return ret;
    }

    public string GetExportFileName()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(m_uri.Scheme);
        sb.Append("_");
        sb.Append(m_uri.Host);
        sb.Append(".cer");
        return sb.ToString();
    }
}
