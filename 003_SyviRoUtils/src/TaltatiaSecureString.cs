using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SyviRo.Utils
{
    /// <summary>
    /// A secret (password, key) kept in a SecureString; FromSecure gives the plain text back only
    /// where it is needed.
    /// </summary>
    public sealed class TaltatiaSecureString : IDisposable
    {
        private readonly SecureString secure;

        private TaltatiaSecureString(SecureString secure)
        {
            this.secure = secure;
        }

        /// <summary>
        /// Null gives null.
        /// </summary>
        public static TaltatiaSecureString ToTaltatiaSecure(string plain)
        {
            if (plain == null) return null;
            var s = new SecureString();
            foreach (char c in plain) s.AppendChar(c);
            s.MakeReadOnly();
            return new TaltatiaSecureString(s);
        }

        /// <summary>
        /// Null gives null.
        /// </summary>
        public static string FromSecure(TaltatiaSecureString value) => value?.FromSecure();

        public string FromSecure()
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(ptr, secure.Length);
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public void Dispose() => secure.Dispose();
    }

    /// <summary>
    /// Marks a class whose instance asks TaltatiaData for a stored secret (the private keys of the
    /// orm_* rows). The secret is looked up by the sender's type.
    /// </summary>
    public interface ITaltatiaPassword
    {
    }
}
