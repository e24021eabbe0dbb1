/*
 * Changes or resets Active Directory passwords through System.DirectoryServices. Both public
 * methods bind to a directory root, look up the account by sAMAccountName through an escaped
 * filter in FindUserEntry, invoke SetPassword or ChangePassword on it, and commit. ResetPassword
 * uses the server and credentials held by the LDAPUrlBuilder given to the constructor.
 * ChangeMyPassword takes the server from its domainName argument and borrows that builder's
 * credentials only when it has a user name.
 */
using System;
using System.Linq;
using System.Text;

namespace Belveza.Security
{
    public class PasswordResetter
    {

        #region Fields
        
        private LDAPUrlBuilder m_urlBuilder = null;
        #endregion

        public PasswordResetter(LDAPUrlBuilder urlBuilder)
        {
            this.m_urlBuilder = urlBuilder;
        }
        #region Methods

        public void ChangeMyPassword(string domainName, string userName, string newPassword, string currentPassword=null)
        {
            try
            {
                // Always uses plain port 389 on domainName. An empty domain throws
                // ArgumentException from FromDomain.
                LDAPUrlBuilder builder = LDAPUrlBuilder.FromDomain(domainName, false, false);
                System.DirectoryServices.DirectoryEntry entry = null;
                // With stored credentials the bind is administrative; otherwise the user binds as
                // themselves with currentPassword.
                if (! String.IsNullOrEmpty(m_urlBuilder.UserName))
                    entry = new System.DirectoryServices.DirectoryEntry(builder.ToString(), m_urlBuilder.UserName, m_urlBuilder.Password);
                else
                    entry = new System.DirectoryServices.DirectoryEntry(builder.ToString(), userName, currentPassword);
                using (entry)
                if (entry != null)
                {
                    using System.DirectoryServices.DirectoryEntry userEntry = FindUserEntry(entry, userName);
                    // A missing account is skipped silently, with no exception.
                    if (userEntry != null)
                    {
                        //Initialize password change date
                        userEntry.Properties["pwdLastSet"].Value = -1;
                        // ChangePassword needs the correct current password, while SetPassword is
                        // an administrative reset that needs no old password. The -1 written to
                        // pwdLastSet just before makes Active Directory record the current time as
                        // the last change.
                        if (!String.IsNullOrEmpty(currentPassword))
                            userEntry.Invoke("ChangePassword", new Object[] { currentPassword, newPassword });
                        else
                            userEntry.Invoke("SetPassword", new Object[] { newPassword });

                        userEntry.CommitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds the user's entry by SAMAccountName below the given entry; null if there is none
        /// </summary>
        private static System.DirectoryServices.DirectoryEntry FindUserEntry(System.DirectoryServices.DirectoryEntry searchRoot, string userName)
        {
            using System.DirectoryServices.DirectorySearcher mysearcher = new System.DirectoryServices.DirectorySearcher(searchRoot);
            // Escaping keeps user input from changing the filter: "a*b" becomes "a\2ab" and
            // matches a literal asterisk instead of acting as a wildcard.
            mysearcher.Filter = "(SAMAccountName=" + EscapeLdapFilterValue(userName) + ")";
            // FindOne returns null when nothing matches. The returned entry is owned and disposed
            // by the caller.
            return mysearcher.FindOne()?.GetDirectoryEntry();
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // Null passes through and concatenates as empty, giving the filter
            // "(SAMAccountName=)".
            if (String.IsNullOrEmpty(value))
                return value;
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        public void ResetPassword(string userName,string password)
        {
            using System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry(m_urlBuilder.ToString(), m_urlBuilder.UserName, m_urlBuilder.Password);
            using System.DirectoryServices.DirectoryEntry userEntry = FindUserEntry(entry, userName);
            // Unknown users are ignored without error, as in ChangeMyPassword.
            if (userEntry != null)
            {
                userEntry.Invoke("SetPassword", new Object[] { password });
                userEntry.CommitChanges();
            }
        }
        #endregion
    }
}
