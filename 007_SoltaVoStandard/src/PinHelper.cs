/*
 * Derives six-digit PINs from an input string and a secret key using HMAC-SHA256 and RFC 4226
 * truncation. The public overloads fill in defaults, the current hour as input and a built-in key,
 * then call the byte-key version that does the hashing. Equal input and key always give the same
 * PIN.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Poskytuje funkčnost pro generování nepřenositelných PINů.
    /// </summary>
    public static class PinHelper
    {
        private static string MakePin(string input, byte[] secretKey)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            // A null or empty key is rejected before hashing.
            if (secretKey == null || secretKey.Length == 0)
            {
                throw new ArgumentException("Secret key must not be empty.", "secretKey");
            }

            byte[] inputBytes = Encoding.UTF8.GetBytes(input);

            using (HMACSHA256 hmac = new HMACSHA256(secretKey))
            {
                byte[] hash = hmac.ComputeHash(inputBytes);

                // Dynamic truncation step as defined in RFC 4226, Section 5.3
                int offset = hash[hash.Length - 1] & 0x0F;
                // offset is 0 to 15, so the four bytes read end at most at index 18 of the 32-byte
                // hash; masking with 0x7F keeps binaryCode non-negative.
                int binaryCode =
                    ((hash[offset] & 0x7F) << 24) |
                    ((hash[offset + 1] & 0xFF) << 16) |
                    ((hash[offset + 2] & 0xFF) << 8) |
                    (hash[offset + 3] & 0xFF);

                // Reduce to 6 digits and pad with leading zeros if needed
                int pin = binaryCode % 1_000_000;
                // E.g. a remainder of 4321 becomes "004321".
                return pin.ToString("D6");
            }
        }

        private const string _secretKey = "CHANGE_ME_PIN_SECRET_KEY";
        
        public static string MakePin(string input, string secretKey)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Empty input becomes the local time truncated to the hour, so the PIN stays the
                // same for the whole hour and changes when the hour turns.
                input = DateTime.Now.ToString("yyyyMMddHH00");
            }

            if (string.IsNullOrEmpty(secretKey))
            {
                secretKey = _secretKey;
            }

            return MakePin(input, Encoding.UTF8.GetBytes(secretKey ?? throw new ArgumentNullException(nameof(secretKey))));
        }

        /// <summary>
        /// Gives the PIN for the current hour under the built-in key.
        /// </summary>
        public static string MakePin()
        {
            return MakePin(null, string.Empty);
        }

    }
}
