using System.Linq;
using System.Text;

namespace Belveza.Security.TOTP
{
    /// <summary>
    /// Stores code based on http://tools.ietf.org/html/rfc4648
    /// </summary>
    public static class Base32
    {
        /// <summary>
        /// Each output character carries 5 bits drawn from 8-bit input bytes.
        /// </summary>
        private const int IN_BYTE_SIZE = 8;
        private const int OUT_BYTE_SIZE = 5;
        private static char[] alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".ToCharArray();

        /// <summary>
        /// Encode base-32 string from a byte array of data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Encode(byte[] data)
        {
            var i = 0; //index within input bytes
            var index = 0; //bits consumed in the current byte
            var digit = 0; //current 5 bit section of bytes being converted
            int currentByte, nextByte;
            // Capacity is only an upper bound; the output has ceil(bits / 5) characters and no '='
            // padding. Null data throws.
            var base32 = new StringBuilder((data.Length + 7) * IN_BYTE_SIZE / OUT_BYTE_SIZE);

            while (i < data.Length)
            {
                // Get up to the next 8 bits
                currentByte = data[i];

                // Fewer than 5 bits remain in this byte, so the digit is completed from the top of
                // the next byte, or from zeros after the last byte.
                if (index > (IN_BYTE_SIZE - OUT_BYTE_SIZE))
                {
                    // Grab the next byte to complete the partial byte
                    if ((i + 1) < data.Length)
                    {
                        nextByte = data[i + 1];
                    }
                    else
                    {
                        nextByte = 0;
                    }

                    digit = currentByte & (0xFF >> index);

                    // Move output index to start of next byte
                    index = (index + OUT_BYTE_SIZE) % IN_BYTE_SIZE;

                    // shift byte digit this may push bits off top, and add the number of bits needed to complete the bits from the next byte
                    digit <<= index;
                    digit |= nextByte >> (IN_BYTE_SIZE - index);
                    i++;
                }
                else
                {
                    // All 5 bits lie inside the current byte; shift them down and mask to 0..31.
                    digit = (currentByte >> (IN_BYTE_SIZE - (index + OUT_BYTE_SIZE))) & 0x1F;

                    // Increment, then mod by 8 to get the next byte index
                    index = (index + OUT_BYTE_SIZE) % IN_BYTE_SIZE;
                    if (index == 0)
                    {
                        // When index is 0 we have consumed the next 5 bits, so move to the next byte
                        i++;
                    }
                }
                //using alphabet map, convert from Base32 value to character
                base32.Append(alphabet[digit]);
            }

            // Example: the single byte 0xFF yields digits 31 and 28, so the result is "74".
            return base32.ToString();
        } //public static string Encode(byte[] data)
    }
}
