/*
 * Turns values into text for display, SQL, JSON, XML, HTML and command lines, and splits, checks
 * and normalises strings. Date masks are matched against a table of fixed forms first; any other
 * mask is run through maskBackSl and maskLiteral, which hide escaped and quoted characters behind
 * a marker plus a ten-digit code, then has its date and time letters replaced, and is restored by
 * unmaskBackSl. Number masks go through CountSpart, which splits them into positive, negative and
 * zero sections, and then FormatNumber. On the SQL side, SqlCodeInjectionStringTest wraps a quoted
 * literal in numbered begin and end markers. SqlCodeInjectionSqlTest later checks each wrapped
 * literal is still one well-formed quoted string, and SqlCodeInjectionRemoveTest strips the
 * markers again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SyviRo.Utils
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// Returns the date formatted by a mask whose letters may be in either case. If the mask is
        /// not one of the fixed forms, it is parsed by hand. If the mask is null or empty, or
        /// parsing throws anything other than ThreadAbortException, the result is v in "yyyy-MM-dd
        /// HH:mm:ss" form.
        /// </summary>
        public static string PBStringFormat(this DateTime v, String f)
        {
            // The match is exact and case-sensitive, so "YYYY-MM-DD" hits a fixed form while
            // "Yyyy-MM-DD" falls through to the general parser. A null mask matches no case and
            // reaches the check below.
            switch (f)
            {
                case "yyyy-mm-dd":
                case "YYYY-MM-DD": return v.ToString("yyyy-MM-dd");
                case "HH:MM:SS.FFF": return v.ToString("HH:mm:ss.fff");
                case "HH:MM:SS": return v.ToString("HH:mm:ss");
                case "DD.MM.YYYY": return v.ToString("dd.MM.yyyy");
                case "YYYY-MM-DD HH:MM:SS.FF": return v.ToString("yyyy-MM-dd HH:mm:ss.ff");
                case "YYYY-MM-DD HH:MM:SS.FFF": return v.ToString("yyyy-MM-dd HH:mm:ss.fff");
                case "HH:MM:SS.FFF DD.MM.YYYY": return v.ToString("HH:mm:ss.fff dd.MM.yyyy");
                case "DD.MM.YYYY HH:MM:SS": return v.ToString("dd.MM.yyyy HH:mm:ss");
                case "YYYY-MM-DD HH:MM:SS": return v.ToString("yyyy-MM-dd HH:mm:ss");
                case "YYYY-MM-DD HH:MM:SS:FF": return v.ToString("yyyy-MM-dd HH:mm:ss:ff");
                case "YYYY-MM-DD HH:MM:SS:FFF": return v.ToString("yyyy-MM-dd HH:mm:ss:fff");
                case "YYYY_MM_DD_HH_MM_SS_FFF": return v.ToString("yyyy_MM_dd_HH_mm_ss_fff");
                case "YYYYMMDD": return v.ToString("yyyyMMdd");
                case "HHMMSSFFF": return v.ToString("HHmmssfff");
                case "YYYY-MM-DD HH:MM:SS:FFFF":
                case "yyyy-mm-dd hh:mm:ss:ffff": return v.ToString("yyyy-MM-dd HH:mm:ss:ffff");
            }
            try
            {
                // The exception only leads to the fallback in the catch block.
                if (String.IsNullOrEmpty(f)) throw new ApplicationException();
                // Masking must come before the case folding and substitutions, or letters written
                // as \h or inside quotes such as 'at' would be read as date or time parts.
                f = maskBackSl(f);
                f = maskLiteral(f);

                // Masked text is digits and so is untouched here. Month and minute both become 'm'
                // and are told apart only by which side of the split below they land on.
                f = f.Replace('D', 'd').Replace('M', 'm').Replace('Y', 'y').Replace('H', 'h').Replace('S', 's').Replace('F', 'f');

                // This flag is set only when an AM/PM designator is present, and it switches hour
                // output to a 12-hour clock. The checks run after folding, so "AM/PM" has already
                // become "Am/Pm".
                bool a = false;
                if (f.Contains("Am/Pm") || f.Contains("am/pm") || f.Contains("A/P") || f.Contains("a/p"))
                {
                    a = true;
                    if (v.Hour < 12)
                    {
                        f = f.Replace("a/p", "a");
                        f = f.Replace("A/P", "A");
                        // The 'm' of "am"/"pm" is masked so that the month and minute
                        // substitutions do not replace it. The upper-case "AM"/"PM" and single
                        // letters are not format letters and need no masking.
                        f = f.Replace("am/pm", "a" + maskLiteral("'m'"));
                        f = f.Replace("Am/Pm", "AM");
                    }
                    else
                    {
                        f = f.Replace("a/p", "p");
                        f = f.Replace("A/P", "P");
                        f = f.Replace("am/pm", "p" + maskLiteral("'m'"));
                        f = f.Replace("Am/Pm", "PM");
                    }
                }

                // The split point starts the time part: the first 'h'; failing that, the first 'm'
                // when there is no 'd' or 'y' (so "mm:ss" means minutes); then the first 's'; then
                // the first 'f'. For example, "dd.mm.yyyy hh:mm" splits into "dd.mm.yyyy " and
                // "hh:mm", so the first "mm" is the month and the second is minutes.
                int i = f.IndexOf('h');
                if (i <= -1 && f.IndexOf('m') >= 0 && f.IndexOf('d') <= -1 && !(f.IndexOf('y') > -1)) i = f.IndexOf('m');
                if (!(i > -1)) i = f.IndexOf('s');
                if (!(i > -1)) i = f.IndexOf('f');
                string left;
                string right;
                if (i != -1)
                {
                    left = f.Substring(0, i);
                    right = f.Substring(i);
                }
                else
                {
                    left = f;
                    right = "";
                }
                // Any FormatException thrown on the date side reaches the fallback in the catch
                // block.
                if (left.Contains("ddddd") || left.Contains("mmmmm") || left.Contains("yyyyy"))
                {
                    throw new FormatException();
                }
                // Longer runs are replaced first, so "dddd" is not eaten by "dd". Day names come
                // from the English DayOfWeek enum names and are masked, so their own letters (the
                // 'd' of Wednesday, for instance) are not substituted later. Inserted numbers are
                // digits and survive later steps.
                left = left.Replace("dddd", maskLiteral("'" + v.DayOfWeek.ToString() + "'"));
                left = left.Replace("ddd", maskLiteral("'" + v.DayOfWeek.ToString().Substring(0, 3) + "'"));
                left = left.Replace("dd", v.Day.ToString("00"));
                left = left.Replace("d", v.Day.ToString());
                // Month names are taken from the invariant culture, indexed from Month - 1, and
                // masked like the day names.
                left = left.Replace("mmmm", maskLiteral("'" + DateTimeFormatInfo.InvariantInfo.MonthNames[v.Month - 1] + "'"));
                left = left.Replace("mmm", maskLiteral("'" + DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames[v.Month - 1] + "'"));
                left = left.Replace("mm", v.Month.ToString("00"));
                left = left.Replace("m", v.Month.ToString());
                // After "yyyy" has become four digits, a leftover "yyy" or a single 'y' is
                // rejected. Only "yy" remains valid and gives the year modulo 100, for example 07.
                left = left.Replace("yyyy", v.Year.ToString("0000"));
                if (left.Contains("yyy"))
                {
                    throw new FormatException();
                }
                left = left.Replace("yy", (v.Year % 100).ToString("00"));
                if (left.IndexOf('y') > -1)
                {
                    throw new FormatException();
                }

                // Runs of three h, m or s, or seven f, count as errors; up to six f are supported.
                if (right.Contains("hhh") || right.Contains("mmm") || right.Contains("sss") || right.Contains("fffffff"))
                {
                    throw new FormatException();
                }
                // With a designator, hours are on a 12-hour clock. A one-letter format such as "h"
                // would be taken by .NET as a standard format specifier, so an 'x' literal is
                // prefixed to force a custom format and then cut off.
                if (a) { right = right.Replace("hh", v.ToString("hh")); right = right.Replace("h", v.ToString("xh").Substring(1)); }
                else { right = right.Replace("hh", v.ToString("HH")); right = right.Replace("h", v.Hour.ToString()); }
                // Doubled letters give zero-padded values and single letters give unpadded ones;
                // for example, 7 minutes gives "07" for "mm" and "7" for "m".
                right = right.Replace("mm", v.ToString("mm"));
                right = right.Replace("m", v.Minute.ToString());
                right = right.Replace("ss", v.ToString("ss"));
                right = right.Replace("s", v.Second.ToString());
                // Fractions are replaced from six digits down, so a shorter pattern never consumes
                // part of a longer one.
                right = right.Replace("ffffff", v.ToString("ffffff"));
                right = right.Replace("fffff", v.ToString("fffff"));
                right = right.Replace("ffff", v.ToString("ffff"));
                right = right.Replace("fff", v.ToString("fff"));
                right = right.Replace("ff", v.ToString("ff"));
                right = right.Replace("f", v.ToString("xf").Substring(1));

                // Restoration must run last, after every substitution, so escaped and quoted
                // characters come back exactly as written.
                string r = unmaskBackSl(left + right);
                return r;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch
            {
                // Every failure, including invalid masks rejected above, falls back to this fixed
                // form.
                return v.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBStringFormat(this PBDecimal v, String f)
        {
            // Forwards v.Value to whichever PBStringFormat overload matches its type.
            return PBStringFormat(v.Value, f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBStringFormat(this int v, String f)
        {
            // Integers are widened to double so they follow the numeric section logic of the
            // double overload.
            return PBStringFormat((double)v, f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBStringFormat(this long v, String f)
        {
            return PBStringFormat((double)v, f);
        }

        /// <summary>
        /// Picks one of the three sections by sign. For example, with "#,##0.00;(#,##0.00)" and -5,
        /// the negative section is chosen and doAbs drops the sign, giving "(5.00)". With the
        /// single section "0.00", every sign uses that section and -5 gives "-5.00".
        /// </summary>
        public static string PBStringFormat(this double v, String f)
        {
            bool doAbs; String[] spart;
            f = CountSpart(f, out spart, out doAbs);
            // NaN fails all three comparisons, so it formats to an empty string.
            if (v > 0) return FormatNumber(v, spart[0], doAbs, -1);
            else if (v < 0) return FormatNumber(v, spart[1], doAbs, -1);
            else if (v == 0) return FormatNumber(v, spart[2], doAbs, -1);
            else return "";
        }

        /// <summary>
        /// Replaces each backslash and the character after it with the marker followed by that
        /// character's code padded to ten digits. For example, \h becomes the marker plus
        /// 0000000104. A backslash that is the last character is left as it is.
        /// </summary>
        static String maskBackSl(String str)
        {
            if (String.IsNullOrEmpty(str)) return str;
            string back = "645332143874654238416435";
            int i = str.IndexOf('\\');
            while (i > -1)
            {
                if (i < str.Length - 1)
                {
                    // uint.MaxValue has ten digits, so the pad pattern is ten zeros and every code
                    // has a fixed width that unmaskBackSl can read back.
                    string b; { uint v = str[i + 1]; b = v.ToString(new string('0', uint.MaxValue.ToString().Length)); };
                    str = str.Substring(0, i) + back + b + str.Substring(i + 2);
                    // The search restarts at the marker just inserted. The marker and code are
                    // digits, so the next hit is the next real backslash, and an escaped backslash
                    // is not processed twice.
                    i = str.IndexOf('\\', i);
                }
                else
                {
                    i = -1;
                }
            }
            return str;
        }

        /// <summary>
        /// Reverses maskBackSl and maskLiteral. It finds the marker, reads the ten digits after it
        /// as a character code, and replaces the marker with that character.
        /// </summary>
        static String unmaskBackSl(String str)
        {
            if (String.IsNullOrEmpty(str)) return str;
            string back = "645332143874654238416435";
            int i = IndexOfOrdinal(str, back);
            while (i > -1)
            {
                string b = str.Substring(i + back.Length, uint.MaxValue.ToString().Length);
                char chr = (char)Int32.Parse(b);
                // Every occurrence of the same marker and code is replaced at once, so the loop
                // runs once per distinct masked character.
                str = str.Replace(back + b, new String(chr, 1));
                i = IndexOfOrdinal(str, back);
            }
            return str;
        }

        /// <summary>
        /// Removes single quotes and encodes each character between them as the marker plus a
        /// ten-digit code. Sequences already masked by maskBackSl are skipped whole, so an escaped
        /// quote does not toggle literal mode. For example, "dd 'at' hh" keeps "dd " and " hh" and
        /// encodes 'a' and 't'.
        /// </summary>
        static String maskLiteral(String str)
        {
            if (String.IsNullOrEmpty(str)) return str;
            // The appended '$' marks the end of the string. It is checked before literal encoding,
            // so an unclosed quote still stops at the real end, and a '$' elsewhere in the text is
            // treated as ordinary text.
            str = str + "$";
            string back = "645332143874654238416435";
            // Only the length of this code (ten) is used, to get the size of one masked character
            // in l2.
            string b; { uint v = '\''; b = v.ToString(new string('0', uint.MaxValue.ToString().Length)); };
            int l2 = back.Length + b.Length;
            int i = 0;
            bool isLiteral = false;
            while (i < str.Length)
            {
                if (str[i] == '\'')
                {
                    str = str.Substring(0, i) + str.Substring(i + 1);
                    isLiteral = !isLiteral;
                }
                else if (StartsWithOrdinal(str.Substring(i), back))
                {
                    i = i + l2;
                }
                else if (str[i] == '$' && i == str.Length - 1)
                {
                    return str.Substring(0, str.Length - 1);
                }
                else
                {
                    if (isLiteral)
                    {
                        string v; { uint chr = str[i]; v = chr.ToString(new string('0', uint.MaxValue.ToString().Length)); };
                        str = str.Substring(0, i) + back + v + str.Substring(i + 1);
                        i = i + l2;
                    }
                    else
                        i++;
                }
            }
            // The loop normally ends at the end marker. Reaching this line means the scan ran past
            // the end of the string without finding it.
            throw new ApplicationException("Chyba StringExtensions.MaskLiteral");
        }

        /// <summary>
        /// Formats a number with a .NET format string after removing bracketed segments and
        /// backslashes. An empty result selects the general formatting below. exactPlaces of -1
        /// means as many decimals as needed; any other value sets a fixed number of decimals.
        /// </summary>
        internal static string FormatNumber(this double v, String f, bool doAbs, int exactPlaces)
        {
            try
            {
                // The match ignores case, and the value is formatted as currency in the current
                // culture.
                if (EqualsIgnoreCase(f, "[currency]")) return v.ToString("C");

                bool isLiteral = false;
                int l = f.Length;
                StringBuilder b = new StringBuilder(l);
                string f2;
                // A backslash is dropped and the next character is handled normally, so an escaped
                // '[' still opens a bracket. For example, "#,##0.00[red]" leaves "#,##0.00", and
                // "[General]" leaves an empty format.
                for (int i = 0; i < l; i++)
                {
                    char chr = f[i];
                    if (chr == '\\')
                    {
                        i++;
                        if (i == l) break;
                        else chr = f[i];
                    }
                    if (chr == '[') isLiteral = true;
                    if (!isLiteral) b.Append(chr);
                    if (chr == ']') isLiteral = false;
                }
                f2 = b.ToString();
                if (f2 == "")
                {
                    // Nonzero values smaller than 1e-5 or at least 1e16 in magnitude use
                    // scientific notation. Other values, including zero, use plain digits.
                    if (v != 0 && (Math.Abs(v) < 1e-5 || Math.Abs(v) >= 1e16))
                    {
                        string vs = v.ToString("E15");
                        // Leading zeros of the three-digit exponent and trailing mantissa zeros
                        // are trimmed. For example, "1.000000000000000E+016" first becomes
                        // "1.000000000000000E+16" and then "1.0E+16"; one zero is always kept
                        // before the E.
                        vs = vs.Replace("E+0", "E+").Replace("E+0", "E+").Replace("E-0", "E-").Replace("E-0", "E-");
                        vs = vs.Replace("e+0", "e+").Replace("e+0", "e+").Replace("e-0", "e-").Replace("e-0", "e-");
                        while (vs.Replace("00E", "0E") != vs) vs = vs.Replace("00E", "0E");
                        while (vs.Replace("00e", "0e") != vs) vs = vs.Replace("00e", "0e");
                        return vs;
                    }
                    else
                    {
                        if (exactPlaces == -1)
                        {
                            // The 'x' marks the end so that only trailing zeros are stripped. For
                            // example, 1234.5 gives "1,234.500…x", then "1,234.5x", then "1234.5",
                            // with the current decimal separator. For 100, the loop stops at
                            // "100.x", which is why ".x" is removed only after the loop.
                            string vs = v.ToString("N21", System.Globalization.CultureInfo.InvariantCulture) + "x";
                            while (vs.Replace("0x", "x") != vs) vs = vs.Replace("0x", "x");
                            vs = vs.Replace(".x", "x").Replace("x", "").Replace(",", "").Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            return vs;
                        }
                        else
                        {
                            // A fixed number of decimals, with group separators, in the current
                            // culture.
                            string vs = v.ToString("N" + exactPlaces);
                            return vs;
                        }
                    }
                }
                else
                {
                    // A section selected for a negative value carries its own sign or parentheses,
                    // so the absolute value is formatted when doAbs is set.
                    if (doAbs) return Math.Abs(v).ToString(f2);
                    else return v.ToString(f2);
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch
            {
                // An invalid format is retried once with an empty format. If the format is already
                // empty, plain ToString is used, so the recursion cannot repeat.
                if (f == "") return v.ToString();
                else return FormatNumber(v, "", false, exactPlaces);
            }
        }

        /// <summary>
        /// Quotes the text with single quotes, doubling inner quotes. A null value gives an empty
        /// quoted string when mandatory is true, and the text NullString() otherwise.
        /// </summary>
        public static String ToStringDw(this String s, bool mandatory = true)
        {
            if (s == null) return mandatory ? "''" : "NullString()";
            else return "'" + s.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Quotes the text with double quotes and uses '~' as the escape character. Tildes are
        /// doubled before quotes are prefixed, so the added tildes are not doubled again; for
        /// example, a"b~ gives "a~"b~~".
        /// </summary>
        public static String ToStringDwQuoted(this String s)
        {
            if (s == null) return "null";
            return "\"" + s.Replace("~", "~~").Replace("\"", "~\"") + "\"";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCp1250Char(this char c)
        {
            int i = (int)c;
            // Codes up to 128 are accepted without a lookup and codes above 8482 are rejected. Any
            // code in between must be in the Cp1250Chars set.
            if (i < 0 || i > 8482) return false;
            if (i <= 128) return true;
            return TaltatiaConstants.Cp1250Chars.Contains(i);
        }
         
        /// <summary>
        /// Builds a quoted SQL string. Null always gives null, and empty gives null only with
        /// emptyToNull; otherwise it gives ''. Trailing spaces are trimmed and single quotes
        /// doubled; for example, O'Hara gives 'O''Hara'. The non-unicode path trims every character
        /// in SpaceChars, while the unicode path trims only ' '.
        /// </summary>
        public static string ToStringSql(this String s, bool unicode = false, bool emptyToNull = false)
        {
            if (String.IsNullOrEmpty(s) && (emptyToNull || s == null)) return "null";
            // Wrapper markers left by SqlCodeInjectionStringTest are removed before quoting, so
            // they do not end up inside the literal.
            string tmp = SqlCodeInjectionRemoveTest(s);
            if (unicode)
            {
                int len = tmp.Length;
                while (len > 0)
                {
                    if (tmp[len - 1] == ' ') len--;
                    else break;
                }
                // unicode is reused: once the request is taken, it is set to true again only if
                // some character fails IsCp1250Char, and only then is the N prefix written.
                unicode = false;
                for (int i = 0; i < len; i++)
                {
                    if (!IsCp1250Char(tmp[i]))
                    {
                        unicode = true;
                        break;
                    }
                }
                StringBuilder sb = new StringBuilder(len + 20);
                if (unicode) sb.Append('N');
                sb.Append('\'');
                for (int i = 0; i < len; i++)
                {
                    char c = tmp[i];
                    sb.Append(c);
                    // A quote is written twice, which is SQL's escape for a quote inside a
                    // literal.
                    if (c == '\'') sb.Append('\'');
                }
                sb.Append('\'');
                return sb.ToString();
            }
            else return "'" + tmp.TrimEnd(TaltatiaConstants.SpaceChars).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Turns a delimited list into comma-separated SQL literals through ToStringSql. For
        /// example, "a,,b" gives 'a', 'b', or 'a', '', 'b' with keepEmpty. Items are not trimmed at
        /// the front, so "a, b" gives 'a', ' b'. An empty input, or one with no items kept, gives
        /// ''.
        /// </summary>
        public static string ToSqlInList(this string csv, char separator = ',', bool unicode = false, bool keepEmpty = false)
        {
            if (String.IsNullOrEmpty(csv)) return "''";
            StringBuilder sb = new StringBuilder(csv.Length + 16);

            int start = 0;
            bool first = true;

            // The loop runs to csv.Length inclusive so that the last item is written without
            // needing a separator after it.
            for (int i = 0; i <= csv.Length; i++)
            {
                if (i == csv.Length || csv[i] == separator)
                {
                    if (i > start || keepEmpty)
                    {
                        if (!first) sb.Append(", ");
                        string item = csv.Substring(start, i - start);
                        sb.Append(item.ToStringSql(unicode));
                        first = false;
                    }
                    start = i + 1;
                }
            }
            return first ? "''" : sb.ToString();

        }

        /// <summary>
        /// Returns the text as a JSON string literal, or the bare word null for null. The first
        /// scan finds the first character that needs escaping; if there is none, the text is only
        /// wrapped in quotes.
        /// </summary>
        public static string ToStringJson(this string input)
        {
            if (input == null) return "null";

            int firstBad = -1;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                if (c == '"' || c == '\\' || c < 32)
                {
                    firstBad = i;
                    break;
                }
            }

            // The clean prefix is copied in one call, and escaping starts at the first character
            // that needs it.
            if (firstBad == -1)
                return "\"" + input + "\"";

            StringBuilder sb = new StringBuilder(input.Length + 4);
            sb.Append('"');

            sb.Append(input, 0, firstBad);

            for (int i = firstBad; i < input.Length; i++)
            {
                char c = input[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32)
                        {
                            sb.AppendFormat("\\u{0:X4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            sb.Append('"');
            return sb.ToString();

        }

        /// <summary>
        /// Adds double quotes only when the text has a space or a double quote. Quotes already
        /// inside the text are not escaped.
        /// </summary>
        public static String DoubleQuotedFile(this String s)
        {
            if (s == null) return "null";
            if (!s.ContainsChar(' ') && !s.ContainsChar('"')) return s;
            return "\"" + s + "\"";
        }

        public static String SqlCodeInjectionStringTest(this String s, bool unicode = false, bool escapeDirective = false)
        {
            if (String.IsNullOrEmpty(s)) throw new InvalidOperationException("String is empty");
            int l = s.Length;
            if (l < 2) throw new InvalidOperationException(string.Format("String is too short: [{0}]", s));
            if (s[0] != '\'') throw new InvalidOperationException(string.Format("String start error: [{0}]", s));
            if (s[l - 1] != '\'') throw new InvalidOperationException(string.Format("String end error: [{0}]", s));
            // A random number from IntExtensions.PBRandom(998) tags this literal's begin and end
            // markers.
            string seq = IntExtensions.PBRandom(998).ToString();
            StringBuilder sb = new StringBuilder(l + 30);
            sb.Append(SafeStringBegin1); sb.Append(seq); sb.Append("*/");
            if (unicode)
            {
                unicode = false;
                for (int i = 0; i < l; i++)
                {
                    if (!IsCp1250Char(s[i]))
                    {
                        unicode = true;
                        break;
                    }
                }
            }
            // With unicode set, the N prefix is added only when some character fails IsCp1250Char.
            if (unicode)
                sb.Append('N');
            int start = 0;
            // Each inner quote must be followed by a second quote. A lone quote, or a doubled
            // quote cut off by the closing one, throws.
            for (int i = 1; i < l - 1; i++)
            {
                char chr = s[i];
                if (chr == '\'')
                {
                    i++;
                    if (i == l - 1) throw new InvalidOperationException(String.Format("String end error at position {1}: [{0}]", s, i));
                    if (s[i] != '\'') throw new InvalidOperationException(String.Format("String error at position {1}: [{0}]", s, i));
                }
                else if (escapeDirective && chr == '#' && i < l - 2 && l < 8000)
                {
                    // In texts shorter than 8000 characters, a '#' followed by an upper-case
                    // letter splits the literal. For example, 'a#B' becomes the wrapped 'a#' plus
                    // the wrapped 'B', so '#' and the letter never sit together in one literal.
                    chr = s[i + 1];
                    if (chr >= 'A' && chr <= 'Z')
                    {
                        sb.Append(s.Substring(start, i - start + 1));
                        sb.Append('\'');
                        sb.Append(SafeStringEnd1); sb.Append(seq); sb.Append("*/");
                        sb.Append('+');
                        sb.Append(SafeStringBegin1); sb.Append(seq); sb.Append("*/");
                        if (unicode) sb.Append('N');
                        sb.Append('\'');
                        start = i + 1;
                    }
                }
            }
            // If no split happened, the whole literal is appended.
            if (start == 0) sb.Append(s);
            else sb.Append(s.Substring(start));
            sb.Append(SafeStringEnd1); sb.Append(seq); sb.Append("*/");
            return sb.ToString();
        }

        public static void SqlCodeInjectionSqlTest(this String s)
        {
            if (String.IsNullOrEmpty(s)) throw new InvalidOperationException("Command is empty");
            // A command with no '/' is returned at once. Otherwise the marker search starts at the
            // first '/'.
            int l = s.IndexOf('/');
            if (l == -1) return;
            int i = l - 1;
            while (true)
            {
                i = IndexOfOrdinal(s, StringExtensions.SafeStringBegin1, i + 1);
                if (i < 0) break;
                int j = IndexOfOrdinal(s, "*/", i + 1);
                if (j < 0) throw new InvalidOperationException(string.Format("Command is truncated index={0} (no apb end)", i));
                string seq = StringExtensions.SafeStringEnd1 + s.Substring(i + StringExtensions.SafeStringEnd1.Length, j - i - StringExtensions.SafeStringEnd1.Length) + "*/";
                int k = IndexOfOrdinal(s, seq, i + 1);
                if (k < 0) throw new InvalidOperationException(string.Format("Command is truncated index={0} (no ape {1})", i, seq));
                int st = j + 2;
                int en = k - 1;
                char chr = s[st];
                // An optional N prefix may come between the begin marker and the opening quote.
                if (chr == 'N') { st++; chr = s[st]; }
                if (chr != '\'') throw new InvalidOperationException(string.Format("String start error index={0} ({1})", st, seq));
                if (s[en] != '\'') throw new InvalidOperationException(string.Format("String end error index={0} ({1})", en, seq));
                // A lone quote inside the wrapped region means the literal no longer holds the
                // text that was wrapped, and it throws.
                for (int z = st + 1; z < en; z++)
                {
                    if (s[z] == '\'')
                    {
                        z++;
                        if (z == en) throw new InvalidOperationException(string.Format("Code injection at position {0} (end)", z));
                        if (s[z] != '\'') throw new InvalidOperationException(string.Format("Code injection at position {0} (mid)", z));
                    }
                }
            }
            if (IndexOfOrdinal(s, "/*IsSelect*/", l) >= 0)
            {
                int sPos1; int stopPos;
                sPos1 = SearchSqlBalance(s, out stopPos, 1, -1, false, true, TaltatiaConstants.IudStringArray, TaltatiaConstants.CodeInjectionWhiteStringArray, TaltatiaConstants.CodeInjectionWhiteStringArray, TaltatiaConstants.StandardSqlCommentStartStringArray, TaltatiaConstants.StandardSqlCommentEndStringArray, true);
                if (sPos1 > 0)
                {
                    // The error message shows up to 100 characters on each side of the hit, with
                    // the window clamped to 1 and s.Length.
                    int v1 = sPos1 - 100;
                    int v2 = sPos1 + 100;
                    if (v1 < 1) v1 = 1;
                    if (v2 > s.Length) v2 = s.Length;
                    string z = s.PBMid(v1, sPos1 - v1);
                    string u = s.PBMid(sPos1, v2 - sPos1);
                    throw new InvalidOperationException(string.Format("Code injection at position {0} (cmd)\r\n[...{1}][{2}...]", sPos1, z, u));
                }
            }
        }

        public static String SqlCodeInjectionRemoveTest(this String s)
        {
            if (String.IsNullOrEmpty(s)) return s;
            // Removals happen only at or after the first '/', so restarting the tag search at l
            // later still covers every tag.
            int l = s.IndexOf('/');
            if (l < 0) return s;
            int i = l;
            while (true)
            {
                i = IndexOfOrdinal(s, SafeStringBegin1, i);
                if (i < 0) break;
                int j = IndexOfOrdinal(s, "*/", i + 1);
                if (j < 0) break;
                // The search restarts at the same index after a removal, so markers that sit
                // directly next to each other are all found.
                s = s.Remove(i, j - i + 2);
                int k = IndexOfOrdinal(s, SafeStringEnd1, i);
                if (k < 0) continue;
                int m = IndexOfOrdinal(s, "*/", k + 1);
                if (m < 0) continue;
                s = s.Remove(k, m - k + 2);
            }
            i = l;
            while (true)
            {
                i = IndexOfOrdinal(s, "/*IsSelect*/", i);
                if (i < 0) break;
                s = s.Remove(i, 12);
            }
            return s;
        }

        public static String SqlCodeInjectionRemoveTestAndQuote(this String s)
        {
            if (String.IsNullOrEmpty(s)) return s;
            s = SqlCodeInjectionRemoveTest(s);
            int l = s.Length;
            // After the markers are removed, a result still wrapped in single quotes loses those
            // outer quotes and has doubled inner quotes halved back to one.
            if (l > 1 && StartsWithOrdinal(s, '\'') && EndsWithOrdinal(s, '\''))
                return PBMid(s, 2, l - 2).Replace("''", "'");
            else
                return s;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static String NoPercentOffBlock(this String s)
        {
            // Null and empty input are returned unchanged and are not wrapped.
            if (String.IsNullOrEmpty(s)) return s;
            return NoPercentOffBlockBegin + s + NoPercentOffBlockEnd;
        }

        /// <summary>
        /// Builds an identifier: diacritics removed by table, every character that is not a letter
        /// or digit replaced by '_', lower-cased, and cut to maxCharsCount. For example, "Ab c-d"
        /// with 4 gives "ab_c".
        /// </summary>
        public static String ToStringId(this String s, int maxCharsCount)
        {
            String t = s;
            t = t.RemoveDiacritics();
            t = t.ReplaceNonAlphanumericChars('_');
            t = t.ToLowerInvariant();
            if (t.Length > maxCharsCount) return t.Substring(0, maxCharsCount);
            return t;
        }

        public static String ToStringXml(this String s)
        {
            if (s == null) return "null";
            // Substitution runs only when the text holds at least one character from XmlCharArray;
            // otherwise the text is returned as it is.
            if (s.IndexOfAny(TaltatiaConstants.XmlCharArray) >= 0) return s.Substitute(TaltatiaConstants.StringToXmlSub);
            return s;
        }

        public static string HtmlEncoding(this string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The ampersand is replaced first, so the entities added after it are not escaped
                // a second time. Null or empty input gives an empty string.
                value = value.Replace("&", "&amp;");
                value = value.Replace("<", "&lt;");
                value = value.Replace(">", "&gt;");
                value = value.Replace(" ", "&nbsp;");
                value = value.Replace("\"", "&quot;");
                value = value.Replace("'", "&#39;");
                return value;
            }
            else return string.Empty;
        }

        public static string HtmlDecoding(this string value)
        {
            // Null or empty input gives an empty string. &nbsp; becomes an ordinary space, which
            // undoes HtmlEncoding.
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Replace("&lt;", "<");
                value = value.Replace("&gt;", ">");
                value = value.Replace("&nbsp;", " ");
                value = value.Replace("&quot;", "\"");
                value = value.Replace("&#39;", "'");
                // '&amp;' must go last, or "&amp;lt;" would decode all the way to '<'.
                value = value.Replace("&amp;", "&");
                return value;
            }
            else return string.Empty;
        }

        public static string FilterAllTags(this string value)
        {
            // Removes everything from a '<' to the next '>', so "a < b > c" also loses " b ". A
            // new Regex is built on every call, and null input makes Regex.Replace throw.
            Regex tags = new Regex("<[^>]+>");
            return tags.Replace(value, string.Empty);
        }

       public static string RemoveDiacritics(this string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            int l = s.Length;
            for (int i = 0; i < l; i++)
            {
                char c = s[i];
                // Characters found in the Diacritic table are swapped for their mapped value; all
                // other characters are kept.
                if (TaltatiaConstants.Diacritic.TryGetValue(c, out char nc)) sb.Append(nc);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RemoveUnicodeDiacritics(this string sSource)
        {
            // FormD splits letters into a base letter and combining marks, and the marks are
            // dropped; for example, é gives e. Characters with no decomposition are kept, and the
            // result is not recomposed.
            sSource = sSource.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sSource.Length; i++)
                if (CharUnicodeInfo.GetUnicodeCategory(sSource[i]) != UnicodeCategory.NonSpacingMark)
                    sb.Append(sSource[i]);
            return sb.ToString();
        }

        public static string ConvertToIdentifier(this string s, params string[] ignoreList)
        {
            if (s == null) return string.Empty;
            // A value found exactly in ignoreList is returned as it is, before trimming or
            // lower-casing.
            if (ignoreList != null && ignoreList.Contains(s)) return s;
            s = s.PBTrim().PBLower().RemoveDiacritics();
            // The first character and the rest go through ReplaceChars with different patterns,
            // and only the pattern for the rest also lists [0-9].
            return s.PBLeft(1).ReplaceChars("not [a-z]_", "_") + s.PBMid(2).ReplaceChars("not [0-9][a-z]_", "_");
        }

        public static string NormalizeIdSave(this string idSave)
        {
            // After trimming and lower-casing, the prefixes s\ and d\ are removed in that order,
            // then the suffixes \v and \s.
            return idSave.PBTrim().PBLower().RemoveFromBegin("s\\").RemoveFromBegin("d\\").RemoveFromEnd("\\v").RemoveFromEnd("\\s");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string ReplaceNonBreakingSpaces(this string s, string replWith = " ")
        {
            // Null passes through as null.
            return s?.Replace("\xA0", replWith);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string[] SplitComma(this string s)
        {
            return s.SplitComma(false);
        }

        /// <summary>
        /// Splits at commas that are outside parentheses, keeping the parentheses in the pieces.
        /// For example, "a(b,c),d" gives ["a(b,c)", "d"]. Quotes do not protect commas.
        /// </summary>
        public static string[] SplitComma(this string s, bool removeQuotes)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            List<string> al = new List<string>();
            int bracketInside = 0;
            int l = s.Length;
            for (int i = 0; i < l; i++)
            {
                char c = s[i];
                // The depth is not clamped, so an extra ')' makes it negative and stops later
                // commas from splitting.
                if (c == '(')
                {
                    bracketInside++;
                }
                else if (c == ')')
                {
                    bracketInside--;
                }
                else if (c == ',' && bracketInside == 0)
                {
                    al.Add(sb.ToString());
                    sb.Length = 0;
                    continue;
                }
                sb.Append(c);
            }
            // A trailing empty piece is dropped while empty pieces inside are kept: "a,,b" gives
            // three pieces and "a," gives one. An empty string gives an empty array.
            if (sb.Length != 0) al.Add(sb.ToString());
            if (removeQuotes)
            {
                for (int i = 0; i < al.Count; i++) 
                {
                    string str = al[i];
                    // Only one pair of surrounding double quotes is removed, and pieces are not
                    // trimmed first.
                    if (str.StartsWithOrdinal('"') && str.EndsWithOrdinal('"') && str.Length >= 2)
                    {
                        str = str.Substring(1, str.Length - 2);
                        al[i] = str;
                    }
                }
            }
            return al.ToArray();
        }

        /// <summary>
        /// Splits on splitter, optionally ignoring splitters inside double-quoted runs or inside a
        /// startBracket/endBracket pair. Brackets are counted only outside strings. A trailing
        /// empty piece is dropped, as in SplitComma.
        /// </summary>
        public static string[] SplitExtended(this String s, char splitter, bool ignoreInString = false, bool ignoreInBrackets = false, char startBracket = '\0', char endBracket = '\0')
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            List<string> al = new List<string>();
            bool inString = false;
            int brackets = 0;
            int l = s.Length;
            char lastChr = '.';
            for (int i = 0; i < l; i++)
            {
                char chr = s[i];
                // A quote after a single backslash does not toggle string mode.
                if (ignoreInString && (chr == '\"') && (lastChr != '\\')) inString = !inString;
                if (ignoreInBrackets && !inString)
                {
                    if (chr == startBracket) brackets++;
                    else if (chr == endBracket) brackets--;
                }

                if (chr == splitter && !inString && brackets == 0)
                {
                    al.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(chr);
                    // Two backslashes reset lastChr, so in \\" the quote does toggle string mode,
                    // because the backslash has itself been escaped. lastChr is not updated on a
                    // splitter.
                    if (chr == '\\' && lastChr == '\\') lastChr = ' ';
                    else lastChr = chr;
                }
            }
            if (sb.Length != 0) al.Add(sb.ToString());
            return al.ToArray();
        }

        /// <summary>
        /// char.IsLetterOrDigit recognises Unicode letters, so accented letters are kept. With
        /// exceptWhiteSpace only ' ' is kept; tabs are still replaced.
        /// </summary>
        public static string ReplaceNonAlphanumericChars(this string s, char newChar, bool exceptWhiteSpace = false) 
        {
            int l = s.Length;
            StringBuilder sb = new StringBuilder(l);
            for (int i = 0; i < l; i++)
            {
                char chr = s[i];
                if (!char.IsLetterOrDigit(chr) && !(exceptWhiteSpace && chr == ' ')) 
                    sb.Append(newChar);
                else 
                    sb.Append(chr);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits a number mask into positive, negative and zero sections. Missing sections copy
        /// the first one, and doAbs is set when there are at least two. For example, "0.00;-0.00"
        /// gives ["0.00", "-0.00", "0.00"] with doAbs true, and null gives three empty sections.
        /// </summary>
        internal static string CountSpart(string f, out string[] spart, out bool doAbs)
        {
            if (f == null) f = "";
            // An escaped semicolon is swapped for a placeholder so the split does not cut there,
            // and each section then gets a plain ';' back. The returned f still holds the
            // placeholder.
            f = f.Replace("\\;", "%ZnakStrednik=Char(59)%");
            string[] sp = f.Split(';');
            spart = new String[3];
            spart[0] = "";
            doAbs = false;
            for (int i = 0; i < 3; i++)
            {
                if (sp.Length > i)
                {
                    if (i == 1)
                        doAbs = true;
                    spart[i] = sp[i];
                    spart[i] = spart[i].Replace("%ZnakStrednik=Char(59)%", ";");
                }
                else
                {
                    spart[i] = spart[0];
                }
            }
            return f;
        }

        /// <summary>
        /// Fills each '@' in the mask with the next character of v, using a space once v runs out;
        /// extra characters of v are dropped. For example, "@@-@@" with "1234" gives "12-34". A
        /// null or empty mask gives an empty string.
        /// </summary>
        public static string PBStringFormat(this string v, String f)
        {
            if (String.IsNullOrEmpty(f)) return "";
            if (v == null) v = "";
            string[] sa = f.Split("@".ToCharArray());
            string s = "";
            int inc = 0;
            int u1 = sa.Length;
            for (int i = 0; i < u1; i++)
            {
                string x = sa[i];
                if (x.EndsWithOrdinal('\\'))
                {
                    // \@ gives a literal '@'. inc counts these, so they do not use up a character
                    // of v; for example, "a\@b@" with "X" gives "a@bX".
                    x = x.Substring(0, x.Length - 1) + "@";
                    s += x;
                    inc++;
                }
                else
                {
                    string y = " ";
                    if (v.Length > i - inc)
                        y = v[i - inc].ToString();
                    s = s + x;
                    if (i != sa.Length - 1)
                        s = s + y;
                }
            }
            return s;
        }

        public static Boolean IsDate(this String str)
        {
            // Parsing uses the current culture.
            return DateTime.TryParse(str, out DateTime r);
        }

        public static Boolean IsInt(this String str)
        {
            return Int32.TryParse(str, out Int32 r);
        }

        public static Boolean IsLong(this String str)
        {
            return Int64.TryParse(str, out Int64 r);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool IsNumber(this String str)
        {
            // NumberStyles.Any with the invariant culture allows signs, parentheses, exponents and
            // ',' group separators, so "1,234.5" counts as a number whatever the current culture.
            return Decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal r);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBLen(this String str)
        {
            // Null counts as length 0.
            return str?.Length ?? 0;
        }
    }
}
