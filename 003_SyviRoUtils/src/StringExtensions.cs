using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SyviRo.Utils;

/// <summary>
/// Provides extension methods for string operations in the SyviRo library.
/// </summary>
public static partial class StringExtensions
{
    #region Directive enums ---------------------------------------------------

    /// <summary>
    /// Returns an enumerator that iterates through directive matches in an input string.
    /// </summary>
    /// <remarks>Use this method to process directive-based content, such as extracting parameter values from
    /// formatted strings. The returned enumerator allows iteration over each directive found in the input, with
    /// customizable options for numbering and starting position. This is useful for scenarios like parsing configuration
    /// or markup where directives follow a specific pattern.</remarks>
    /// <param name="str">The input string containing one or more directives to be parsed. Cannot be null.</param>
    /// <param name="dir">The directive prefix used to identify directives within the input string. Only directives that begin with this
    /// prefix are matched. Cannot be null.</param>
    /// <param name="first">The starting number to use when enumerating directives. Specifies whether parsing begins at 0 or 1.</param>
    /// <param name="numbers">true to include numeric directives; otherwise, false to parse only non-numeric directives.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static TaltatiaDirectiveEnumerator GetDirectiveEnumerator(
        string str,
        string dir,
        TaltatiaDirectiveFirstNumber first =
            TaltatiaDirectiveFirstNumber.One,
        bool numbers = true)
    {
        // The enumerator takes the directive prefix, the first number and the numbers flag as
        // given; nothing is checked here.
        return new TaltatiaDirectiveEnumerator(str, dir, first, numbers);
    }

    #endregion Directive enums

    #region Directive extensions ----------------------------------------------

    /// <summary>
    /// Converts the full directive to a copied directive.
    /// </summary>
    /// <remarks>'ALIAS => ALIAS_COPY(EMP,5)' directive returns 'EMP,5'</remarks>
    /// <param name="str">String containing directive (command)</param>
    /// <param name="dir">Directive (command) code</param>
    /// <param name="comparisonType">Specifies the culture, case, and sort rules for comparing strings.</param>
    public static string CopyDirective(this string str, string dir, StringComparison comparisonType = StringComparison.Ordinal)
    {
        // An empty result means the directive was not found. It is passed back unchanged, so only
        // a found directive is turned back into its full form.
        var ret = str.GetDirective(dir, comparisonType);
        if (ret.IsNotEmpty()) ret = ret.ToDirective(dir);
        return ret;
    }

    /// <summary>
    /// Gets directive compound value for the Designer menu definition.
    /// </summary>
    /// <remarks>
    /// 'VAL=<![CDATA[VAL]]>' directive returns 'VAL'
    /// 'VAL_BEGIN' directive returns 'VAL'
    /// 'SUP=' directive returns ''
    /// 'SUP' directive returns ''
    /// </remarks>
    /// <param name="xstr">String containing directive (command) with the value</param>
    /// <param name="xdir">Directive (command) code</param>
    public static string GetMenuDirective(this string xstr, string xdir)
    {
        #region Safe Input
        // A null or empty text or directive code always gives "", never an exception.
        if (string.IsNullOrEmpty(xstr)) return "";
        if (string.IsNullOrEmpty(xdir)) return "";
        #endregion Input

        // Wrapping the text in CRLF lets a directive on the first line match "\r\n" + code. It
        // also means a value on the last line always has a '\r' after it to end on.
        if (!xstr.StartsWithOrdinal("\r\n"))
        {
            xstr = "\r\n" + xstr;
        }

        if (!xstr.EndsWithOrdinal("\r\n"))
        {
            xstr = xstr + "\r\n";
        }

        // Find the directive position
        var sdir = "\r\n" + xdir;
        // This counts from 0, like IndexOf, and not from 1 like the PB* helpers.
        var doffp = 0;  // Directive offset position
        var dfound = 0;  // (0)=nothing (1)=value (2)=begin/end block
        while (true)
        {
            // Each match must begin a line, because sdir starts with CRLF. "VAL" inside a line is
            // therefore never matched.
            doffp = xstr.IndexOfOrdinal(sdir, doffp);
            if (doffp == -1)
            {
                break;
            }
            // doffp now points at the first character after the code. For "\r\nVAL=abc\r\n" with
            // code "VAL", that is the '=' at index 5.
            doffp = doffp + sdir.Length;
            if (doffp >= xstr.Length)
            {
                return "";
            }
            // Any character other than '=' or '_' means a longer name such as "VALUE". The loop
            // then searches again from doffp, which is already past this match.
            if (xstr[doffp] == '=')
            {
                // The value starts just after '='. With the example above it is index 6, so the
                // value is "abc".
                doffp++;
                if (doffp >= xstr.Length)
                {
                    // Empty value
                    break;
                }
                // Only the first "code=" line is used; later duplicates are ignored.
                dfound = 1;
                break;
            }
            else if (xstr[doffp] == '_')
            {
                // Check if term 'BEGIN' following
                if (doffp + 7 >= xstr.Length)
                {
                    break;
                }
                // The search is limited to the 7 characters right after '_', so "VAL_BEGIN" must
                // be followed at once by CRLF.
                var ps = xstr.IndexOfOrdinal("BEGIN\r\n", doffp + 1, 7);
                if (ps == -1)
                {
                    // A '_' not followed by BEGIN, such as "VAL_X", is skipped, and the search
                    // goes on past it.
                    continue;
                }
                // This skips the 8 characters of "_BEGIN\r\n", so doffp lands on the first line of
                // the block body.
                doffp = doffp + 8;
                if (doffp >= xstr.Length)
                {
                    break;
                }
                dfound = 2;
                break;
            }
        }

        // dfound stays 0 when the code was never found, or had nothing after '=' or 'BEGIN'. Both
        // cases give "".
        if (dfound == 1)
        {
            // A single-line value ends at the next '\r'. The leading CRLF wrap guarantees there is
            // one.
            var sposa = xstr.IndexOf('\r', doffp);
            if (sposa == -1) return "";
            return xstr[doffp..sposa];
        }
        else if (dfound == 2)
        {
            // The end marker must also start a line and be followed by CRLF. The CRLF just before
            // "VAL_END" is part of sdir, so it is not part of the returned body.
            var sende = sdir + "_END\r\n";
            var sposb = xstr.IndexOfOrdinal(sende, doffp);
            // A BEGIN without a matching END line gives "", not the rest of the text.
            if (sposb == -1) return "";
            return xstr[doffp..sposb];
        }
        return "";
    }

    #endregion Directive extensions

    #region Piped extensions --------------------------------------------------

    /// <summary>
    /// Returns 'separ[ind]'th member of string via PIPE class function.
    /// </summary>
    /// <param name="str">Text list with separators</param>
    /// <param name="ind">Index of item</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string Item(this string str, int ind)
    {
        // The default is "" and the separator is '^'.
        return Item(str, ind, string.Empty);
    }

    /// <summary>
    /// Returns 'separ[ind]'th member of string via PIPE class function.<br/>
    /// or 'def' if nothing found.
    /// </summary>
    /// <param name="str">Text list with separators</param>
    /// <param name="ind">Index of item</param>
    /// <param name="def">Default value</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string Item(this string str, int ind, string def)
    {
        return Item(str, ind, def, "^");
    }

    /// <summary>
    /// Returns 'separ[ind]'th member of string via PIPE class function.<br/>
    /// or 'def' if nothing found.
    /// </summary>
    /// <param name="str">Text list with separators</param>
    /// <param name="ind">Index of item</param>
    /// <param name="def">Default value</param>
    /// <param name="separ">Separator string</param>
    public static string Item(this string str, int ind, string def, string separ)
    {
        // Items are numbered from 1. An index of 0 or below always returns def.
        if (ind <= 0) return def;
        var separlen = separ.Length;
        // Positions are 1-based. Starting at 1 - separlen makes the first search begin at position
        // 1.
        var i = 1 - separlen;
        // Each pass moves i to the next separator. After the loop, i is the separator before item
        // ind, or 0 for the first item.
        for (; ind > 1; ind--) {
            i = str.PBPos(separ, i + separlen);
            // Fewer separators than needed means the item does not exist, so def is returned.
            if (i <= 0) return def;
        }
        int j = str.PBPos(separ, i + separlen);
        // The last item has no separator after it, so the rest of the text is returned. For
        // "a^b^c" and index 3 the result is "c".
        if (j <= 0) return str.PBMid(i + separlen);
        // For "a^b^c" and index 2, i = 2 and j = 4, giving PBMid(3, 1) = "b".
        return str.PBMid(i + separlen, j - i - separlen);
    }

    /// <summary>
    /// This replaces item ind (1-based) in a separated list. If the list is shorter, it is extended
    /// with empty items first. The step i + 1 assumes a separator one character long.
    /// </summary>
    public static string ItemReplace(this string str, int ind, string val, string separ = "^")
    {
        // An index of 0 or below leaves the text unchanged.
        if (ind <= 0) return str;
        var i = 0;
        for (; ind > 1; ind--) {
            i = str.PBPos(separ, i + 1);
            if (i <= 0) {
                // Missing items are added as empty ones. For example, "a" with index 3 and "x"
                // becomes "a^^x".
                for (; ind > 1; ind--) str = str + separ;
                str = str + val;
                return str;
            }
        }
        var j = str.PBPos(separ, i + 1);
        // Replacing the last item keeps everything up to and including the separator before it.
        if (j <= 0) return str.PBLeft(i) + val;
        // For "a^b^c", index 2 and "X", the result is "a^" + "X" + "^c".
        return str.PBLeft(i) + val + str.PBMid(j);
    }

    /// <summary>
    /// Count number of occurrences of a specified substring within a string.
    /// </summary>
    /// <param name="str">Text to scan</param>
    /// <param name="what">Sub-text to search in the scanned text</param>
    /// <param name="comparison">Specifies the comparison rules for the search.</param>
    public static int Occurs(this string str, string what, StringComparison comparison = StringComparison.Ordinal)
    {
        // Matches do not overlap, because each search starts after the previous match. "aa" occurs
        // once in "aaa".
        var whatlen = what.Length;
        int i = 1 - whatlen;
        int n = 0;
        while(true)
        {
            // PBPos is treated as 1-based, returning 0 or less when nothing more is found.
            i = str.PBPos(what, i + whatlen, comparison);
            if (i <= 0)
            {
                return n;
            }
            n++;
        }
    }

    /// <summary>
    /// Count number of occurrences of a specified char within a string.
    /// </summary>
    /// <param name="str">Text to scan</param>
    /// <param name="what">Char to search in the scanned text</param>
    public static int Occurs(this string str, char what)
    {
        // This starts at -1, so the first IndexOf searches from index 0.
        int i = -1;
        int n = 0;
        while(true)
        {
            i = str.IndexOf(what, i + 1);
            if (i < 0)
            {
                return n;
            }
            n++;
        }
    }

    #endregion Piped extensions

    #region Conditional and query extensions ----------------------------------

    /// <summary>
    /// Returns the current string if the specified value if true; otherwise returns an empty string
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="when">Boolean expression, formula or simple boolean value</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfIs(this string str, bool when)
    {
        return when ? str : "";
    }

    /// <summary>
    /// Returns the current string if the specified value if true; otherwise returns the specified string
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="when">Boolean expression, formula or simple boolean value</param>
    /// <param name="retElse">If false this value is returned.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfIs(this string str, bool when, string retElse)
    {
        return when ? str : retElse;
    }

    /// <summary>
    /// Returns specified value if the current string is null or an empty string("").
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="ifEmpty">Value to be replaced if the current string is empty.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfEmpty(this string str, int ifEmpty)
    {
        // The int fallback is turned into text with the current culture.
        return string.IsNullOrEmpty(str) ? ifEmpty.ToString() : str;
    }

    /// <summary>
    /// Returns specified value if the current string is null or an empty string("").
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="ifEmpty">Value to be replaced if the current string is empty.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfEmpty(this string str, string ifEmpty)
    {
        return string.IsNullOrEmpty(str) ? ifEmpty : str;
    }

    /// <summary>
    /// Returns specified value if the current string is null or an empty string("").
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="ifEmpty">Value to be replaced if the current string is empty.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfEmpty(this string str, Func<string> ifEmpty)
    {
        // The fallback delegate is only called when the string is null or empty.
        return string.IsNullOrEmpty(str) ? ifEmpty() : str;
    }

    /// <summary>
    /// Returns 'strTransform` transformed string if the current string is not null or an empty string.<br/>
    /// Otherwise returns 'defa'.
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="strTransform">Transfoem method if the current string is NOT empty.</param>
    /// <param name="defa">Value to be returned if the current string is empty.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfNotEmpty(
        this string str,
        Func<string, string> strTransform,
        string defa = "")
    {
        // strTransform is never called for null or "". defa is returned as given.
        return string.IsNullOrEmpty(str) ? defa : strTransform(str);
    }

    /// <summary>
    /// Returns 'strTransform` transformed string if the current string is not null or an empty string.<br/>
    /// Otherwise returns 'defa'.
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="strTransform">Transfoem method if the current string is NOT empty.</param>
    /// <param name="defa">Value to be returned if the current string is empty.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static T IfNotEmpty<T>(
        this string str,
        Func<string, T> strTransform,
        T defa)
    {
        return string.IsNullOrEmpty(str) ? defa : strTransform(str);
    }

    /// <summary>
    /// Returns specified value if the current string is equal to the value.
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="value">A string compared.</param>
    /// <param name="ifValue">Value to be returned if the current string is equal to the 'value'.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string IfValue(this string str, string value, string ifValue)
    {
        // The comparison is exact: ordinal and case-sensitive.
        return str.EqualsOrdinal(value) ? ifValue : str;
    }

    /// <summary>
    /// Concats two strings with speciefied, empty separator, that is appended between non empty strings.
    /// <paramref name="str0"/> + <paramref name="separ"/> + <paramref name="str1"/>
    /// </summary>
    /// <param name="str0">Current string to be concatenated with the second string.</param>
    /// <param name="str1">Second string to be concatenated with current string.</param>
    /// <param name="separ">Separator between concatenated strings, if both are not empty.</param>
    public static string ConcatWithSeparator(
        this string str0,
        string str1,
        string separ)
    {
        // When either side is empty, the other is returned as it is and no separator is added. Two
        // empties give str1.
        if (str0.IsEmpty()) return str1;
        if (str1.IsEmpty()) return str0;
        return str0 + separ + str1;
    }

    /// <summary>
    /// Returns true for any non-empty text that upper-casing does not change. That includes text
    /// with no letters, such as "123".
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static bool IsUpper(this string str)
    {
        return !string.IsNullOrEmpty(str) && str.ToUpperInvariant().EqualsOrdinal(str);
    }

    #endregion Conditional extensions
    #region Primitive types extensions ----------------------------------------

    /// <summary>
    /// Converts string to int32 or 0.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static int PBToInt(this string str)
    {
        // Text that does not parse, overflows int, or is null gives 0. Parsing uses the current
        // culture.
        return (!string.IsNullOrEmpty(str) && int.TryParse(str, out var int4)) ? int4 : 0;
    }

    /// <summary>
    /// Converts string to int64 or 0.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static long PBToLong(this string str)
    {
        // Text that does not parse, overflows long, or is null gives 0.
        return (!string.IsNullOrEmpty(str) && long.TryParse(str, out var int8)) ? int8 : 0L;
    }

    /// <summary>
    /// Converts string to int32 or specified default.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static int PBToInt(this string str, int defa)
    {
        // Text that does not parse, overflows int, or is null gives defa.
        return (!string.IsNullOrEmpty(str) && int.TryParse(str, out var int4)) ? int4 : defa;
    }

    /// <summary>
    /// Converts hexadecimal to decimal {number in base 16 to base 10} conversion.
    /// </summary>
    /// <remarks>Convert hexadecimal to decimal</remarks>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static int PBHexToInt(this string str)
    {
        return ConverterBase.Hexadecimal.ToInt(str);
    }

    #endregion Primitive types extensions

    #region External I/O extensions -------------------------------------------

    /// <summary>
    /// Writes the content of a string to a file at the specified path using the specified encoding.
    /// </summary>
    /// <remarks>Returns '' on sucess or error message</remarks>
    /// <param name="fileName">String file path</param>
    /// <param name="fileBody">String content to write to the file.</param>
    /// <param name="enc">Encoding to use</param>
    public static string FileWrite(this string fileName, string fileBody, Encoding enc)
    {
        // Failure is reported as a returned message, never as an exception. Callers must check for
        // a non-empty result.
        string err = "";
        try
        {
            // FileMode.Create overwrites an existing file. FileShare.None blocks other readers and
            // writers while it is being written.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream, enc))
                {
                    streamWriter.Write(fileBody);
                    // Flushing the writer pushes its buffered text into the stream before the
                    // stream itself is flushed.
                    streamWriter.Flush();
                    fileStream.Flush();
                }
            }
        }
        catch (ThreadAbortException)
        {
            // Thread aborts are rethrown rather than turned into an error message.
            throw;
        }
        catch (Exception ex)
        {
            // The message includes the file name, so a caller can log it as is.
            err = string.Format("Error writting file [{0}] : {1}", fileName, ex.Message);
        }
        return err;
    }

    /// <summary>
    /// Writes the content of a string to a file at the specified path using The Windows Latin
    /// 2 encoding.
    /// </summary>
    /// <remarks>Returns '' on sucess or error message</remarks>
    /// <param name="fileName">String file path</param>
    /// <param name="fileBody">String content to write to the file.</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string FileWrite(this string fileName, string fileBody)
    {
        return FileWrite(fileName, fileBody, EncodingExtensions.Encoding1250);
    }

    /// <summary>
    /// Writes the content of a string to a file at the specified path using the specified encoding.
    /// </summary>
    /// <remarks>Returns '' on sucess or error message</remarks>
    /// <param name="fileBody">String content to write to the file.</param>
    /// <param name="fileName">String file path</param>
    /// <param name="enc">Encoding to use</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToFile(this string fileBody, string fileName, Encoding enc)
    {
        return FileWrite(fileName, fileBody, enc);
    }

    /// <summary>
    /// Writes the content of a string to a file at the specified path using The Windows Latin
    /// 2 encoding.
    /// </summary>
    /// <remarks>Returns '' on sucess or error message</remarks>
    /// <param name="fileBody">String content to write to the file.</param>
    /// <param name="fileName">String file path</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToFile(this string fileBody, string fileName)
    {
        return FileWrite(fileName, fileBody, EncodingExtensions.Encoding1250);
    }

    /// <summary>
    /// Reads the entire contents of a file into a string using a specific encoding.
    /// </summary>
    /// <remarks>Returns string content of the file or empty string</remarks>
    /// <param name="fileName">String file path</param>
    /// <param name="enc">Encoding to use</param>
    /// <param name="err">Out varible for error message</param>
    public static string FileRead(this string fileName, Encoding enc, out string err)
    {
        // On any failure the result stays "" and err holds the message. Callers cannot tell an
        // empty file from a failed read without checking err.
        err = "";
        string result = "";
        try
        {
            // FileShare.Read lets other readers open the file but blocks writers while it is being
            // read.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, enc))
                {
                    result = streamReader.ReadToEnd();
                }
            }
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception ex)
        {
            err = string.Format("Error reading file [{0}] : {1}", fileName, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Reads the entire contents of a file into a string using The Windows Latin 2 encoding.
    /// </summary>
    /// <remarks>Returns string content of the file or empty string</remarks>
    /// <param name="fileName">String file path</param>
    /// <param name="err">Out varible for error message</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string FileRead(this string fileName, out string err)
    {
        return FileRead(fileName, EncodingExtensions.Encoding1250, out err);
    }

    /// <summary>
    /// Reads the entire contents of a file into a string using a specific encoding.
    /// </summary>
    /// <remarks>Returns string content of the file or empty string</remarks>
    /// <param name="fileName">String file path</param>
    /// <param name="enc">Encoding to use</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string FileRead(this string fileName, Encoding enc)
    {
        // The error message is discarded; a failed read just returns "".
        string err;
        return FileRead(fileName, enc, out err);
    }

    /// <summary>
    /// Reads the entire contents of a file into a string using The Windows Latin 2 encoding.
    /// </summary>
    /// <remarks>Returns string content of the file or empty string</remarks>
    /// <param name="fileName">String file path</param>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string FileRead(this string fileName)
    {
        // The error message is discarded; a failed read just returns "".
        string err;
        return FileRead(fileName, EncodingExtensions.Encoding1250, out err);
    }

    #endregion External I/O extensions

    #region String manipulation extensions -------------------------------------

    /// <summary>
    /// Trims TaltatiaConstants.StandardWhiteChars from the start. Null gives null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBLeftTrim(this string str)
    {
        if (str == null) return null;

        // TrimStart might still return a new string even when nothing was removed. The length
        // check below returns the original instance in that case.
        var str_s = str.TrimStart(TaltatiaConstants.StandardWhiteChars);

        // can return the same instance if both trims are no-op
        if (str.Length == str_s.Length) str_s = str;
        return str_s;
    }

    /// <summary>
    /// Trims TaltatiaConstants.SpaceChars from the start. Null gives null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBLeftTrimSpace(this string str)
    {
        if (str == null) return null;

        var str_s = str.TrimStart(TaltatiaConstants.SpaceChars);

        // can return the same instance if both trims are no-op
        if (str.Length == str_s.Length) str_s = str;
        return str_s;
    }

    /// <summary>
    /// Trims StandardWhiteChars from the end. Null gives null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBRightTrim(this string str)
    {
        if (str == null) return null;

        var str_a = str.TrimEnd(TaltatiaConstants.StandardWhiteChars);
        if (str.Length == str_a.Length)
            str_a = str;

        // TRY TO SAVE MEMORY BY RETURNING INTERNED STRING.
        if (str_a.Length < 100)
        {
            // IsInterned only looks up the intern pool and never adds to it. A short result that
            // already has a pooled copy shares that instance instead of keeping a new one.
            var istr_a = string.IsInterned(str_a);
            if (istr_a != null) return istr_a;
        }
        return str_a;
    }

    /// <summary>
    /// Trims SpaceChars from the end, then reuses a pooled copy of short results.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBRightTrimSpace(this string str)
    {
        if (str == null) return null;

        var str_a = str.TrimEnd(TaltatiaConstants.SpaceChars);
        if (str.Length == str_a.Length)
            str_a = str;
        // TRY TO SAVE MEMORY BY RETURNING INTERNED STRING.
        if (str_a.Length < 100)
        {
            var istr_a = string.IsInterned(str_a);
            if (istr_a != null) return istr_a;
        }
        return str_a;
    }

    /// <summary>
    /// Trims StandardWhiteChars from both ends, then reuses a pooled copy of short results.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBTrim(this string str)
    {
        if (str == null) return null;

        var str_a = str.Trim(TaltatiaConstants.StandardWhiteChars);
        // When nothing was trimmed, the input is returned without the intern lookup.
        if (str.Length == str_a.Length) return str;

        // TRY TO SAVE MEMORY BY RETURNING INTERNED STRING.
        if (str_a.Length < 100)
        {
            var istr_a = string.IsInterned(str_a);
            if (istr_a != null) return istr_a;
        }
        return str_a;
    }

    /// <summary>
    /// Trims SpaceChars from both ends, then reuses a pooled copy of short results.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string PBTrimSpace(this string str)
    {
        if (str == null) return null;

        var str_s = str.Trim(TaltatiaConstants.SpaceChars);

        // can return the same instance if both trims are no-op
        if (str.Length == str_s.Length) str_s = str;

        // TRY TO SAVE MEMORY BY RETURNING INTERNED STRING.
        if (str_s.Length < 100)
        {
            var istr_a = string.IsInterned(str_s);
            if (istr_a != null) return istr_a;
        }
        return str_s;
    }

    /// <summary>
    /// Returns the 1-based position of the ')' that closes a bracket assumed open before
    /// fromPosition, or 0 if there is none. Nested pairs in between are skipped.
    /// </summary>
    public static int FindRightBracket(this string str, int fromPosition)
    {
        var bracestack = 0;
        // Positions are 1-based, so anything below 1 starts at the first character.
        if (fromPosition < 1) fromPosition = 1;

        while (true)
        {
            var lbrace = str.PBPosIn("(", fromPosition);
            var rbrace = str.PBPosIn(")", fromPosition);

            // A '(' before the next ')' opens a nested level, which must be closed before the
            // wanted ')' can match.
            if (lbrace > 0 && (lbrace < rbrace || rbrace == 0))
            {
                bracestack++;  // left brace found first, so find more braces
                fromPosition = lbrace + 1;
            }
            else if (rbrace > 0)
            {
                if (bracestack == 0)
                {
                    // found a matched right brace!
                    return rbrace;
                }
                bracestack--; // right brace found, so pop off stack and go searching again
                fromPosition = rbrace + 1;
            }
            else
            {
                // unmatched braces, so return invalid default return value
                return 0;
            }
        }
    }

    /// <summary>
    /// Reverse the input string
    /// </summary>
    public static string PBReverse(this string str)
    {
        // This reverses UTF-16 code units, so a surrogate pair ends up split into the wrong order.
        var buflen = str.Length;
        var buf = new System.Text.StringBuilder(buflen);
        for (var i = buflen - 1; i >= 0; i--)
        {
            buf.Append(str[i]);
        }
        return buf.ToString();
    }

    /// <summary>
    /// Encode text to be used in place of non-alphanumeric characters in the text.<br/>
    /// That will create a valid URI element in a encoded URI string or path.
    /// </summary>
    /// <param name="str">Input text</param>
    public static string EncodeURIData(this string str)
    {
        // Text is encoded as UTF-8 bytes first, so one non-ASCII character becomes several
        // escapes. For example, 'é' becomes "%C3%A9".
        byte[] utf8 = EncodingExtensions.UTF8WithoutPreamble.GetBytes(str);
        int utflen = utf8.Length;
        // The capacity guess is 1.25 times the byte count. The builder still grows if many bytes
        // need escaping.
        var buf = new System.Text.StringBuilder(utflen + (utflen >> 2));

        for (int utfpos = 0; utfpos < utflen; utfpos++)
        {
            byte ubyte = utf8[utfpos];
            // Only ASCII letters and digits are kept. Everything else, including '-', '.', '_' and
            // '~', is escaped.
            if ((ubyte >= 'A' && ubyte <= 'Z')
                || (ubyte >= 'a' && ubyte <= 'z')
                || (ubyte >= '0' && ubyte <= '9'))
            {
                buf.Append((char)ubyte);
            }
            else
            {
                // Each escaped byte becomes '%' plus two upper-case hex digits. A space becomes
                // "%20".
                buf.AppendFormat("%{0,2:X2}", ubyte);
            }
        }
        return buf.ToString();
    }

    #endregion ---------------------------------------------- String extensions
    #region Padding -----------------------------------------------------------

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromEnd(
        this string str, string toRemove)
    {
        // Null or "" is returned as it is. The suffix is matched ordinally and removed once only.
        return (string.IsNullOrEmpty(str)
            || !str.EndsWithOrdinal(toRemove))
            ? str : str.Substring(0, str.Length - toRemove.Length);
    }

    public static string RemoveFromEnd(
        this string str, string toRemove, out bool found)
    {
        // found is false for null or "", and that input is returned unchanged.
        if (string.IsNullOrEmpty(str))
        {
            found = false;
            return str;
        }

        found = str.EndsWithOrdinal(toRemove);
        return found ? str.Substring(0, str.Length - toRemove.Length) : str;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryRemoveFromEnd(
        this string str, string toRemove, out string removed)
    {
        // Returns true only when the suffix was present. removed then holds the shortened text,
        // and otherwise the input.
        removed = str.RemoveFromEnd(toRemove, out var foundToRemove);
        return foundToRemove;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromEnd(
        this string str, char toRemove)
    {
        // Only one trailing occurrence of the character is removed.
        return (string.IsNullOrEmpty(str)
            || str[^1] != toRemove)
            ? str : str.Substring(0, str.Length - 1);
    }

    public static string RemoveFromEnd(
        this string str, char toRemove, out bool found)
    {
        if (string.IsNullOrEmpty(str))
        {
            found = false;
            return str;
        }

        found = str[^1] == toRemove;
        return found ? str.Substring(0, str.Length - 1) : str;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryRemoveFromEnd(
        this string str, char toRemove, out string removed)
    {
        removed = str.RemoveFromEnd(toRemove, out var foundToRemove);
        return foundToRemove;
    }

    /// <summary>
    /// Cuts the last toRemove characters. A count of 0 or less, or null or "", leaves the input
    /// unchanged.
    /// </summary>
    public static string RemoveFromEnd(
        this string str, int toRemove)
    {
        if (toRemove <= 0
            || string.IsNullOrEmpty(str))
            return str;

        // Removing as many characters as the length, or more, gives "", never an exception.
        return str.Length > toRemove ? str.Substring(0, str.Length - toRemove) : "";
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromEnd(
        this string str, string toRemove, bool ignoreCase)
    {
        // Null or "" is returned unchanged. ignoreCase chooses between OrdinalIgnoreCase and
        // Ordinal.
        return (!string.IsNullOrEmpty(str) && str.EndsWith(toRemove, ignoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                ? str.Substring(0, str.Length - toRemove.Length)
                : str;
    }

    public static string RemoveFromEnd(
        this string str, string toRemove, bool ignoreCase, out bool found)
    {
        if (string.IsNullOrEmpty(str))
        {
            found = false;
            return str;
        }

        found = str.EndsWith(toRemove, ignoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        return found ? str.Substring(0, str.Length - toRemove.Length) : str;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromEnd(
        this string str, string toRemove, StringComparison comparisonType)
    {
        return (!string.IsNullOrEmpty(str)
            && str.EndsWith(toRemove, comparisonType))
            ? str.Substring(0, str.Length - toRemove.Length) : str;
    }

    #endregion Cut from end
    #region Adjoin to begin ---------------------------------------------------

    /// <summary>
    /// Adjoin the specified string to the left of the current string
    /// if it is not already the fist part of the current string.
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="toAdjoin">String to adjoin</param>
    public static string AdjoinToBegin(this string str, string toAdjoin)
    {
        // An empty or null current string gives toAdjoin itself, even when that is null.
        if (string.IsNullOrEmpty(str))
            return toAdjoin;

        // The prefix is added only once: text that already starts with it is left alone.
        return (str.StartsWithOrdinal(toAdjoin)) ? str : (toAdjoin + str);
    }

    /// <summary>
    /// Adjoin the specified string to the left of the current string
    /// if it is not already the fist part of the current string. <br/>
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="toAdjoin">String to adjoin</param>
    /// <param name="ignoreCase">Specifies ordinary case sensitive or case insesitive comparison rules.</param>
    public static string AdjoinToBegin(
        this string str, string toAdjoin, bool ignoreCase)
    {
        if (string.IsNullOrEmpty(str))
            return toAdjoin;

        return (str.StartsWith(toAdjoin, ignoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            ? str : (toAdjoin + str);
    }

    /// <summary>
    /// Adjoin the specified string to the left of the current string
    /// if it is not already the fist part of the current string. <br/>
    /// </summary>
    /// <param name="str">Current string</param>
    /// <param name="toAdjoin">String to adjoin</param>
    /// <param name="comparisonType">Specifies the culture, case, and sort rules for comparing strings.</param>
    public static string AdjoinToBegin(
        this string str, string toAdjoin, StringComparison comparisonType)
    {
        if (string.IsNullOrEmpty(str))
            return toAdjoin;

        return str.StartsWith(toAdjoin, comparisonType) ? str : (toAdjoin + str);
    }

    #endregion Adjoin to begin
    #region Adjoin to end -----------------------------------------------------

    /// <summary>
    /// Adjoin the specified string to the right of the current string
    /// if it is not already the end of the current string.<br/>
    /// </summary>
    /// <param name="toAdjoin">String to adjoin</param>
    /// <param name="str">Current string</param>
    public static string AdjoinToEnd(this string str, string toAdjoin)
    {
        // An empty or null current string gives toAdjoin itself, even when that is null.
        if (string.IsNullOrEmpty(str))
            return toAdjoin;

        // The suffix is added only once: text that already ends with it is left alone.
        return str.EndsWithOrdinal(toAdjoin) ? str : (str + toAdjoin);
    }

    /// <summary>
    /// Adjoin the specified string to the right of the current string
    /// if it is not already the end of the current string.<br/>
    /// </summary>
    /// <param name="toAdjoin">String to adjoin</param>
    /// <param name="str">Current string</param>
    /// <param name="ignoreCase">Specifies ordinary case sensitive or case insesitive comparison rules.</param>
    public static string AdjoinToEnd(this string str, string toAdjoin, bool ignoreCase)
    {
        if (string.IsNullOrEmpty(str))
            return toAdjoin;

        return (str.EndsWith(toAdjoin, ignoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                ? str : (str + toAdjoin);
    }

    /// <summary>
    /// Adjoin the specified string to the right of the current string
    /// if it is not already the end of the current string.<br/>
    /// </summary>
    /// <param name="toAdjoin">String to adjoin</param>
    /// <param name="str">Current string</param>
    /// <param name="comparisonType">Specifies the culture, case, and sort rules for comparing strings.</param>
    public static string AdjoinToEnd(this string str, string toAdjoin, StringComparison comparisonType)
    {
        if (string.IsNullOrEmpty(str)) return toAdjoin;

        return str.EndsWith(toAdjoin, comparisonType) ? str : (str + toAdjoin);
    }

    #endregion Adjoin to end
    #region Remove from the begining ------------------------------------------

    public static string RemoveFromBegin(
        this string str, string toRemove)
    {
        // The prefix is matched ordinally and removed once only. Null or "" is returned unchanged.
        return (!string.IsNullOrEmpty(str) && str.StartsWithOrdinal(toRemove))
            ? str.Substring(toRemove.Length, str.Length - toRemove.Length) : str;
    }

    public static string RemoveFromBegin(
        this string str, string toRemove, out bool found)
    {
        if (string.IsNullOrEmpty(str)) {
            found = false;
            return str;
        }

        found = str.StartsWithOrdinal(toRemove);
        return found ? str.Substring(toRemove.Length, str.Length - toRemove.Length) : str;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryRemoveFromBegin(
        this string str, string toRemove, out string removed)
    {
        // Returns true only when the prefix was present.
        removed = str.RemoveFromBegin(toRemove, out bool foundToRemove);
        return foundToRemove;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromBegin(this string str, char toRemove)
    {
        // Only one leading occurrence of the character is removed.
        return (!string.IsNullOrEmpty(str) && str[0] == toRemove)
            ? str.Substring(1, str.Length - 1) : str;
    }

    public static string RemoveFromBegin(
        this string str, char toRemove, out bool found)
    {
        if (string.IsNullOrEmpty(str)) {
            found = false;
            return str;
        }

        found = str[0] == toRemove;
        return found ? str.Substring(1, str.Length - 1) : str;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryRemoveFromBegin(
        this string str, char toRemove, out string removed)
    {
        removed = str.RemoveFromBegin(toRemove, out bool foundToRemove);
        return foundToRemove;
    }

    /// <summary>
    /// Splits off the first toRemove characters into removed and returns the rest. A count of 0 or
    /// less, or null or "", gives removed = "".
    /// </summary>
    public static string RemoveFromBegin(
        this string str, int toRemove, out string removed)
    {
        removed = "";
        if ((toRemove <= 0)
            || string.IsNullOrEmpty(str))
            return str;

        if (str.Length > toRemove)
        {
            removed = str.Substring(0, toRemove);
            return str.Substring(toRemove, str.Length - toRemove);
        }
        // A count of at least the length moves the whole text into removed and returns "".
        removed = str;
        return "";
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut(
        "Performance critical to inline this type of method across NGen image boundaries")]
    public static string RemoveFromBegin(this string str, int toRemove)
    {
        // The cut-off part is discarded.
        return RemoveFromBegin(str, toRemove, out var removed);
    }

    public static string RemoveFromBegin(
        this string str, string toRemove, bool ignoreCase)
    {
        return (!string.IsNullOrEmpty(str) && str.StartsWith(toRemove, ignoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                ? str.Substring(toRemove.Length, str.Length - toRemove.Length)
                : str;
    }

    public static string RemoveFromBegin(this string str, string toRemove,
        StringComparison comparisonType)
    {
        return (!string.IsNullOrEmpty(str) && str.StartsWith(toRemove, comparisonType))
            ? str.Substring(toRemove.Length, str.Length - toRemove.Length) : str;
    }

    #endregion Remove from begining
    #region Remove double quotes ----------------------------------------------

    /// <summary>
    /// Removes surrounding double quotes from the ini file attribute value.
    /// </summary>
    /// <param name="str">String to be processed</param>
    public static string RemoveDoubleQuotes(string str)
    {
        if (str == null) return null;
        // The length check makes a lone '"' stay as it is instead of being treated as both quotes.
        // Only one pair is removed.
        if (str.Length >= 2
            && str.StartsWithOrdinal('"')
            && str.EndsWithOrdinal('"'))
            return str.Substring(1, str.Length - 2);
        return str;
    }

    #endregion Remove double quotes

    #region Padding -----------------------------------------------------------

    /// <summary>
    /// Pad a string to the left
    /// </summary>
    public static string PadLeft(string str, int len)
    {
        // Null gives a blank string of the requested length.
        if (str == null) return PBFill(" ", len);
        if (len < 0) len = 0;
        // Padding then cutting to len means longer text is truncated, keeping its left part.
        // "abcdef" with len 4 gives "abcd".
        return (str.PadLeft(len, ' ')).PBLeft(len);
    }

    /// <summary>
    /// Pad a string to the right
    /// </summary>
    public static string PadRight(string str, int len)
    {
        if (str == null) return PBFill(" ", len);
        if (len < 0) len = 0;
        // Longer text is truncated to its first len characters.
        return (str.PadRight(len, ' ')).PBLeft(len);
    }

    /// <summary>
    /// Center a string
    /// </summary>
    public static string PadCenter(this string str, int len)
    {
        if (str == null) return PBFill(" ", len);

        var slen = str.Length;
        // Text longer than len is truncated from the right, not centred.
        if (slen > len) return str.PBLeft(len);

        var spaces = len - slen;
        // An odd number of spaces puts the extra space on the right. "ab" with len 5 gives " ab
        // ".
        var space1 = spaces / 2;
        return PBFill(" ", space1) + str + PBFill(" ", spaces - space1);
    }

    /// <summary>
    /// Direction 0 pads right, 1 pads left and 2 centres. Any other value only cuts the text to
    /// len.
    /// </summary>
    public static string PadAny(string str, int len, int direction)
    {
        return direction switch
        {
            0 => PadRight(str, len),
            1 => PadLeft(str, len),
            2 => PadCenter(str, len),
            _ => str.PBLeft(len),
        };
    }

    #endregion Extensions
    #region TextAfterText extensions ------------------------------------------

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    public static string TextAfterText(this string str, string after)
    {
        // PBPos is treated as 1-based, with 0 or less meaning not found. The result starts right
        // after the first match.
        int consStart = str.PBPos(after);
        // A missing marker gives "". A marker at the very end also gives "", so the two cases
        // cannot be told apart.
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>

    public static string TextAfterText(this string str, string after, int from)
    {
        int consStart = str.PBPos(after, from);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>

    public static string TextAfterText(this string str, string after, StringComparison comparisonType)
    {
        int consStart = str.PBPos(after, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    /// <param name="to">Position in string '0' scans to the end of 'str'</param>
    public static string TextAfterText(this string str, string after, int from, int to)
    {
        int consStart = str.PBPos(after, from, to);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    public static string TextAfterText(this string str, string after, int from, StringComparison comparisonType)
    {
        int consStart = str.PBPos(after, from, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    /// <param name="to">Position in string '0' scans to the end of 'str'</param>

    public static string TextAfterText(this string str, string after, int from, int to, StringComparison comparisonType)
    {
        int consStart = str.PBPos(after, from, to, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    public static string TextAfterText(this string str, int nth, string after)
    {
        // The result starts after the nth occurrence of after.
        int consStart = str.PBPos(nth, after);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>

    public static string TextAfterText(this string str, int nth, string after, int from)
    {
        int consStart = str.PBPos(nth, after, from);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    public static string TextAfterText(this string str, int nth, string after, StringComparison comparisonType)
    {
        int consStart = str.PBPos(nth, after, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    /// <param name="to">Position in string '0' scans to the end of 'str'</param>

    public static string TextAfterText(this string str, int nth, string after, int from, int to)
    {
        int consStart = str.PBPos(nth, after, from, to);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    public static string TextAfterText(this string str, int nth, string after, int from, StringComparison comparisonType)
    {
        int consStart = str.PBPos(nth, after, from, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="nth">Occurrences of 'after' to look for</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="from">Position in string '1' begins from start </param>
    /// <param name="to">Position in string '0' scans to the end of 'str'</param>
    public static string TextAfterText(this string str, int nth, string after, int from, int to, StringComparison comparisonType)
    {
        int consStart = str.PBPos(nth, after, from, to, comparisonType);
        if (consStart <= 0) return "";
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="defa">Vaule returned if 'after' not found in 'str'</param>

    public static string TextAfterText(this string str, string after, string defa)
    {
        int consStart = str.PBPos(after);
        // Only this overload and the next return defa instead of "" when the marker is missing.
        if (consStart <= 0)  // not found
            return defa;
        return str.PBMid(consStart + after.Length);
    }

    /// <summary>
    /// Get text from the selected strings.
    /// </summary>
    /// <param name="str">Text to scan and return</param>
    /// <param name="after">The text after and excluding of which the return text is begun</param>
    /// <param name="defa">Vaule returned if 'after' not found in 'str'</param>
    /// <param name="from">Position in string '1' begins from start </param>
    public static string TextAfterText(this string str, string after, string defa, int from)
    {
        int consStart = str.PBPos(after, from);
        if (consStart <= 0)
            return defa;
        return str.PBMid(consStart + after.Length);
    }
    #endregion TextAfterText
}
