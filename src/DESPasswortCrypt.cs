/*
 * Encrypts passwords and streams by two separate schemes and also offers a byte-to-text encoding.
 * Passwords use DES in ECB mode with a fixed key. EncryptPassword writes the ciphertext as
 * three-digit decimal groups between ENC_PREFIX and ENC_SUFFIX, IsEncrypted detects that wrapper,
 * and DecryptPassword reverses it. Streams use Rijndael in CBC mode with a key and IV derived from
 * a caller password and GENERAL_SALT, so EncryptStream output decrypts only with the same
 * password. EncodeDataArray and DecodeDataArray use a 256 offset and cannot read the password
 * format.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
namespace Belveza.Security
{
    /// <summary>
    /// Class for crypting passwords
    /// </summary>
    public class DESPasswortCrypt
    {
        #region Constants
        /// <summary>
        /// Offset added by EncodeDataArray and removed by DecodeDataArray. It moves every byte into
        /// 256..511, so byte 0 prints as 256 and byte 255 as 511, always three digits with no
        /// separator.
        /// </summary>
        public const int DATA_BASE = 256;
        private static string compileKey(int[] keyBytes)
        {
            StringBuilder key = new StringBuilder(26);
            key.Append(keyBytes[0] + 11);
            for (int i = 1; i < keyBytes.Length; i++)
            {
                key.Append("-");
                key.Append(keyBytes[i] + 11);
            }
            return key.ToString();
        }
        /// <summary>
        /// Decodes a string to the corresponding byte array
        /// </summary>
        /// <param name="strin">The encoded data</param>
        /// <returns>The decoded returndata</returns>
        public static byte[] DecodeDataArray(string strin)
        {
            // Reads fixed three-character groups, e.g. "261" parses to 261 and minus 256 gives
            // byte 5. A length that is not a multiple of three makes the last Substring throw
            // ArgumentOutOfRangeException.
            byte[] returndata = new byte[strin.Length / 3];
            int index = 0;
            for (int i = 0; i < strin.Length; i+=3)
            {
                string parsestring = strin.Substring(i, 3);
                returndata[index++] = (byte)(Int32.Parse(parsestring) - DATA_BASE);
            }
            return returndata;
        }
        /// <summary>
        /// Encodes a given argument string the the non printable bytes are converted to a string representation
        /// </summary>
        /// <param name="data">The data to encode</param>
        /// <returns>The encoded string</returns>
        public static string EncodeDataArray(byte[] data)
        {
            StringBuilder encstr = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                int val = data[i] + DATA_BASE;
                encstr.Append(val);
            }
            return encstr.ToString();
        }
        /// <summary>
        /// Writes each byte as a zero-padded three-digit decimal, e.g. 7 as "007" and 200 as "200".
        /// DecryptPassword relies on this fixed width to split the text back into bytes.
        /// </summary>
        private static string formatBytes(byte[] bytes)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                string stmp = (bytes[i] & 0xff).ToString();
                while (stmp.Length < 3)
                {
                    stmp = "0" + stmp;
                }
                s.Append(stmp);
            }
            return s.ToString();
        }
        /// <summary>
        /// Get the static encyryption key
        /// </summary>
        private static byte[] getEncKey()
        {
            // Returns a new 8-byte array on each call, the key length DES requires.
            // EncryptPassword and DecryptPassword must use the same key for a round trip.
            return new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        }
        public static byte[] GENERAL_SALT                    = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c };
        public static string ENC_PREFIX = "[Encrypted:[";
        public static string ENC_SUFFIX = "]]";
        #endregion
        #region Encryption methods

        public static byte[] DecryptStream(Stream inputStream,string password)
        {
            // The key is read before the IV from one derivation stream, and each GetBytes call
            // continues where the last one stopped. The 32-then-16 order must therefore match
            // EncryptStream exactly.
            var derived = new Rfc2898DeriveBytes(password, GENERAL_SALT);

            var algorithm = Rijndael.Create();
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.PKCS7;
            algorithm.Key = derived.GetBytes(32);
            algorithm.IV = derived.GetBytes(16);

            MemoryStream ms = new MemoryStream();
            // Disposing the CryptoStream flushes the final block and strips PKCS7 padding, so
            // ms.ToArray runs only after this block ends. MemoryStream.ToArray still works on a
            // disposed stream.
            using (CryptoStream decStream = new CryptoStream(ms, algorithm.CreateDecryptor(), CryptoStreamMode.Write))
            {
                byte[] buffer = new byte[6000];
                int bytesRead;
                // Copies the input in 6000-byte chunks until Read returns 0. The input stream is
                // neither rewound nor closed here.
                while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    decStream.Write(buffer, 0, bytesRead);
                }
            }
            return ms.ToArray();
        }

        public static byte[] EncryptStream(Stream inputStream,string password)
        {
            var derived = new Rfc2898DeriveBytes(password, GENERAL_SALT);

            var algorithm = Rijndael.Create();
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.PKCS7;
            algorithm.Key = derived.GetBytes(32);
            algorithm.IV = derived.GetBytes(16);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream encStream = new CryptoStream(ms, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] buffer = new byte[6000];
                    int bytesRead;
                    while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        encStream.Write(buffer, 0, bytesRead);
                    }
                }

                return ms.ToArray();
            }

        }



        /// <summary>
        /// Encrypt a password
        /// </summary>
        /// <param name="password">The password to encrypt</param>
        /// <returns>The encrypted password</returns>
        public static string EncryptPassword(string password)
        {
            string encPassword = string.Empty;
            
            // ECB uses no IV, which is why null is passed to CreateEncryptor. Identical passwords
            // therefore give identical output.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;

            using (ICryptoTransform transform = des.CreateEncryptor(getEncKey(), null))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(password);
                // PKCS7 pads to whole 8-byte blocks. A 6-byte password gives 8 cipher bytes, which
                // is 24 digits between the markers, and an empty password still gives one full
                // block.
                byte[] encrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
                encPassword = ENC_PREFIX + formatBytes(encrypted).Replace("-", string.Empty) + ENC_SUFFIX;
            }
            return encPassword;
        }
        public static bool IsEncrypted(string term)
        {
            if (String.IsNullOrEmpty(term)) return false;
            return term.StartsWith(ENC_PREFIX) && term.EndsWith(ENC_SUFFIX);
        }
        /// <summary>
        /// Decrypt an encrypted password
        /// </summary>
        /// <param name="encPassword">An encrypted password</param>
        /// <returns>The decrypted password</returns>
        public static string DecryptPassword(string encPassword)
        {

            string password = encPassword;
            if (encPassword.StartsWith(ENC_PREFIX))
            {
                encPassword = encPassword.Substring(ENC_PREFIX.Length, encPassword.Length - ENC_PREFIX.Length - ENC_SUFFIX.Length);
                
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform transform = des.CreateDecryptor(getEncKey(), null))
                {
                    // Each three-digit group is a raw byte 000..255 as written by formatBytes.
                    // That is why Convert.ToByte is used here rather than DecodeDataArray, whose
                    // 256 offset would not match.
                    byte[] encBytes = new byte[encPassword.Length / 3];
                    for (int i = 0; i < encBytes.Length; i++)
                    {
                        string bstr = encPassword.Substring(i * 3, 3);
                        encBytes[i] = Convert.ToByte(bstr);
                    }
                    byte[] decBytes = transform.TransformFinalBlock(encBytes, 0, encBytes.Length);
                    password = Encoding.UTF8.GetString(decBytes);
                }
            }
            else
            {
                // Text without the prefix is rejected rather than returned unchanged. A null
                // argument fails earlier, at StartsWith.
                throw new Exception("Password not encrypted through my routine :-)");
            }
            return password;
        }
        #endregion

    }
}
