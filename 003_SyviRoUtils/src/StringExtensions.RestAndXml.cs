using System;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace SyviRo.Utils;

/// <summary>
/// The string helpers the REST and XML tools (007, 009) call.
/// </summary>
public static partial class StringExtensions
{
    /// <summary>
    /// Splits on a separator string; null gives an empty array.
    /// </summary>
    public static string[] MySplit(this string str, string separator)
    {
        if (str == null) return Array.Empty<string>();
        return str.Split(separator, StringSplitOptions.None);
    }

    /// <summary>
    /// True when the text is a number, as IsNumber reads it.
    /// </summary>
    public static bool IsNumeric(this string str) => str.IsNumber();

    /// <summary>
    /// The characters from index from (0-based) up to, not including, index to; a negative to
    /// means the end of the text.
    /// </summary>
    public static string SubStringFromTo(string str, int from, int to)
    {
        if (string.IsNullOrEmpty(str)) return string.Empty;
        if (from < 0) from = 0;
        if (to < 0 || to > str.Length) to = str.Length;
        if (from >= to) return string.Empty;
        return str.Substring(from, to - from);
    }

    /// <summary>
    /// True when the text is one well-formed XML document.
    /// </summary>
    public static bool IsXml(this string str)
    {
        if (string.IsNullOrWhiteSpace(str) || str.TrimStart()[0] != '<') return false;
        try
        {
            new XmlDocument().LoadXml(str);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the text is a JSON object or array.
    /// </summary>
    public static bool IsJson(this string str)
    {
        if (string.IsNullOrWhiteSpace(str)) return false;
        char first = str.TrimStart()[0];
        if (first != '{' && first != '[') return false;
        try
        {
            using (JsonDocument.Parse(str)) return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool ContainsAny(this string str, params string[] values) => ContainsAny(str, values, StringComparison.Ordinal);

    public static bool ContainsAny(this string str, StringComparison comparison, params string[] values) => ContainsAny(str, values, comparison);

    /// <summary>
    /// True when str contains at least one of the non-empty values.
    /// </summary>
    public static bool ContainsAny(this string str, string[] values, StringComparison comparison)
    {
        if (str == null || values == null) return false;
        foreach (string v in values)
        {
            if (!string.IsNullOrEmpty(v) && str.Contains(v, comparison)) return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces the occurrences of find in turn: the 1st, 3rd, ... with replaceOdd, the 2nd, 4th,
    /// ... with replaceEven (an opening and a closing tag of one element).
    /// </summary>
    public static string ReplaceAllOddEven(string str, string find, string replaceOdd, string replaceEven)
    {
        if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(find)) return str;
        var sb = new StringBuilder(str.Length);
        int pos = 0;
        bool odd = true;
        int found;
        while ((found = str.IndexOf(find, pos, StringComparison.Ordinal)) >= 0)
        {
            sb.Append(str, pos, found - pos).Append(odd ? replaceOdd : replaceEven);
            odd = !odd;
            pos = found + find.Length;
        }
        sb.Append(str, pos, str.Length - pos);
        return sb.ToString();
    }

    /// <summary>
    /// Doubles the braces, so the text can be part of a string.Format format.
    /// </summary>
    public static string SafeFormat(string str) => str?.Replace("{", "{{").Replace("}", "}}");

    /// <summary>
    /// The first len characters (all of a shorter text); null gives null.
    /// </summary>
    public static string Left(this string str, int len) => str.PBLeft(len);

    /// <summary>
    /// The last len characters (all of a shorter text); null gives null.
    /// </summary>
    public static string Right(this string str, int len) => str.PBRight(len);

    /// <summary>
    /// True when the text is a valid XML element name (a prefix with ':' is allowed).
    /// </summary>
    public static bool IsLegalElementName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        try
        {
            XmlConvert.VerifyName(name);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes every tag (&lt;...&gt;) and keeps the text between them.
    /// </summary>
    public static string RemoveAllHtmlElements(string str) => str == null ? null : str.FilterAllTags();

    private static readonly Regex cdataRegex = new Regex(@"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex xmlCommentRegex = new Regex(@"<!--.*?-->", RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Turns each CDATA section into ordinary escaped text, so its content cannot be read as
    /// markup.
    /// </summary>
    public static string ClearCdataFromXml(this string xml)
    {
        if (string.IsNullOrEmpty(xml)) return xml;
        return cdataRegex.Replace(xml, m => m.Groups[1].Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
    }

    /// <summary>
    /// Removes the XML comments (&lt;!-- ... --&gt;).
    /// </summary>
    public static string ClearCommentsFromXml(this string xml)
    {
        if (string.IsNullOrEmpty(xml)) return xml;
        return xmlCommentRegex.Replace(xml, string.Empty);
    }

    /// <summary>
    /// Writes every character above 127 as a \uXXXX escape, as JSON allows.
    /// </summary>
    public static string UnicodeEscapeEncode(this string str)
    {
        if (string.IsNullOrEmpty(str)) return str;
        var sb = new StringBuilder(str.Length);
        foreach (char c in str)
        {
            if (c > 127) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
