using System;
using System.Security.Cryptography;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// Hashes, RSA key pairs and RSA encryption of short texts (passwords, API keys). Keys are
    /// CryptoAPI key blobs (PUBLICKEYBLOB 0x0602..., PRIVATEKEYBLOB 0x0702...) written as text in
    /// one of the BytesEncodingStyle forms; wherever Base64 is read, "0x" hex is read too. The salt binds a cipher text to the record it belongs
    /// to: it is hashed into the encrypted bytes, and decrypting with another salt fails.
    /// </summary>
    public static class TaltatiaEncryption
    {
        public enum BytesEncodingStyle
        {
            /// <summary>Binary text: "0x" hex or Base64 when read, "0x" hex when written.</summary>
            None = 0,
            /// <summary>Same as None.</summary>
            Default = 1,
            /// <summary>"0x" followed by lower-case hex.</summary>
            Hex = 2,
            /// <summary>Lower-case hex without prefix.</summary>
            HexNoPrefix = 3,
            /// <summary>Upper-case hex without prefix, as API keys of 16 bytes are written.</summary>
            Hexa_16bytes = 4,
            Base64 = 5,
            /// <summary>Base64 when written; "0x" hex or Base64 when read.</summary>
            Base64Hex = 6,
            /// <summary>Base64 without the trailing '=' padding.</summary>
            Base64_NoRightContentBits = 7,
            UTF8 = 8,
            Utf8 = UTF8,
            UTF16 = 9,
        }

        public enum AsymmetricMethod
        {
            /// <summary>RSA with PKCS#1 v1.5 padding.</summary>
            RSA = 0,
            /// <summary>RSA with OAEP SHA-256 padding.</summary>
            RSA2048_OAEP_SHA256 = 1,
            /// <summary>RSA with OAEP SHA-256 padding; the cipher text is meant to be stored as Base64.</summary>
            SHA256Base64 = 2,
        }

        public enum HashMethod
        {
            MD5 = 0,
            SHA1 = 1,
            SHA256 = 2,
            SHA384 = 3,
            SHA512 = 4,
            CRC32 = 5,
        }

        private const int SaltTagLength = 8;

        #region bytes <-> string

        public static byte[] ProcessStringToBytes(string data, BytesEncodingStyle style)
        {
            if (data == null) return null;
            switch (style)
            {
                case BytesEncodingStyle.UTF8:
                    return Encoding.UTF8.GetBytes(data);
                case BytesEncodingStyle.UTF16:
                    return Encoding.Unicode.GetBytes(data);
                case BytesEncodingStyle.Hex:
                case BytesEncodingStyle.HexNoPrefix:
                case BytesEncodingStyle.Hexa_16bytes:
                    return Convert.FromHexString(stripHexPrefix(data.Trim()));
                case BytesEncodingStyle.Base64_NoRightContentBits:
                    {
                        string s = data.Trim();
                        if (isPrefixedHex(s)) return Convert.FromHexString(s.Substring(2));
                        s = s.TrimEnd('=');
                        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
                    }
                default: // None, Default, Base64, Base64Hex
                    {
                        // Keys and cipher texts written as "0x" hex are read as such wherever Base64
                        // is expected (a Base64 text of whole blocks is padded with '=', which is no
                        // hex digit).
                        string s = data.Trim();
                        return isPrefixedHex(s) ? Convert.FromHexString(s.Substring(2)) : Convert.FromBase64String(s);
                    }
            }
        }

        public static string ProcessBytesToString(byte[] data, BytesEncodingStyle style)
        {
            if (data == null) return null;
            switch (style)
            {
                case BytesEncodingStyle.UTF8:
                    return Encoding.UTF8.GetString(data);
                case BytesEncodingStyle.UTF16:
                    return Encoding.Unicode.GetString(data);
                case BytesEncodingStyle.HexNoPrefix:
                    return Convert.ToHexStringLower(data);
                case BytesEncodingStyle.Hexa_16bytes:
                    return Convert.ToHexString(data);
                case BytesEncodingStyle.Base64:
                case BytesEncodingStyle.Base64Hex:
                    return Convert.ToBase64String(data);
                case BytesEncodingStyle.Base64_NoRightContentBits:
                    return Convert.ToBase64String(data).TrimEnd('=');
                default: // None, Default, Hex
                    return "0x" + Convert.ToHexStringLower(data);
            }
        }

        private static bool isPrefixedHex(string s)
        {
            if (s.Length < 2 || s.Length % 2 != 0 || !s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = 2; i < s.Length; i++)
                if (!char.IsAsciiHexDigit(s[i])) return false;
            return true;
        }

        private static string stripHexPrefix(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s;

        #endregion

        #region Hash

        /// <summary>
        /// Hash of salt followed by data, both read in dataStyle; null data counts as empty.
        /// </summary>
        public static string GetHash(string data, string salt, HashMethod method = HashMethod.SHA512, BytesEncodingStyle dataStyle = BytesEncodingStyle.UTF8, BytesEncodingStyle resultStyle = BytesEncodingStyle.HexNoPrefix)
        {
            byte[] bytes = ProcessStringToBytes((salt ?? "") + (data ?? ""), dataStyle);
            byte[] hash = method switch
            {
                HashMethod.MD5 => MD5.HashData(bytes),
                HashMethod.SHA1 => SHA1.HashData(bytes),
                HashMethod.SHA256 => SHA256.HashData(bytes),
                HashMethod.SHA384 => SHA384.HashData(bytes),
                HashMethod.SHA512 => SHA512.HashData(bytes),
                HashMethod.CRC32 => crc32(bytes),
                _ => throw new ArgumentOutOfRangeException(nameof(method)),
            };
            return ProcessBytesToString(hash, resultStyle);
        }

        /// <summary>
        /// CRC-32 (polynomial 0xEDB88320), big-endian.
        /// </summary>
        private static byte[] crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            crc = ~crc;
            return new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }

        #endregion

        #region Keys

        /// <summary>
        /// A new RSA key pair as a PRIVATEKEYBLOB written in style.
        /// </summary>
        public static string CreateKeyPair(int keySize, BytesEncodingStyle style)
        {
            using var rsa = new RSACryptoServiceProvider(keySize);
            return ProcessBytesToString(rsa.ExportCspBlob(true), style);
        }

        /// <summary>
        /// The PUBLICKEYBLOB of a key pair (read in keyPairStyle), written in resultStyle.
        /// </summary>
        public static string GetPublicKey(string keyPair, BytesEncodingStyle keyPairStyle, BytesEncodingStyle resultStyle)
        {
            using var csp = new RSACryptoServiceProvider();
            csp.ImportCspBlob(ProcessStringToBytes(keyPair, keyPairStyle));
            return ProcessBytesToString(csp.ExportCspBlob(false), resultStyle);
        }

        /// <summary>
        /// Reads a key blob; the key is handed to the platform RSA, which also does OAEP SHA-256.
        /// </summary>
        private static RSA importKey(string key, BytesEncodingStyle keyStyle)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            using var csp = new RSACryptoServiceProvider();
            byte[] blob = ProcessStringToBytes(key, keyStyle);
            csp.ImportCspBlob(blob);
            var rsa = RSA.Create();
            rsa.ImportParameters(csp.ExportParameters(!csp.PublicOnly));
            return rsa;
        }

        #endregion

        #region Encrypt / Decrypt

        private static RSAEncryptionPadding padding(AsymmetricMethod method) => method switch
        {
            AsymmetricMethod.RSA => RSAEncryptionPadding.Pkcs1,
            AsymmetricMethod.RSA2048_OAEP_SHA256 => RSAEncryptionPadding.OaepSHA256,
            AsymmetricMethod.SHA256Base64 => RSAEncryptionPadding.OaepSHA256,
            _ => throw new ArgumentOutOfRangeException(nameof(method)),
        };

        private static byte[] saltTag(string salt) => SHA256.HashData(Encoding.UTF8.GetBytes(salt ?? "")).AsSpan(0, SaltTagLength).ToArray();

        /// <summary>
        /// Encrypts data (read in dataStyle) with publicKey (read in keyStyle) and writes the
        /// cipher text in resultStyle. Null data gives null.
        /// </summary>
        public static string EncryptAsymmetric(string data, string publicKey, string salt, AsymmetricMethod method = AsymmetricMethod.RSA, BytesEncodingStyle dataStyle = BytesEncodingStyle.UTF8, BytesEncodingStyle resultStyle = BytesEncodingStyle.Hex, BytesEncodingStyle keyStyle = BytesEncodingStyle.Default)
        {
            if (data == null) return null;
            byte[] plain = ProcessStringToBytes(data, dataStyle);
            byte[] tag = saltTag(salt);
            byte[] payload = new byte[tag.Length + plain.Length];
            tag.CopyTo(payload, 0);
            plain.CopyTo(payload, tag.Length);
            using var rsa = importKey(publicKey, keyStyle);
            return ProcessBytesToString(rsa.Encrypt(payload, padding(method)), resultStyle);
        }

        /// <summary>
        /// Decrypts data (read in dataStyle) with the key pair privateKey (read in keyStyle) and
        /// writes the plain bytes in resultStyle. Null data gives null; a cipher text made with
        /// another salt or key throws CryptographicException.
        /// </summary>
        public static string DecryptAsymmetric(string data, string privateKey, string salt, AsymmetricMethod method = AsymmetricMethod.RSA, BytesEncodingStyle dataStyle = BytesEncodingStyle.Default, BytesEncodingStyle resultStyle = BytesEncodingStyle.UTF8, BytesEncodingStyle keyStyle = BytesEncodingStyle.Default)
        {
            if (data == null) return null;
            using var rsa = importKey(privateKey, keyStyle);
            byte[] payload = rsa.Decrypt(ProcessStringToBytes(data, dataStyle), padding(method));
            byte[] tag = saltTag(salt);
            if (payload.Length < tag.Length || !payload.AsSpan(0, tag.Length).SequenceEqual(tag))
                throw new CryptographicException("The data was encrypted with another salt.");
            return ProcessBytesToString(payload.AsSpan(tag.Length).ToArray(), resultStyle);
        }

        #endregion
    }
}
