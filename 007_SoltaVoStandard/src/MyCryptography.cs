/*
 * Static helpers for hashing (SHA-1, SHA3-512) and symmetric encryption (Triple DES, DES,
 * Rijndael, AES-ECB decryption), plus a pair of password converters built on the Rijndael text
 * methods. The string overloads turn their inputs into bytes and pass them to a byte-array core
 * method. Most encryption methods report failures through a ref ErrorMessage instead of throwing.
 * DES and Triple DES then return null, while Rijndael returns whatever bytes were written. The
 * password converters add or remove the "!enc:!" marker around a Rijndael Base64 string made with
 * one fixed password, so values written by one can be read by the other.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;






namespace SoltaVo.Standard
{
    public class MyCryptography
    {
        /// <summary>
        /// Marks a stored password as encrypted. The password converters test for it with
        /// StartsWith.
        /// </summary>
        private const string healthAccessEncHead = "!enc:!";

        /// <summary>
        /// The encoding is looked up by name, so an unknown name throws before any hashing happens.
        /// </summary>
        public static byte[] GetHashSHA1(string sSource, string sEncoding)
        {
            return GetHashSHA1(System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sSource));
        }

        public static byte[] GetHashSHA1(byte[] bSource)
        {
            SHA1CryptoServiceProvider oSHA1Hasher = new SHA1CryptoServiceProvider();
            return oSHA1Hasher.ComputeHash(bSource);
        }

        public static string GetStringHashSHA1(string input)
        {
            // UTF-8 input, 20-byte digest written as 40 uppercase hex characters; for example a
            // byte 0x0A becomes "0A".
            return String.Join("", new SHA1Managed().ComputeHash(UTF8Encoding.UTF8.GetBytes(input)).Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Source and key use the same named encoding. With Encoding.ASCII, a 24-character key
        /// gives a 24-byte key.
        /// </summary>
        public static byte[] GetCrypt3DES(string sSource, string sKey, string sEncoding, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] bSource = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sSource);
            byte[] bKey = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sKey);
            return GetCrypt3DES(bSource, bKey, cmd, padding, ref ErrorMessage);
        }

        public static byte[] GetCrypt3DES(byte[] bSource, string sKey, string sEncoding, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] bKey = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sKey);
            return GetCrypt3DES(bSource, bKey, cmd, padding, ref ErrorMessage);
        }

        /// <summary>
        /// The key must be a valid Triple DES length (16 or 24 bytes). Otherwise setting Key
        /// throws, the message goes to ErrorMessage and null is returned. FlushFinalBlock applies
        /// the padding, so an 8-byte input with PKCS7 becomes 16 bytes of output.
        /// </summary>
        public static byte[] GetCrypt3DES(byte[] bSource, byte[] bKey, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] DESBytes = bSource;
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            try
            {
                DES.Mode = cmd;
                DES.Padding = padding;
                DES.Key = bKey;
                ICryptoTransform DESEncrypt = DES.CreateEncryptor();
                MemoryStream ms = new MemoryStream();
                CryptoStream encStream = new CryptoStream(ms, DESEncrypt, CryptoStreamMode.Write);
                encStream.Write(DESBytes, 0, bSource.Length);
                encStream.FlushFinalBlock();
                return ms.ToArray();
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return null;
        }

        public static string GetSHA3_512Hash(string source1)
        {
            return MyCryptography.GetSHA3_512Hash(source1, null, null, null, null);
        }

        /// <summary>
        /// Non-empty parts are joined with no separator, and null or empty parts are skipped. So
        /// ("ab","c") and ("a","bc") give the same hash, and all-empty input hashes the empty
        /// string.
        /// </summary>
        public static string GetSHA3_512Hash(string source1, string source2, string source3, string source4, string source5)
        {
            string source = string.Empty;
            if (String.IsNullOrEmpty(source1) == false)
            {
                source += source1;
            }

            if (String.IsNullOrEmpty(source2) == false)
            {
                source += source2;
            }

            if (String.IsNullOrEmpty(source3) == false)
            {
                source += source3;
            }

            if (String.IsNullOrEmpty(source4) == false)
            {
                source += source4;
            }

            if (String.IsNullOrEmpty(source5) == false)
            {
                source += source5;
            }

            SHA3_512 output = new SHA3_512();
            // The digest comes from SHA3_512.ComputeVariable and is turned into text by
            // MyUtility.ByteToHex.
            return MyUtility.ByteToHex(output.ComputeVariable(UTF8Encoding.UTF8.GetBytes(source)));
        }

        public static byte[] GetCryptDES(string sSource, string sKey, string sEncoding, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] bSource = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sSource);
            byte[] bKey = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sKey);
            return GetCryptDES(bSource, bKey, cmd, padding, ref ErrorMessage);
        }

        public static byte[] GetCryptDES(byte[] bSource, string sKey, string sEncoding, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] bKey = System.Text.Encoding.GetEncoding(sEncoding).GetBytes(sKey);
            return GetCryptDES(bSource, bKey, cmd, padding, ref ErrorMessage);
        }

        /// <summary>
        /// The same bytes set both Key and IV, so bKey must be exactly 8 bytes for both assignments
        /// to pass. Any failure leaves ErrorMessage set and returns null.
        /// </summary>
        public static byte[] GetCryptDES(byte[] bSource, byte[] bKey, CipherMode cmd, PaddingMode padding, ref string ErrorMessage)
        {
            byte[] DESBytes = bSource;
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            try
            {
                DES.Mode = cmd;
                DES.Padding = padding;
                DES.Key = bKey;
                DES.IV = bKey;
                ICryptoTransform DESEncrypt = DES.CreateEncryptor();
                MemoryStream ms = new MemoryStream();
                CryptoStream encStream = new CryptoStream(ms, DESEncrypt, CryptoStreamMode.Write);
                encStream.Write(DESBytes, 0, bSource.Length);
                encStream.FlushFinalBlock();
                return ms.ToArray();
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return null;
        }



        public static string EncryptTextByRijndaelAlg(string clearText, string Password, ref string ErrorMessage)
        {
            byte[] clearByte = System.Text.Encoding.Unicode.GetBytes(clearText);
            // Successive GetBytes calls continue one derived stream: the first 32 bytes become the
            // key and the next 16 the IV. The decrypt method repeats the same salt and call order,
            // which is what lets it rebuild the same key and IV. The text is UTF-16
            // (Encoding.Unicode), so "ab" is 4 bytes before encryption.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            byte[] EncryptedData = EncryptByRijndaelAlg(clearByte, pdb.GetBytes(32), pdb.GetBytes(16), ref ErrorMessage);
            // If encryption failed, the core returns the bytes written so far, possibly none, so
            // this can return an empty string. The error is reported only through ErrorMessage.
            return Convert.ToBase64String(EncryptedData);
        }
        public static byte[] EncryptByRijndaelAlg(byte[] clearData, byte[] Key, byte[] IV, ref string ErrorMessage)
        {
            MemoryStream ms = new MemoryStream();
            try
            {

                // Rijndael.Create with a 32-byte key and 16-byte IV, using the default mode and
                // padding, CBC with PKCS7.
                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;
                CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(clearData, 0, clearData.Length);
                // Close flushes the final padded block into ms. ToArray still works on a closed
                // MemoryStream, which is why the result is read after Close.
                cs.Close();

            }
            catch (Exception e)
            {
                ErrorMessage = String.Format("Encrypt: A Cryptographic error occurred: {0}", e.Message);
            }
            return ms.ToArray();
        }



        public static string DecryptTextByRijndaelAlg(string cipherText, string Password, ref string ErrorMessage)
        {
            // Invalid Base64 throws here, outside any try, unlike cryptographic errors further in.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            byte[] DecryptedData = DecryptByRijndaelAlg(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16), ref ErrorMessage);
            return System.Text.Encoding.Unicode.GetString(DecryptedData);
        }
        public static byte[] DecryptByRijndaelAlg(byte[] cipherData, byte[] Key, byte[] IV, ref string ErrorMessage)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;
                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(cipherData, 0, cipherData.Length);
                cs.Close();
            }
            catch (Exception e)
            {
                // Bad padding or a wrong password ends up here. The bytes decrypted so far are
                // still returned, so the caller gets partial or empty text along with the message.
                ErrorMessage = String.Format("Decrypt: A Cryptographic error occurred: {0}", e.Message);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Pro jednu obrazovku, stale EncryptTextByRijndaelAlg nekde co v MELTETIX se nepoužívá
        /// </summary>
        public static string EncryptTextByRijndaelAlg(string clearText)
        {
            // Uses one fixed password and throws away the error message, so failures show up only
            // as an empty or wrong result.
            string ErrorMessage = string.Empty;
            return EncryptTextByRijndaelAlg(clearText, "SCREEN_ENCRYPTION_PASSWORD_PLACEHOLDER", ref ErrorMessage);
        }
        /// <summary>
        /// Pro jednu obrazovku, stale EncryptTextByRijndaelAlg nekde co v MELTETIX se nepoužívá
        /// </summary>
        public static string DecryptTextByRijndaelAlg(string cipherData)
        {
            // Mirror of the method above. It must use the same password to read its output.
            string ErrorMessage = string.Empty;
            return DecryptTextByRijndaelAlg(cipherData, "SCREEN_ENCRYPTION_PASSWORD_PLACEHOLDER", ref ErrorMessage);
        }

        



        /// <summary>
        /// Dešifrovat přihlašovací heslo
        /// </summary>
        public static string DecryptAES_ECB(string src, string pwd)
        {
            byte[] data = Convert.FromBase64String(src);                                  // Decode base-64
            byte[] pass = System.Text.Encoding.ASCII.GetBytes(pwd);                      // Get password
            // The ASCII bytes of pwd are the key, so pwd must be 16, 24 or 32 characters long. ECB
            // uses no IV. Unlike the other methods, errors here throw to the caller.
            var AES = new AesCryptoServiceProvider()                                     // Create AES crypto
            {
                Key = pass,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform DeCrypt = AES.CreateDecryptor();                            // Create decryptor
            byte[] dec = DeCrypt.TransformFinalBlock(data, 0, data.Length);              // Decrypt
            // ASCII decoding turns any byte above 127 into '?'.
            return System.Text.Encoding.ASCII.GetString(dec);                            // Encode ASCII
        }

        /// <summary>
        /// Returns the source itself when it is shorter than iByteForSign. Otherwise it copies the
        /// first iByteForSign bytes into an 8-byte array, and the rest keep their starting values.
        /// For example, 10 source bytes with iByteForSign 5 give the source's first 5 bytes
        /// followed by 05 06 07. A count above 8 throws IndexOutOfRangeException.
        /// </summary>
        public static byte[] Get8byte(byte[] bSource, int iByteForSign)
        {
            if (bSource.Length < iByteForSign)
            {
                return bSource;
            }
            byte[] hashKey = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 };
            for (int i = 0; i < iByteForSign; i++)
            {
                hashKey[i] = bSource[i];
            }
            return hashKey;
        }

        
        #region DALŠÍ HESLA - MELTETIX HESLA - povolit import databáze z MELTETIX - kvůli různým MELTETIX 44, pouze pro info

        /// <summary>
        /// Removes the marker and Rijndael-decrypts the rest with the fixed key. Values without the
        /// marker, or consisting of the marker alone, are returned unchanged. Decryption errors are
        /// ignored.
        /// </summary>
        public static string EncodeMeltetixPassword(string Password)
        {            
            if (String.IsNullOrEmpty(Password) == true)
            {
                return string.Empty;
            }

            if (Password.StartsWith(healthAccessEncHead) && Password.Length > healthAccessEncHead.Length)
            {
                string errorMess = string.Empty;
                Password = MyCryptography.DecryptTextByRijndaelAlg(Password.Substring(healthAccessEncHead.Length), "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER", ref errorMess);
            }
            return Password;
        }        

        public static string DecodeMeltetixPassword(string Password)
        {
            string errorMess = string.Empty;
            return DecodeMeltetixPassword(Password, ref errorMess);
        }

        /// <summary>
        /// Already-marked values are returned as they are, so a password is never encrypted twice.
        /// Otherwise it is encrypted with the same key the method above decrypts with. If
        /// encryption fails, the result is the marker alone, which the method above then returns
        /// unchanged.
        /// </summary>
        public static string DecodeMeltetixPassword(string Password, ref string Mess)
        {            
            if (String.IsNullOrEmpty(Password) == true)
            {
                return string.Empty;
            }

            if (Password.StartsWith(healthAccessEncHead) == true)
            {
                return Password;
            }

            string defPassword = MyCryptography.EncryptTextByRijndaelAlg(Password, "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER", ref Mess);
            return healthAccessEncHead + defPassword;
        }        
        #endregion

    }
}
