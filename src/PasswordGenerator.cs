/*
 * Generates random passwords in one of two ways. With a mask, each character position picks its
 * own character class. Without one, characters come from a pool of enabled classes, with a random
 * length between Minimum and Maximum. A non-empty Mask takes precedence, and the class flags and
 * length limits are then ignored. The fluent methods change the same instance's properties and
 * return it, and StrongPassword and FromMask are preset starting points. All randomness comes from
 * one RNGCryptoServiceProvider per instance through rejection sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Belveza.Security
{
    public class PasswordGenerator
    {
        /// <summary>
        /// The Minimum setter raises any value below 8 to 8, and the maximum defaults to the same
        /// value, so a default generator yields exactly 8 characters.
        /// </summary>
        private const int DefaultMinimum = 8;
        private const int DefaultMaximum = 8;

        private const int UBoundDigit = 61;

        private static string LOWER_LETTERS = "abcdefghijklmnopqrstuvwxyz";
        private static string UPPER_LETTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static string NUMBERS = "0123456789";
        private static string COMPLEX = "@#$%^&*()-_=+[]{}\\|";

        /// <summary>
        /// Mask letters map to classes by kind. MASK_SIMPLE_SERVER yields three uppercase, a
        /// lowercase, a digit, a lowercase, a digit, three uppercase, a symbol from COMPLEX and a
        /// digit, 12 characters in all.
        /// </summary>
        public static string MASK_COMPLEX_SERVER = "XXX#4387a0b0LLL#1487";
        public static string MASK_SIMPLE_SERVER = "XXXa0b0XXX#1";

        public static string MASK_SIMPLE_THREE_LETTERS = "xxx";
        public static string MASK_SIMPLE_FOUR_DIGITS = "0000";

        private readonly RNGCryptoServiceProvider rng;
        private int minSize;
        private int maxSize;

        private bool strictMode = false;

        public PasswordGenerator(int? minLength=null,int? maxLength=null,bool useLowerLetters=true,bool useUpperCaseLetters=true,bool useNumbers=true,string mask=null)
        {
            // Minimum is assigned before Maximum because each setter adjusts maxSize against the
            // current minSize. A null or empty mask leaves Mask null, so set-based generation is
            // used.
            this.Minimum = minLength.HasValue ? minLength.Value : DefaultMinimum;
            this.Maximum = maxLength.HasValue ? maxLength.Value : DefaultMaximum;
            this.UseLowerLetters = useLowerLetters;
            this.UseUpperCaseLetters = useUpperCaseLetters;
            this.UseNumbers = useNumbers;
            if (!String.IsNullOrEmpty(mask))
                this.Mask = mask;

            rng = new RNGCryptoServiceProvider();
        }
        /// <summary>
        /// Creates a new instance of PasswordGenerator
        /// </summary>
        /// <returns>a new intsance of the PasswordGenerator Class</returns>
        public static PasswordGenerator NewInstance()
        {
            return new PasswordGenerator(null, null, useLowerLetters: true, useUpperCaseLetters: true, useNumbers: true, mask: null);
        }

        /// <summary>
        /// Returns a value in [lBound, uBound), treating equal bounds as the single value lBound.
        /// </summary>
        protected int GetCryptographicRandomNumber(int lBound, int uBound)
        {
            uint urndnum;

            byte[] rndnum = new Byte[4];
            // A range of one needs no random bytes.
            if (lBound == uBound-1)
            {
                return lBound;
            }

            // This is the largest multiple of the range size that fits in a uint, and draws at or
            // above it are rejected so every residue is equally likely. For a range of 10,
            // uint.MaxValue % 10 is 5, so the cutoff is 4294967290 and each of 0..9 comes from
            // exactly 429496729 accepted draws.
            uint xcludeRndBase;
            if (uBound == lBound)
            {
                xcludeRndBase = (uint.MaxValue - (uint.MaxValue % (uint)(uBound - lBound + 1)));
            }
            else
            {
                xcludeRndBase = (uint.MaxValue - (uint.MaxValue % (uint)(uBound - lBound)));
            }

            do
            {
                rng.GetBytes(rndnum);
                urndnum = System.BitConverter.ToUInt32(rndnum, 0);
            } while (urndnum >= xcludeRndBase);
            if (uBound == lBound) 
                return (int)(urndnum % (uBound - lBound + 1)) + lBound;
            else
                return (int)(urndnum % (uBound - lBound)) + lBound;
        }

        protected char GetRandomCharacter(char[] charArray)
        {
            int upperBound = charArray.GetUpperBound(0);
            // GetUpperBound is inclusive, so adding 1 makes the last element reachable. An empty
            // array ends up indexing position 0 and throws IndexOutOfRangeException.
            int randomCharPosition = GetCryptographicRandomNumber(charArray.GetLowerBound(0), upperBound + 1);

            return charArray[randomCharPosition];
        }

        public string Generate()
        {
            StringBuilder pwdBuffer = new StringBuilder();

           
            if (String.IsNullOrEmpty(Mask))
            {
                // Pools are concatenated, so larger classes weigh more (26 letters against 10
                // digits), and nothing guarantees that each enabled class appears. With every flag
                // off the pool is empty and GetRandomCharacter throws.
                var validChars = new List<string>();
                if (UseComplex)
                    validChars.Add(COMPLEX);
                if (UseLowerLetters)
                    validChars.Add(LOWER_LETTERS);
                if (UseUpperCaseLetters)
                    validChars.Add(UPPER_LETTERS);
                if (UseNumbers)
                    validChars.Add(NUMBERS);

                var validCharString = String.Join(String.Empty, validChars.ToArray());
                // Adding 1 makes Maximum inclusive: Minimum 8 and Maximum 12 give a length from 8
                // to 12.
                int nSize = GetCryptographicRandomNumber(this.Minimum, this.Maximum + 1);
                var charArray = validCharString.ToCharArray();
                for (int i = 0; i < nSize; i++)
                {

                    pwdBuffer.Append(GetRandomCharacter(charArray));
                }
            }
            else
            {
                for (int i = 0; i < Mask.Length; i++)
                {
                    char maskChar = Mask[i];
                    string selectedChars = null;
                    // N/n, A, a and C/c name classes explicitly. Any other character falls back by
                    // kind, so 'X' means uppercase, '7' a digit, 'b' lowercase and '#' a symbol.
                    // Every branch assigns a non-empty class, so the output length always equals
                    // the mask length.
                    switch (maskChar)
                    {
                        case 'N':
                        case 'n':
                            selectedChars = NUMBERS;
                            break;
                        case 'A':
                            selectedChars = UPPER_LETTERS;
                            break;
                        case 'a':
                            selectedChars = LOWER_LETTERS;
                            break;
                        case 'C':
                        case 'c':
                            selectedChars = COMPLEX;
                            break;
                        default:
                            selectedChars = null;
                            if (Char.IsDigit(maskChar))
                                selectedChars = NUMBERS;
                            else if (Char.IsLower(maskChar))
                                selectedChars = LOWER_LETTERS;
                            else if (Char.IsUpper(maskChar))
                                selectedChars = UPPER_LETTERS;
                            else
                                selectedChars = COMPLEX;
                            break;
                    }
                    if (String.IsNullOrEmpty(selectedChars))
                    {
                        if (StrictMode)
                        {
                            throw new ArgumentException("Invalid mask char " + maskChar);
                        }
                        else
                        {
                            pwdBuffer.Append(maskChar);
                        }
                    }
                    else
                    {
                        char[] charArray = selectedChars.ToCharArray();
                        pwdBuffer.Append(GetRandomCharacter(charArray));
                    }
                }
            }
            return pwdBuffer.ToString();
        }

        public PasswordGenerator Complex(bool complex=true)
        {
            this.UseComplex = complex;
            return this;
        }

        public PasswordGenerator Numbers(bool numbers=true)
        {
            this.UseNumbers = numbers;
            return this;
        }

        public PasswordGenerator LowerCase(bool lowerCase=true)
        {
            this.UseLowerLetters = lowerCase;
            return this;
        }

        public PasswordGenerator UpperCase(bool upperCase=true)
        {
            this.UseUpperCaseLetters = upperCase;
            return this;
        }

        /// <summary>
        /// Only supplied values change. Length(4, 6) still yields 8-character passwords, because 4
        /// is raised to 8 and 6 is then raised to match.
        /// </summary>
        public PasswordGenerator Length(int? minLength=null,int? maxLength=null)
        {
            if (minLength.HasValue)
                this.Minimum = minLength.Value;
            if (maxLength.HasValue)
                this.Maximum = maxLength.Value;
            return this;
        }

        /// <summary>
        /// Minimum and Maximum are both set to pwdLength, so the result has exactly that length,
        /// and never fewer than 8 characters.
        /// </summary>
        public static PasswordGenerator StrongPassword(int pwdLength=12)
        {
            return NewInstance().Complex(true).Numbers(true).LowerCase(true).UpperCase(true).Length(pwdLength,pwdLength);
        }

        /// <summary>
        /// A null or empty mask gives the default set-based generator: 8 characters drawn from
        /// letters and digits.
        /// </summary>
        public static PasswordGenerator FromMask(string mask)
        {
            return new PasswordGenerator(useLowerLetters: true, useUpperCaseLetters: true, useNumbers: true,mask:mask);
        }

        public string Mask
        {
            get;
            set;
        }
        public bool UseComplex
        {
            get;
            set;
        }

        public bool UseNumbers
        {
            get;
            set;
        }

        public bool UseLowerLetters
        {
            get;
            set;
        }

        public bool UseUpperCaseLetters
        {
            get;
            set;
        }

        public int Minimum
        {
            get
            {
                return minSize;
            }
            set
            {
                this.minSize = value;
                // Raising minSize can push maxSize up, but lowering it never pulls maxSize down.
                if (DefaultMinimum > this.minSize)
                {
                    this.minSize = DefaultMinimum;
                }
                if (this.minSize > this.maxSize)
                {
                    this.maxSize = this.minSize;
                }
            }
        }

        public int Maximum
        {
            get
            {
                return maxSize;
            }
            set
            {
                this.maxSize = value;
                if (this.minSize > this.maxSize)
                {
                    this.maxSize = this.minSize;
                }
            }
        }

        public bool StrictMode
        {
            get
            {
                return strictMode;
            }
            set
            {
                this.strictMode = value;
            }
        }


        public override string ToString()
        {
            return "test 1.0";
        }
    }
}
