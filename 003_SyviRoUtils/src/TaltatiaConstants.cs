using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SyviRo.Utils
{
    /// <summary>
    /// Shared constant tables: character sets, the keyword and boundary arrays of the SQL text
    /// scanner (StringExtensions.SearchSqlBalance, StringQueryParser, StringQueryLineBreaker),
    /// substitution trees and the code page translation tables.
    /// </summary>
    /// <remarks>
    /// The boundary arrays (left/right characters) hold one string of allowed characters per
    /// search key; a key past their length uses the last entry, and an empty string means "any
    /// character". EmptyStringArray is therefore one empty string, not an empty array.
    /// </remarks>
    public static class TaltatiaConstants
    {
        #region characters

        private const string whiteChars = " \t\r\n\u00A0";
        private const string boundaryChars = " \t\r\n\u00A0()";

        /// <summary>Characters trimmed by the PB-style trims and the fixed-length string compare.</summary>
        [TaltatiaStaticConstantOK] public static readonly char[] SpaceChars = { ' ', '\u00A0' };
        [TaltatiaStaticConstantOK] public static readonly char[] StandardWhiteChars = whiteChars.ToCharArray();
        /// <summary>Characters that may follow a keyword (IsSql).</summary>
        [TaltatiaStaticConstantOK] public static readonly char[] StandardRightBracketChars = (whiteChars + "(;").ToCharArray();
        [TaltatiaStaticConstantOK] public static readonly char[] OnlyLeftBracketChars = { '(' };
        [TaltatiaStaticConstantOK] public static readonly char[] NonPrintableChars = createNonPrintableChars();
        /// <summary>The last of these in a number is its decimal point.</summary>
        [TaltatiaStaticConstantOK] public static readonly char[] DecimalSeparators = { '.', ',' };
        [TaltatiaStaticConstantOK] public static readonly char[] IntToHexChars = "0123456789abcdef".ToCharArray();
        [TaltatiaStaticConstantOK] public static readonly char[] IntToHexCharsUpper = "0123456789ABCDEF".ToCharArray();
        [TaltatiaStaticConstantOK] public static readonly char[] SelectChars = "SELECT".ToCharArray();
        [TaltatiaStaticConstantOK] public static readonly char[] SelectCharsLower = "select".ToCharArray();
        [TaltatiaStaticConstantOK] public static readonly char[] XmlCharArray = { '&', '<', '>', '"', '\'' };
        [TaltatiaStaticConstantOK] public static readonly string[] ByteSizeUnits = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        private static char[] createNonPrintableChars()
        {
            var res = new char[32];
            for (int i = 0; i < 32; i++) res[i] = (char)i;
            return res;
        }

        #endregion

        #region SQL scanner arrays

        [TaltatiaStaticConstantOK] public static readonly string[] EmptyStringArray = { "" };
        [TaltatiaStaticConstantOK] public static readonly string[] CommaStringArray = { "," };
        [TaltatiaStaticConstantOK] public static readonly string[] OnlyRightBracketStringArray = { ")" };
        /// <summary>Characters that end a table name in a FROM item, as search keys.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] StandardRightBracketArrayString = { " ", "\t", "\r", "\n", "\u00A0", "(" };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardWhiteStringArray = { whiteChars };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardLeftBracketStringArray = { boundaryChars };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardRightBracketStringArray = { boundaryChars };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardBothBracketFirstEmptyStringArray = { "", boundaryChars };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardLeftBracketFirstFourEmptyStringArray = { "", "", "", "", boundaryChars };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardRightBracketFirstFourEmptyStringArray = { "", "", "", "", boundaryChars };
        [TaltatiaStaticConstantOK] public static readonly string[] CodeInjectionWhiteStringArray = { boundaryChars + ";" };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardSqlCommentStartStringArray = { "/*", "--" };
        [TaltatiaStaticConstantOK] public static readonly string[] StandardSqlCommentEndStringArray = { "*/", "\n" };
        [TaltatiaStaticConstantOK] public static readonly string[] FindBracketsLevelStringArray = { "#BRACKETS_LEVEL;" };
        [TaltatiaStaticConstantOK] public static readonly string[] FindLeftBracketPositionStringArray = { "#LEFT_BRACKET;" };

        [TaltatiaStaticConstantOK] public static readonly string[] SelectStringArray = { "SELECT" };
        [TaltatiaStaticConstantOK] public static readonly string[] FromStringArray = { "FROM" };
        [TaltatiaStaticConstantOK] public static readonly string[] JoinStringArray = { "JOIN" };
        [TaltatiaStaticConstantOK] public static readonly string[] DeleteStringArray = { "DELETE" };
        [TaltatiaStaticConstantOK] public static readonly string[] UpdateStringArray = { "UPDATE" };
        [TaltatiaStaticConstantOK] public static readonly string[] InsertStringArray = { "INSERT" };
        /// <summary>Statements that change data, refused in a query marked /*IsSelect*/.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] IudStringArray = { "INSERT", "UPDATE", "DELETE" };
        /// <summary>Words that start a SQL command (IsSql), upper case.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] QueryStringArray = { "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "DECLARE", "WITH", "CREATE", "DROP", "ALTER", "MERGE" };

        /// <summary>SELECT column list: FROM (index 1) ends it, commas (index 2) separate columns.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] SqlSelectSearchColsStringArray = { "FROM", "," };
        [TaltatiaStaticConstantOK] public static readonly string[] SqlSelectSearchLeftStringArray = { boundaryChars, "" };
        [TaltatiaStaticConstantOK] public static readonly string[] SqlSelectSearchRightStringArray = { whiteChars + "(", "" };
        /// <summary>The clause keywords of a SELECT in their order; xfrom is part 1 ... xoption part 7.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] SqlSelectSearchParts = { "FROM", "WHERE", "GROUP BY", "HAVING", "UNION", "ORDER BY", "OPTION" };

        /// <summary>
        /// What ends a FROM list at bracket depth zero; the first four need no boundary.
        /// </summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ConstEndFrom = { ")", ";", "\r\nGO\r\n", "\nGO\n", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "OPTION", "FOR", "INTO", "COMPUTE", "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE" };
        /// <summary>What ends the target of a JOIN (the search starts on the JOIN itself, so JOIN is not listed).</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ConstEndJoin = { "ON", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "OPTION", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER" };
        /// <summary>
        /// What separates the items of a FROM list: the comma and the single words of the join
        /// forms (left outer join is three separators in a row).
        /// </summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ConstEndTab = { ",", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN", "APPLY", "ON" };

        /// <summary>Words before which StringQueryLineBreaker breaks the line.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ConstEnterBefore = { "select", "from", "where", "group", "having", "order", "union", "option", "into", "values", "insert", "update", "delete", "set", "declare", "begin", "end", "if", "else", "while", "return", "exec", "execute", "print", "open", "fetch", "close", "deallocate", "commit", "rollback", "create", "drop", "alter", "truncate" };

        /// <summary>Function names kept in lower case when followed by "(".</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ConstSqlFunctions = { "abs", "ascii", "avg", "cast", "ceiling", "char", "charindex", "coalesce", "convert", "count", "datalength", "dateadd", "datediff", "datename", "datepart", "day", "floor", "getdate", "isnull", "left", "len", "lower", "ltrim", "max", "min", "month", "nchar", "newid", "nullif", "object_id", "patindex", "power", "replace", "replicate", "reverse", "right", "round", "rtrim", "sign", "space", "sqrt", "str", "stuff", "substring", "sum", "upper", "year" };

        /// <summary>Reserved words of statements and clauses, written in lower case by the formatter.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ReserverdWords1 = { "select", "from", "where", "group", "by", "having", "order", "union", "all", "distinct", "top", "as", "on", "join", "inner", "left", "right", "full", "outer", "cross", "apply", "and", "or", "not", "in", "exists", "between", "like", "is", "null", "case", "when", "then", "else", "end", "asc", "desc", "insert", "into", "values", "update", "set", "delete", "option", "with", "nolock" };
        /// <summary>Reserved words of control flow and definitions, written in lower case by the formatter.</summary>
        [TaltatiaStaticConstantOK] public static readonly string[] ReserverdWords4 = { "begin", "if", "while", "break", "continue", "return", "goto", "declare", "exec", "execute", "print", "raiserror", "open", "fetch", "next", "close", "deallocate", "cursor", "for", "create", "drop", "alter", "table", "index", "view", "procedure", "trigger", "truncate", "commit", "rollback", "transaction", "tran", "waitfor", "use", "setuser", "grant", "revoke", "deny" };

        /// <summary>A date or date-time in a title expression: 31.12.2024, 31.12.2024 23:59[:59], 2024-12-31[ 23:59[:59]].</summary>
        [TaltatiaStaticConstantOK] public static readonly Regex TitleDateTimeRegex = new Regex(@"\b(\d{1,2}\.\d{1,2}\.\d{4}|\d{4}-\d{2}-\d{2})( \d{1,2}:\d{2}(:\d{2})?)?\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        #endregion

        #region culture, cp1250

        [TaltatiaStaticConstantOK] public static readonly CultureInfo CzechCultureInfoInfo = new CultureInfo("cs-CZ", false);

        private static Encoding codePage(int cp) => CodePagesEncodingProvider.Instance.GetEncoding(cp);

        /// <summary>The code points above 128 that code page 1250 can hold.</summary>
        [TaltatiaStaticConstantOK] public static readonly FrozenSet<int> Cp1250Chars = createCp1250Chars();

        private static FrozenSet<int> createCp1250Chars()
        {
            var set = new HashSet<int>();
            var encCp = codePage(1250);
            for (int b = 128; b < 256; b++)
            {
                string s = encCp.GetString(new[] { (byte)b });
                if (s.Length == 1 && s[0] != '\uFFFD' && s[0] > 128) set.Add(s[0]);
            }
            return set.ToFrozenSet();
        }

        /// <summary>Letters with a diacritic mark mapped to the letter without it.</summary>
        [TaltatiaStaticConstantOK] public static readonly FrozenDictionary<char, char> Diacritic = createDiacritic();

        private static FrozenDictionary<char, char> createDiacritic()
        {
            var res = new Dictionary<char, char>();
            for (char c = '\u00C0'; c <= '\u017F'; c++)
            {
                string d = c.ToString().Normalize(NormalizationForm.FormD);
                if (d.Length > 1 && d[0] < 128 && char.IsLetter(d[0])) res[c] = d[0];
            }
            return res.ToFrozenDictionary();
        }

        #endregion

        #region substitution trees

        [TaltatiaStaticConstantOK] public static readonly StringExtensions.SubstituteTreeElement StringToXmlSub = StringExtensions.Substitute("&|&amp;|<|&lt;|>|&gt;|\"|&quot;|'|&apos;|", "|");

        /// <summary>
        /// Quoted-printable form of MHT text: '=' and every character above 127 become =XX of its
        /// code page 1250 byte.
        /// </summary>
        [TaltatiaStaticConstantOK] public static readonly Lazy<StringExtensions.SubstituteTreeElement> StringToMhtSubstLazy = new Lazy<StringExtensions.SubstituteTreeElement>(() =>
        {
            var sub = new StringExtensions.SubstituteTreeElement("|", false, false);
            sub.AddPair("=", "=3D");
            var enc = codePage(1250);
            for (int b = 128; b < 256; b++)
            {
                string s = enc.GetString(new[] { (byte)b });
                if (s.Length == 1 && s[0] != '\uFFFD' && s[0] != '|') sub.AddPair(s, "=" + b.ToString("X2"));
            }
            return sub;
        });

        private static readonly string[] controlNames = { "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI", "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US" };

        /// <summary>Device symbols &lt;CR&gt;, &lt;LF&gt;, &lt;ESC&gt; ... (ASCII control names) to their characters.</summary>
        [TaltatiaStaticConstantOK] public static readonly StringExtensions.SubstituteTreeElement DriverSymbolToCharSubstitutes = createSymbolToChar();
        /// <summary>Device symbols to key names of keyboard input ({ENTER}, {TAB}, {ESC}, {BACKSPACE}).</summary>
        [TaltatiaStaticConstantOK] public static readonly StringExtensions.SubstituteTreeElement DriverSymbolToKeySubstitutes = createSymbolToKey();
        /// <summary>Ctrl+A ... Ctrl+Z, Ctrl+[ ... Ctrl+_ to the device symbols of the control characters 1 ... 31.</summary>
        [TaltatiaStaticConstantOK] public static readonly StringExtensions.SubstituteTreeElement DriverCtrlPlusToSymbolSubstitutes = createCtrlPlusToSymbol();

        private static StringExtensions.SubstituteTreeElement createSymbolToChar()
        {
            var sub = new StringExtensions.SubstituteTreeElement("|", true, false);
            for (int i = 0; i < controlNames.Length; i++) sub.AddPair("<" + controlNames[i] + ">", ((char)i).ToString());
            sub.AddPair("<DEL>", "\u007F");
            return sub;
        }

        private static StringExtensions.SubstituteTreeElement createSymbolToKey()
        {
            var sub = new StringExtensions.SubstituteTreeElement("|", true, false);
            sub.AddPair("<CR>", "{ENTER}");
            sub.AddPair("<HT>", "{TAB}");
            sub.AddPair("<ESC>", "{ESC}");
            sub.AddPair("<BS>", "{BACKSPACE}");
            sub.AddPair("<DEL>", "{DELETE}");
            return sub;
        }

        private static StringExtensions.SubstituteTreeElement createCtrlPlusToSymbol()
        {
            var sub = new StringExtensions.SubstituteTreeElement("|", true, false);
            for (int i = 1; i < controlNames.Length; i++) sub.AddPair("Ctrl+" + (char)('@' + i), "<" + controlNames[i] + ">");
            return sub;
        }

        #endregion

        #region code page tables

        /// <summary>
        /// Code page 895 (Kamenický) bytes 0x80-0xAF; the rest is as in code page 437 for the
        /// box characters and is left untranslated.
        /// </summary>
        private const string kamenicky80 = "ČüéďäĎŤčěĚĹÍľĺÄÁÉžŽôöÓůÚýÖÜŠĽÝŘťáíóúňŇŮÔšřŕŔ¼§«»";

        private static byte[] translate(Func<int, char?> fromByte, Encoding to, Func<char, char> fallback = null)
        {
            var res = new byte[256];
            for (int b = 0; b < 256; b++)
            {
                char? c = fromByte(b);
                res[b] = (byte)b;
                if (c == null) continue;
                char ch = c.Value;
                if (fallback != null) ch = fallback(ch);
                byte[] bytes = to.GetBytes(ch.ToString());
                if (bytes.Length == 1 && (bytes[0] != (byte)'?' || ch == '?')) res[b] = bytes[0];
            }
            return res;
        }

        private static Func<int, char?> decoder(Encoding from) => b =>
        {
            string s = from.GetString(new[] { (byte)b });
            return s.Length == 1 && s[0] != '\uFFFD' ? s[0] : null;
        };

        private static byte[] inverse(byte[] table)
        {
            var res = new byte[256];
            var set = new bool[256];
            for (int b = 0; b < 256; b++) res[b] = (byte)b;
            for (int b = 0; b < 256; b++)
            {
                int t = table[b];
                if (t != b && !set[t]) { res[t] = (byte)b; set[t] = true; }
            }
            return res;
        }

        private static char removeDiacritic(char c) => Diacritic.TryGetValue(c, out char nc) ? nc : c;

        private static readonly Encoding enc1250 = codePage(1250);

        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> Encoding1250To852 = translate(decoder(enc1250), codePage(852));
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> Encoding852To1250 = translate(decoder(codePage(852)), enc1250);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> Encoding1250ToIso88592 = translate(decoder(enc1250), codePage(28592));
        /// <summary>Code page 0 here is plain ASCII: letters lose their diacritics.</summary>
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> Encoding1250To0 = translate(decoder(enc1250), Encoding.ASCII, removeDiacritic);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingKamenTo1250 = translate(b => b >= 0x80 && b < 0x80 + kamenicky80.Length ? kamenicky80[b - 0x80] : null, enc1250);
        /// <summary>
        /// KOI8-ČS2 is not among the code pages of .NET and its table is not in this repository:
        /// bytes pass unchanged.
        /// </summary>
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingKoiTo1250 = translate(b => null, enc1250);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingMacTo1250 = translate(decoder(codePage(10029)), enc1250);

        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndo1250To852 = inverse((byte[])Encoding1250To852);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndo852To1250 = inverse((byte[])Encoding852To1250);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndo1250ToIso88592 = inverse((byte[])Encoding1250ToIso88592);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndo1250To0 = inverse((byte[])Encoding1250To0);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndoKamenTo1250 = inverse((byte[])EncodingKamenTo1250);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndoKoiTo1250 = inverse((byte[])EncodingKoiTo1250);
        [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<byte> EncodingUndoMacTo1250 = inverse((byte[])EncodingMacTo1250);

        #endregion
    }
}
