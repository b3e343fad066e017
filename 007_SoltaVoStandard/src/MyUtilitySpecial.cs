/*
 * Static helpers that turn strings into other strings: a date-stamp suffix chosen by period, GZip
 * compression wrapped in a "SIZE:n:SIZE" header plus Base64, password-based Rijndael encryption, a
 * hex signature built through MyCryptography, and a lookup from currency to numeric code. The
 * Compress and DeCompress pairs share one text format in two encodings, Windows-1250 and UTF-8,
 * and non-ASCII text must be read back by the pair that wrote it. Unless a clean result is
 * requested, decompression puts a "#COMPRESS=ratio;" marker in front of its result. Decrypt strips
 * that marker before decrypting and puts it back in front of its output. No member keeps state
 * between calls.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Holds only static methods and no fields, so calls never affect one another.
    /// </summary>
    public class MyUtilitySpecial
    {
        /// <summary>
        /// Forwards to MyUtility.GetUserFriendlyMessageFromISK and adds no handling of its own.
        /// </summary>
        public static string GetUserFriendlyMessageFromISK(string ErrorMessage)
        {
            return MyUtility.GetUserFriendlyMessageFromISK(ErrorMessage);
        }

        /// <summary>
        /// Pokry se se systemem AppConfig PostFix 
        /// min/hour/day/month/year
        /// </summary>
        public static string GetPeriodPostFix(string Period)
        {
            // Stays empty for null, for empty input and for any period other than the five exact
            // lower-case names, so callers then get no suffix.
            string s = string.Empty;

            if (!string.IsNullOrEmpty(Period))
            {
                if (Period == "min")
                {
                    // Month and day are zero-padded but hour and minute are not, so 9:05 gives
                    // "_95" and 19:45 gives "_1945"; the suffix length varies within a day.
                    s = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + "_" + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString();

                }
                else if (Period == "hour")
                {
                    // Hour is unpadded here too, so hours 0 to 9 give a single digit after the
                    // underscore.
                    s = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + "_" + DateTime.Now.Hour.ToString();
                }
                else if (Period == "day")
                {
                    s = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");
                }
                else if (Period == "month")
                {
                    s = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00");
                }
                else if (Period == "year")
                {
                    s = DateTime.Now.Year.ToString();
                }
            }
            return s;
        }

        /// <summary>
        /// Convenience overload that discards the error text; the full overload never writes to it.
        /// </summary>
        public static string Compress(string sRes)
        {
            string ErrorMessage = string.Empty;

            return Compress(sRes, ref ErrorMessage);
        }

        public static string Compress(string sRes, ref string ErrorMessage)
        {
            // Null input is returned as null, with no header.
            if (sRes != null)
            {
                byte[] inputBytes = new byte[sRes.Length];
                // Windows-1250 is a single-byte encoding, so the byte count equals the character
                // count that the header records.
                inputBytes = System.Text.Encoding.GetEncoding(1250).GetBytes(sRes);

                System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
                // leaveOpen is true so outputStream stays usable after the GZip stream is
                // disposed; the GZip stream must be closed before ToArray, because closing writes
                // the last compressed block and the trailer.
                using (System.IO.Compression.GZipStream gZipStream = new System.IO.Compression.GZipStream(outputStream, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gZipStream.Write(inputBytes, 0, inputBytes.Length);
                    gZipStream.Close();
                    gZipStream.Dispose();
                }

                // The header records the original character count, e.g. a 400-character string
                // becomes "SIZE:400:SIZE" followed by Base64 of the GZip bytes; DeCompress sizes
                // its buffer from that count.
                sRes = "SIZE:" + sRes.Length.ToString() + ":SIZE" + Convert.ToBase64String(outputStream.ToArray());

                outputStream.Close();
                outputStream.Dispose();
            }
            return sRes;
        }

        /// <summary>
        /// The overloads without CleanResult pass false, so their result carries the "#COMPRESS="
        /// marker.
        /// </summary>
        public static string DeCompress(string sRes)
        {
            string ErrorMessage = string.Empty;

            return DeCompress(sRes, ref ErrorMessage);
        }
        public static string DeCompress(string sRes, bool CleanResult)
        {
            string ErrorMessage = string.Empty;

            return DeCompress(sRes, ref ErrorMessage, CleanResult);
        }

        public static string DeCompress(string sRes, ref string ErrorMessage)
        {
            return DeCompress(sRes, ref ErrorMessage, false);
        }

        public static string DeCompress(string sRes, ref string ErrorMessage, bool CleanResult)
        {
            // Input that is null, is five characters or shorter, or does not start with "SIZE:" is
            // returned unchanged.
            if (sRes != null && sRes.Length > 5)
            {
                if (sRes.Substring(0, 5) == "SIZE:")
                {
                    string oSize = "";
                    int iSize = 0;
                    int iCompressSize = 0;
                    // The size text lies between the leading "SIZE:" and the first ":SIZE", e.g.
                    // "SIZE:400:SIZEH4sI..." yields "400".
                    oSize = sRes.Substring(5, sRes.IndexOf(":SIZE") - 5);
                    // The full length of the header plus Base64 is kept for the compression ratio
                    // computed at the end.
                    iCompressSize = sRes.Length;
                    try
                    {
                        // The 100 spare bytes give the buffer headroom; a non-numeric size sets
                        // iSize to 0, and the input is then returned as given.
                        iSize = Convert.ToInt32(oSize) + 100;
                    }
                    catch { iSize = 0; }
                    if (iSize > 0)
                    {
                        try
                        {
                            // Drops the header so that only the Base64 payload remains.
                            sRes = sRes.Substring(sRes.IndexOf(":SIZE") + 5);
                            byte[] buffer = new byte[iSize];
                            byte[] inputByteArray = new byte[sRes.Length];
                            MemoryStream ms = new MemoryStream(Convert.FromBase64String(sRes));
                            ms.Position = 0;
                            GZipStream gs = new GZipStream(ms, CompressionMode.Decompress, true);
                            gs.Read(buffer, 0, 1);// Read to initialize

                            // The first byte was stored at index 0 outside the loop, which is why
                            // shipped starts at 1 and lost at 0.
                            int totalBytesShipped = 1, totalBytesLost = 0;
                            while (true)
                            {
                                // Reads one byte at a time into the next free slot until Read
                                // returns 0 at end of stream; shipped ends as the total byte count
                                // and lost as one less.
                                int bytesShipped = gs.Read(buffer, totalBytesShipped, 1);
                                if (bytesShipped != 0)
                                {
                                    totalBytesShipped += bytesShipped;
                                    totalBytesLost += bytesShipped;
                                    continue;
                                }
                                break;
                            }
                            gs.Close();
                            gs.Dispose();
                            ms.Close();
                            ms.Dispose();

                            // Decodes the whole buffer, so its unused zero bytes become '\0'
                            // characters that the next step cuts off.
                            sRes = System.Text.Encoding.GetEncoding(1250).GetString(buffer);
                            // For "abcd" with iSize 104, shipped ends at 4 and lost at 3, so the
                            // 104-character decoded string is cut to its first 4 characters.
                            if (sRes.Length > totalBytesLost)
                            {
                                // tímto odstraním #0 ... koncový znak stringu
                                sRes = sRes.Substring(0, totalBytesLost + 1);
                            }
                            if (CleanResult == false)
                            {
                                // The ratio is the encoded length times 100, integer-divided by
                                // the original length plus 100; e.g. 60 encoded characters for a
                                // 400-character original give 6000 / 500 = 12, so the result
                                // starts "#COMPRESS=12;".
                                sRes = "#COMPRESS=" + ((iCompressSize * 100) / iSize).ToString() + ";" + sRes;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in Base64 decoding or decompression reports its message
                            // through ErrorMessage and returns an empty string rather than the
                            // input.
                            ErrorMessage = ex.Message;
                            sRes = "";
                        }
                    }
                }
            }
            return sRes;
        }

        public static string CompressUTF(string sRes)
        {
            string ErrorMessage = string.Empty;

            return CompressUTF(sRes, ref ErrorMessage);
        }
        public static string CompressUTF(string sRes, ref string ErrorMessage)
        {
            if (sRes != null)
            {
                byte[] inputBytes = new byte[sRes.Length];
                // UTF-8 may use several bytes for one character, so this array can be longer than
                // the string.
                inputBytes = System.Text.Encoding.UTF8.GetBytes(sRes);

                System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
                using (System.IO.Compression.GZipStream gZipStream = new System.IO.Compression.GZipStream(outputStream, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gZipStream.Write(inputBytes, 0, inputBytes.Length);
                    gZipStream.Close();
                    gZipStream.Dispose();
                }

                // The header stores the count of characters, not of UTF-8 bytes; DeCompressUTF
                // makes up for that by tripling its buffer.
                sRes = "SIZE:" + sRes.Length.ToString() + ":SIZE" + Convert.ToBase64String(outputStream.ToArray());

                outputStream.Close();
                outputStream.Dispose();
            }
            return sRes;
        }

        public static string DeCompressUTF(string sRes)
        {
            string ErrorMessage = string.Empty;

            return DeCompressUTF(sRes, ref ErrorMessage);
        }
        public static string DeCompressUTF(string sRes, bool CleanResult)
        {
            string ErrorMessage = string.Empty;

            return DeCompressUTF(sRes, ref ErrorMessage, CleanResult);
        }

        public static string DeCompressUTF(string sRes, ref string ErrorMessage)
        {
            return DeCompressUTF(sRes, ref ErrorMessage, false);
        }

        /// <summary>
        /// Parses the header, reads byte by byte and handles errors as DeCompress does; only the
        /// buffer size and the decoding differ.
        /// </summary>
        public static string DeCompressUTF(string sRes, ref string ErrorMessage, bool CleanResult)
        {
            if (sRes != null && sRes.Length > 5)
            {
                if (sRes.Substring(0, 5) == "SIZE:")
                {
                    string oSize = "";
                    int iSize = 0;
                    int iCompressSize = 0;
                    oSize = sRes.Substring(5, sRes.IndexOf(":SIZE") - 5);
                    iCompressSize = sRes.Length;
                    try
                    {
                        // With the same +100, a 400-character original gives a buffer of (400 +
                        // 100) * 3 = 1500 bytes.
                        iSize = Convert.ToInt32(oSize) + 100;
                    }
                    catch { iSize = 0; }
                    if (iSize > 0)
                    {
                        try
                        {
                            sRes = sRes.Substring(sRes.IndexOf(":SIZE") + 5);
                            // UTF-8 potřebuje až 3 byty na jeden znak
                            byte[] buffer = new byte[iSize * 3];
                            byte[] inputByteArray = new byte[sRes.Length];
                            MemoryStream ms = new MemoryStream(Convert.FromBase64String(sRes));
                            ms.Position = 0;
                            GZipStream gs = new GZipStream(ms, CompressionMode.Decompress, true);
                            gs.Read(buffer, 0, 1);// Read to initialize

                            int totalBytesShipped = 1, totalBytesLost = 0;
                            while (true)
                            {
                                int bytesShipped = gs.Read(buffer, totalBytesShipped, 1);
                                if (bytesShipped != 0)
                                {
                                    totalBytesShipped += bytesShipped;
                                    totalBytesLost += bytesShipped;
                                    continue;
                                }
                                break;
                            }
                            gs.Close();
                            gs.Dispose();
                            ms.Close();
                            ms.Dispose();

                            // Only the bytes actually read are decoded, so no zero padding reaches
                            // the string here.
                            sRes = System.Text.Encoding.UTF8.GetString(buffer, 0, totalBytesShipped);
                            if (sRes.Length > totalBytesLost)
                            {
                                // tímto odstraním #0 ... koncový znak stringu
                                sRes = sRes.Substring(0, totalBytesLost + 1);
                            }
                            if (CleanResult == false)
                            {
                                // The ratio divides by the character-based iSize, not by the
                                // tripled buffer size.
                                sRes = "#COMPRESS=" + ((iCompressSize * 100) / iSize).ToString() + ";" + sRes;
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorMessage = ex.Message;
                            sRes = "";
                        }
                    }
                }
            }
            return sRes;
        }



        /// <summary>
        /// Encrypts the UTF-16 bytes of clearText with Rijndael and returns Base64; a failure comes
        /// back as "Error: " plus the message in the return value, and ErrorMessage is left
        /// untouched.
        /// </summary>
        public static string Encrypt(string clearText, string Password, ref string ErrorMessage)
        {
            // An empty password is replaced by a fixed built-in one; Decrypt makes the same
            // substitution, so the two stay symmetric.
            if (Password == "")
                Password = "CHANGE_ME_DEFAULT_PASSWORD";

            string EncryptionKey = Password;
            string Result = "";

            try
            {
                byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

                byte[] test = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d };
                // Key and IV both come from the password and a fixed salt, so the same text and
                // password always give the same ciphertext.
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(EncryptionKey, test);

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                //Rijandael AES


                Rijndael alg = Rijndael.Create();
                // The 32-byte key is drawn before the 16-byte IV from one derivation stream;
                // Decrypt must draw the same sizes in the same order to get matching values.
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);

                CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(clearBytes, 0, clearBytes.Length);
                // Closing the CryptoStream flushes the final padded block into ms before ms is
                // read.
                cs.Close();

                Result = Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                Result = "Error: " + ex.Message;
            }

            return Result;
        }

        /// <summary>
        /// Reverses Encrypt for the same password and keeps any "#COMPRESS=" marker in front of the
        /// decrypted text.
        /// </summary>
        public static string Decrypt(string cipherText, string Password, ref string ErrorMessage)
        {
            if (Password == "")
                Password = "CHANGE_ME_DEFAULT_PASSWORD";

            string EncryptionKey = Password;
            string Result = "";
            string sCompressInfo = "";

            // E.g. "#COMPRESS=12;abc" splits into the marker "#COMPRESS=12;", semicolon included,
            // and the ciphertext "abc".
            if (cipherText.StartsWith("#COMPRESS="))
            {
                // tady se odstraní informace o kompresi, kterou do textu přidává: 
                sCompressInfo = cipherText.Substring(0, cipherText.IndexOf(";") + 1);
                cipherText = cipherText.Substring(cipherText.IndexOf(";") + 1);
            }

            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                byte[] test = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d };
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(EncryptionKey, test);

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                //Rijandael AES
                Rijndael alg = Rijndael.Create();
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);

                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(cipherBytes, 0, cipherBytes.Length);
                cs.Close();
                byte[] decryptedData = ms.ToArray();

                // Decodes as UTF-16 to match the encoding that Encrypt used.
                Result = System.Text.Encoding.Unicode.GetString(decryptedData);
            }
            catch
            {
                // On any exception, such as invalid Base64 or a padding error, the ciphertext is
                // returned as given, so input that cannot be decrypted passes through with its
                // marker.
                Result = cipherText;
            }

            return sCompressInfo + Result;
        }

        public static string GetSignForQuatro(string sStr, string sKey, string sEncoding, int iByteForSign, ref string ErrorMessage)
        {
            // A missing encoding defaults to Windows-1250 and a zero byte count to 8; any other
            // count is passed on as given.
            if (string.IsNullOrEmpty(sEncoding)) sEncoding = "Windows-1250";
            if (iByteForSign == 0) iByteForSign = 8;

            // !!!!!!!!!!!! - tady je SHA1 hashovaná data 8 byte šifrovaná algoritmem 3DES (ECB mode) a už pak se převádí do HEX

            byte[] bResult = MyCryptography.GetCrypt3DES(MyCryptography.Get8byte(MyCryptography.GetHashSHA1(sStr, sEncoding), iByteForSign), sKey, sEncoding, CipherMode.ECB, PaddingMode.None, ref ErrorMessage);

            // A null result from GetCrypt3DES yields an empty string instead of hex.
            if (bResult != null)
            {
                return MyUtility.ByteToHex(bResult);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns ISO 4217 numeric codes: a fixed list is checked first, with "Kč" accepted for
        /// CZK, and comparisons are case-sensitive. Any other value goes to
        /// Iso4217Lookup.LookupByCode, and an unmatched value gives an empty string.
        /// </summary>
        public static string GetCurrencyIsoCode(string IdMeny)
        {
            if (IdMeny == "CZK" || IdMeny == "Kč")
                return "203";
            else if (IdMeny == "EUR")
                return "978";
            else if (IdMeny == "USD")
                return "840";
            else if (IdMeny == "GBP")
                return "826";
            else if (IdMeny == "PLN")
                return "985";
            else if (IdMeny == "RUB")
                return "643";
            else if (IdMeny == "SEK")
                return "752";
            else if (IdMeny == "CHF")
                return "756";
            else if (IdMeny == "INR")
                return "356";
            else if (IdMeny == "IDR")
                return "360";
            else if (IdMeny == "JPY")
                return "392";
            else if (IdMeny == "KRW")
                return "410";

            // The pattern { } matches only a non-null result, whose Number is returned.
            if (Iso4217Lookup.LookupByCode(IdMeny) is { } currency) return currency.Number;
            return string.Empty;
        }



    }
}
