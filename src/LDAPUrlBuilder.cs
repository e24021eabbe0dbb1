using System;
using System.Linq;
using System.Text;

namespace Belveza.Security
{
    public class LDAPUrlBuilder
    {
        #region Fields
        
        /// <summary>
        /// The LDAP server name
        /// </summary>
        string m_ldapServerName = null;

        /// <summary>
        /// Standard ports for plain LDAP, LDAP over SSL, global catalog, and global catalog over
        /// SSL.
        /// </summary>
        public const int LDAP_PORT_NORMAL = 389;
        public const int LDAP_PORT_SSL = 636;
        public const int LDAP_PORT_GC = 3268;
        public const int LDAP_PORT_GC_SSL = 3269;

        bool m_useSSL = false;

        int m_port = LDAP_PORT_NORMAL;

        string m_userName = null;
        string m_password = null;

        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        public LDAPUrlBuilder(string ldapServerName,string userName=null,string password=null,int port = LDAP_PORT_NORMAL,bool useSSL=false)
        {
            m_ldapServerName = ldapServerName;
            m_port = port;
            m_useSSL = useSSL;
            m_userName = userName;
            m_password = password;
        }
        #region Properties

        public string UserName
        {
            get
            {
                return m_userName;
            }
            set
            {
                m_userName = value;
            }
        }

        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }
        #endregion
        public static LDAPUrlBuilder FromEnvironment(bool useSSL=false,bool gc=false)
        {
            // Windows sets USERDNSDOMAIN for domain logons. Its absence is reported as a plain
            // Exception, unlike the ArgumentException from FromDomain.
            var dnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (String.IsNullOrEmpty(dnsDomain)) throw new Exception("Computer is not in a domain");
            return LDAPUrlBuilder.FromDomain(dnsDomain, useSSL, gc);
        }
        public static LDAPUrlBuilder FromDomain(string dnsDomain, bool useSSL = false, bool gc = false)
        {
            int port;
            // Example: useSSL true and gc false give 636, while useSSL true and gc true give 3269.
            if (!gc)
            {
                port = useSSL ? LDAP_PORT_SSL : LDAP_PORT_NORMAL;
            }
            else
            {
                port = useSSL ? LDAP_PORT_GC_SSL : LDAP_PORT_GC;
            }

            if (!String.IsNullOrEmpty(dnsDomain))
                return new LDAPUrlBuilder(dnsDomain,null,null,port,useSSL);
            else
                throw new ArgumentException("Domain name is empty");
        }
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            if (!String.IsNullOrEmpty(m_ldapServerName))
            {
                b.Append("LDAP://" + m_ldapServerName + ":" + m_port.ToString());
            }
            return b.ToString();
        }
    }
}
