namespace Belveza.Security
{
    /// <summary>
    /// Liefert oder setzt den Algorithmus-Enumerator von RemoteAPI.PasswordHelper
    /// </summary>
    public enum PasswordEncryptMode
    {
        /// <summary>DES
        /// </summary>
        DES = 0,
        /// <summary>Rijndael
        /// </summary>
        Rijndael = 1
    }
}
