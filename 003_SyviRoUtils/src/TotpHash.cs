/*
 * Computes time-based one-time codes. GetTOTP turns the current UTC time into a counter, and
 * GetOTP hashes that counter with HMAC-SHA1 and cuts the hash down to the requested number of
 * decimal digits.
 */
using System;
using System.Security.Cryptography;

namespace SyviRo.Utils {
    public static class TotpHash {
        public static string GetTOTP(byte[] privateKey, int numOfDigits, int interval) {
            // Elapsed seconds are divided by the interval and truncated. For example, 95 seconds
            // with interval 30 gives counter 3.
            long timewindow = (long)(DateTime.UtcNow - DateTimeExtensions.UnixEpoch).TotalSeconds / interval;
            return GetOTP(privateKey, timewindow, numOfDigits);
        }
        public static string GetOTP(byte[] privateKey, long iteration, int numOfDigits) {
            byte[] timestamp = System.BitConverter.GetBytes(iteration);
            // The counter is hashed as 8 big-endian bytes whatever the machine's byte order.
            if (System.BitConverter.IsLittleEndian)
                Array.Reverse(timestamp);

            HMACSHA1 hmac = new HMACSHA1(privateKey);
            byte[] hash = hmac.ComputeHash(timestamp);
            // The low 4 bits of the last byte pick offset 0 to 15. Masking with 0x7F clears the
            // top bit, so the 31-bit value is never negative.
            int offset = hash[hash.Length - 1] & 0xF;
            int truncatedHash =
              ((hash[offset] & 0x7F) << 24) |
              ((hash[offset + 1] & 0xFF) << 16) |
              ((hash[offset + 2] & 0xFF) << 8) |
              (hash[offset + 3] & 0xFF);
            // The format string of zeros pads the result, e.g. 1234 with 6 digits gives "001234".
            return (truncatedHash % ((int)Math.Pow(10, numOfDigits))).ToString(new string('0', numOfDigits));
        }
    }
}
