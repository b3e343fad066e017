using System;
using System.IO;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// Stored secrets and the hex "hash" form of strings used by the formula functions
    /// Str2Hash, Hash2Str and Hash2Fil.
    /// </summary>
    public static class TaltatiaData
    {
        /// <summary>
        /// Returns the secret number <paramref name="key"/> stored for the sender's class (the
        /// private key of an orm_* row). The secrets are not part of this repository, so for every
        /// sender this throws InvalidOperationException: values encrypted with the rows' public
        /// keys cannot be decrypted here.
        /// </summary>
        public static TaltatiaSecureString GetString(this ITaltatiaPassword sender, string key)
        {
            if (sender == null) throw new ArgumentNullException(nameof(sender));
            throw new InvalidOperationException($"Secret '{key}' of {sender.GetType().FullName} is not available: the private keys are not part of this build.");
        }

        /// <summary>
        /// The UTF-8 bytes of s as upper-case hex; null gives null.
        /// </summary>
        public static string Str2hash(string s)
        {
            if (s == null) return null;
            return Convert.ToHexString(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Reverses Str2hash; text that is not hex throws FormatException.
        /// </summary>
        public static string Hash2str(string s)
        {
            if (s == null) return null;
            return Encoding.UTF8.GetString(Convert.FromHexString(s));
        }

        /// <summary>
        /// Encodes text (Zakoduj) into the hex form of Str2hash.
        /// </summary>
        public static string GetNormalHash(string text) => Str2hash(text);

        /// <summary>
        /// Decodes text made by GetNormalHash (Dekoduj).
        /// </summary>
        public static string SetNormalHash(string text) => Hash2str(text);

        /// <summary>
        /// Writes the bytes of hex text str to file fil; false when str is not hex or the file
        /// cannot be written.
        /// </summary>
        public static bool Hash2fil(string str, string fil)
        {
            try
            {
                File.WriteAllBytes(fil, Convert.FromHexString(str ?? ""));
                return true;
            }
            catch (FormatException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
