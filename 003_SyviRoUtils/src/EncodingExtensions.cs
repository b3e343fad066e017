/*
 * Provides shared encodings, preambles and cultures, and converts between strings and bytes with
 * control over the preamble. Type initialization registers the code-pages provider, and
 * getCeEncodings registers further providers when code pages 1250, 852 or 0 are not listed. The
 * cached Encoding1250, Encoding852 and Encoding0 fields and both GetEncoding lookups depend on
 * that setup. The byte helpers either prepend or strip an encoding's preamble, and the chunked
 * UTF-8 reader keeps one decoder across chunks. Language helpers reduce a language id to two
 * upper-case letters and map it to a culture name or CultureInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace SyviRo.Utils;

public static class EncodingExtensions
{
    [TaltatiaStaticConstantOK] private static EncodingProvider provider = CodePagesEncodingProvider.Instance;
    [TaltatiaStaticConstantOK] public static readonly bool HasCeEncodings = getCeEncodings();

    [TaltatiaStaticConstantOK] public static readonly Encoding UTF8WithPreamble = Encoding.UTF8;
    [TaltatiaStaticConstantOK] public static readonly Encoding UTF8WithoutPreamble = new UTF8Encoding(false);

    [TaltatiaStaticConstantOK] public static readonly Encoding UTF16WithPreamble = Encoding.Unicode;
    [TaltatiaStaticConstantOK] public static readonly Encoding UTF16WithoutPreamble = new UnicodeEncoding(false, false);
    [TaltatiaStaticConstantOK] public static readonly Encoding UTF16BEWithPreamble = new UnicodeEncoding(true, true);

    [TaltatiaStaticConstantOK] public static readonly Encoding Encoding1250 = Encoding.GetEncoding(1250);
    [TaltatiaStaticConstantOK] public static readonly Encoding Encoding852 = Encoding.GetEncoding(852);
    [TaltatiaStaticConstantOK] public static readonly Encoding Encoding0 = Encoding.GetEncoding(0);

    [TaltatiaStaticConstantOK] public static readonly byte[] UTF8Preamble = UTF8WithPreamble.GetPreamble();
    [TaltatiaStaticConstantOK] public static readonly byte[] UTF16LEPreamble = UTF16WithPreamble.GetPreamble();
    [TaltatiaStaticConstantOK] public static readonly byte[] UTF16BEPreamble = UTF16BEWithPreamble.GetPreamble();
    [TaltatiaStaticConstantOK] public static readonly byte[] UnicodePreamble = UTF16LEPreamble;

    [TaltatiaStaticConstantOK] public static readonly CultureInfo EnUsCulture = new("en-US");
    [TaltatiaStaticConstantOK] public static readonly CultureInfo CsCzCulture = new("cs-CZ");
    [TaltatiaStaticConstantOK] public static readonly CultureInfo EnCulture = new("en");
    [TaltatiaStaticConstantOK] public static readonly CultureInfo CsCulture = new("cs");
    [TaltatiaStaticConstantOK] public static readonly CultureInfo EnUsCultureNoUser = new("en-US", false);
    [TaltatiaStaticConstantOK] public static readonly CultureInfo CsCzCultureNoUser = new("cs-CZ", false);
    [TaltatiaStaticConstantOK] public static readonly CultureInfo EnCultureNoUser = new("en", false);
    [TaltatiaStaticConstantOK] public static readonly CultureInfo CsCultureNoUser = new("cs", false);

    /// <summary>
    /// Static field initializers run in textual order before this body, so getCeEncodings and the
    /// Encoding1250, Encoding852 and Encoding0 lookups execute before this registration of the
    /// code-pages provider.
    /// </summary>
    static EncodingExtensions()
    {
        Encoding.RegisterProvider(provider);
    }

    /// <summary>
    /// The result is the preamble followed by the encoded text. For an encoding with an empty
    /// preamble, such as UTF8WithoutPreamble, it equals GetBytes alone; Encoding.UTF8 with "A"
    /// gives 3 + 1 = 4 bytes.
    /// </summary>
    public static byte[] GetBytesWithPreamble(this Encoding enc, string s)
    {
        byte[] preamble = enc.GetPreamble();
        byte[] bytes = enc.GetBytes(s);

        int pramLength = preamble.Length;
        int sLength = bytes.Length;
        int totalLength = pramLength + sLength;
        byte[] b = new byte[totalLength];
        if (pramLength > 0)
            Buffer.BlockCopy(preamble, 0, b, 0, pramLength);
        if (sLength > 0)
            Buffer.BlockCopy(bytes, 0, b, pramLength, sLength);
        return b;
    }

    public static string GetStringWithoutPreamble(this Encoding enc, byte[] bytes)
    {
        if (enc == null || bytes == null)
            return null;
        byte[] preamble = enc.GetPreamble();
        int pramLength = preamble.Length;
        int bytesLength = bytes.Length;
        // Bytes are decoded whole when the encoding has no preamble or the array is too short to
        // hold one. The loop below strips the preamble only when every one of its bytes matches at
        // the start.
        if (pramLength <= 0 || bytesLength < pramLength)
            return enc.GetString(bytes, 0, bytesLength);
        for (int i = 0; i < pramLength; i++)
        {
            if (preamble[i] != bytes[i])
                return enc.GetString(bytes, 0, bytesLength);
        }
        return enc.GetString(bytes, pramLength, bytesLength - pramLength);
    }

    /// <summary>
    /// any852 is checked only once 1250 is found. The extra providers are registered only for what
    /// was missing from the list taken before any registration here, and the return value reflects
    /// only whether code page 0 was in that list.
    /// </summary>
    private static bool getCeEncodings()
    {
        EncodingInfo[] encs = Encoding.GetEncodings();

        bool any1250 = encs.Any(e => e.CodePage == 1250);
        bool any852 = any1250 && encs.Any(e => e.CodePage == 852);
        bool anyCeEncs = any1250 && any852;
        if (!anyCeEncs)
            Encoding.RegisterProvider(TaltatiaEncodingProvider.Instance);

        bool anyZero = encs.Any(e => e.CodePage == 0);
        if (!anyZero)
            Encoding.RegisterProvider(TaltatiaEncodingProviderNext.Instance);

        return anyZero;
    }

    public static System.Text.Encoding GetEncoding(string name)
    {
        // Any name that parses as an int, such as "1250", goes straight to the framework's
        // Encoding.GetEncoding(int), bypassing the switch and the cached fields. Other names are
        // lower-cased before matching, and unknown or null names fall through to the framework
        // lookup.
        if (int.TryParse(name, out int code))
            return Encoding.GetEncoding(code);

        return name?.ToLowerInvariant() switch
        {
            "utf-8" => UTF8WithPreamble,
            "utf-16" => UTF16WithPreamble,
            "unicode" => UTF16WithPreamble,
            "utf-16be" => Encoding.BigEndianUnicode,
            "utf-8-nobom" => UTF8WithoutPreamble,
            "utf-16-nopreamble" => UTF16WithoutPreamble,
            "windows-1250" => Encoding1250,
            "cp1250" => Encoding1250,
            "ibm852" => Encoding852,
            "cp852" => Encoding852,
            "852" => Encoding852,
            "zero" => Encoding0,
            "0" => Encoding0,
            "cp0" => Encoding0,
            _ => Encoding.GetEncoding(name)
        };
    }

    /// <summary>
    /// Maps well-known code pages to the cached instances above, so 65001 and 1200 yield encodings
    /// that write a preamble. Any other number is resolved by the framework.
    /// </summary>
    public static System.Text.Encoding GetEncoding(int number) => number switch
    {
        65001 => UTF8WithPreamble,
        1200 => UTF16WithPreamble,
        1201 => Encoding.BigEndianUnicode,
        1250 => Encoding1250,
        852 => Encoding852,
        0 => Encoding0,
        _ => Encoding.GetEncoding(number)
    };

    /// <summary>
    /// The function checks if string contains such character that is missing in the cp1250 encoding.
    /// </summary>
    public static bool ContainsNone1250Character(this string input) => !String.Equals(Get1250String(input), input);

    /// <summary>
    /// The return a new string that only contains characters that are valid in the 1250 encoding. Other characters
    /// are replaced for '?' according to the rules in .NET.
    /// </summary>
    public static string Get1250String(this string input) => Encoding1250.GetString(Encoding1250.GetBytes(input));

    /// <summary>
    /// Null or empty input defaults to "CZ", and "CS" is folded into "CZ" after upper-casing.
    /// Anything that does not end up exactly two characters long throws ApplicationException.
    /// </summary>
    public static string NormalizeLanguageId(string lang)
    {
        if (String.IsNullOrEmpty(lang))
            lang = "CZ";
        if (lang.Length > 2)
            lang = lang.PBLeft(2);
        lang = lang.PBUpper();
        if (lang.EqualsOrdinal("CS"))
            lang = "CZ";
        if (lang.Length != 2)
            throw new ApplicationException($"Invalid language [{lang}]");
        return lang;
    }

    /// <summary>
    /// Expects the upper-case form produced by NormalizeLanguageId. Unlisted codes are searched
    /// among all cultures by two-letter ISO name, keeping only cultures whose native digits run
    /// from "0" to "9", and the first name found wins. The property pattern rejects a null or empty
    /// name, so unmatched codes give "en-US".
    /// </summary>
    public static string LanguageIdToCultureName(string lang) => lang switch
    {
        "CZ" => "cs-CZ",
        "SK" => "sk-SK",
        "EN" or "XH" or "PS" or "XX" => "en-GB",
        "DE" => "de-DE",
        "PL" => "pl-PL",
        "HU" => "hu-HU",
        "ES" => "es-ES",
        "RO" => "ro-RO",
        "RU" => "ru-RU",
        "NL" => "nl-NL",
        "UK" => "uk-UA",
        "FR" => "fr-FR",
        "IT" => "it-IT",
        "EL" => "el-GR",
        "FI" => "fi-FI",
        "SV" => "sv-SE",
        "GA" => "ga-IE",
        "JA" => "ja-JP",
        "KO" => "ko-KR",
        "TR" => "tr-TR",
        "VI" => "vi-VN",
        "ZH" => "zh-CN",
        _ => CultureInfo.GetCultures(CultureTypes.AllCultures)
               .Where(ci => ci.TwoLetterISOLanguageName.EqualsIgnoreCase(lang))
               .Where(ci => ci.NumberFormat.NativeDigits[0].EqualsOrdinal("0") && ci.NumberFormat.NativeDigits[9].EqualsOrdinal("9"))
               .Select(ci => ci.Name)
               .FirstOrDefault() is { Length: > 0 } name ? name : "en-US"
    };

    public static CultureInfo LanguageIdToCultureInfo(string lang)
    {
        // Only two-character ids get past this check. An id that NormalizeLanguageId rejects, or
        // an unknown culture name, throws inside the try block and becomes null;
        // ThreadAbortException is rethrown.
        if (lang == null || lang.Length != 2)
            return null;
        try
        {
            return new CultureInfo(LanguageIdToCultureName(NormalizeLanguageId(lang)));
        }
        catch (ThreadAbortException) { throw; }
        catch { return null; }
    }

    public static byte[] StringToUtf8Bytes(this string str, bool preamble = false)
    {
        if (str == null)
            return null;
        if (String.IsNullOrEmpty(str))
            return Array.Empty<byte>();
        // The preamble is copied from the shared UTF8Preamble array into a new buffer, so that
        // array is not returned, and the text is encoded directly after it. The size comes from
        // GetByteCount, so no second buffer is needed.
        if (preamble)
        {
            int len = UTF8WithoutPreamble.GetByteCount(str);
            byte[] pra = UTF8Preamble;
            byte[] b = new byte[pra.Length + len];
            Buffer.BlockCopy(pra, 0, b, 0, pra.Length);
            if (len > 0)
                UTF8WithoutPreamble.GetBytes(str, 0, str.Length, b, pra.Length);
            return b;
        }
        var arr = UTF8WithoutPreamble.GetBytes(str);
        return arr;
    }

    public static string StringFromUtf8Bytes(this byte[] arr)
    {
        if (arr == null)
            return null;
        if (arr.Length == 0)
            return String.Empty;
        byte[] preamble = UTF8Preamble;
        // Arrays shorter than the preamble skip the check and are decoded whole. The loop runs one
        // step past the preamble, so reaching i == preamble.Length means every byte matched.
        if (arr.Length >= preamble.Length)
        {
            for (int i = 0; i <= preamble.Length; i++)
            {
                if (i == preamble.Length) //detected preamble in arr
                    return UTF8WithoutPreamble.GetString(arr, preamble.Length, arr.Length - preamble.Length);
                if (arr[i] != preamble[i]) //not preamble
                    break;
            }
        }
        return UTF8WithoutPreamble.GetString(arr);
    }

    public static string StringFromUtf8Bytes(this ICollection<byte[]> arrs)
    {
        if (arrs == null)
            return null;
        int count = arrs.Count;
        // A single chunk goes through the array overload and so has its preamble stripped. With
        // two or more chunks no preamble check is made here.
        switch (count)
        {
            case 0:
                return String.Empty;
            case 1:
                return arrs.First().StringFromUtf8Bytes();
            default:
                string[] strArr = new string[count];
                int i = 0;
                int totalLen = 0;
                Decoder decoder = UTF8WithoutPreamble.GetDecoder();
                foreach (byte[] arr in arrs)
                {
                    // One decoder runs over all chunks, so a multi-byte character split across two
                    // chunks is joined; the last chunk flushes it.
                    bool flush = i == count - 1;
                    char[] chars = new char[decoder.GetCharCount(arr, 0, arr.Length, flush)];
                    string s = new string(chars, 0, decoder.GetChars(arr, 0, arr.Length, chars, 0, flush));
                    strArr[i++] = s;
                    totalLen += s.Length;
                }
                // Decoded pieces are kept until all chunks are read, so the builder can be sized
                // once from their total length.
                StringBuilder sb = new StringBuilder(totalLen + 1);
                for (i = 0; i < count; i++)
                {
                    sb.Append(strArr[i]);
                }
                return sb.ToString();
        }
    }
}
