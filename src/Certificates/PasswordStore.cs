/*
 * Supplies a password to BouncyCastle's PEM reader through IPasswordFinder. Each call returns a
 * copy, so the caller can wipe it without changing the stored array.
 */
using Org.BouncyCastle.OpenSsl;

namespace Belveza.Security.Certificates
{
    public class PasswordStore : IPasswordFinder
    {
        private char[] password;
        public PasswordStore(char[] password)
        {
            this.password = password;
        }
        public char[] GetPassword()
        {
            return (char[])password.Clone();
        }
    }
}
