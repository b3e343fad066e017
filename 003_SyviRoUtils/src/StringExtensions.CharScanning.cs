/*
 * Provides string helpers for text validation, cursor-style scanning, identifier case conversion,
 * item splitting, edit distance and building SQL string expressions. Every Search method works on
 * a 1-based position passed by ref: it examines text[position - 1] and steps left or right until
 * the character class changes or the position leaves 1..Length. GetNextItem, GetItemCount and
 * HasItems share one offset convention, so a caller loops GetNextItem while the offset stays below
 * the length. ForSort reads prepared settings from forSortLazyDic. The comparison-aware
 * DistanceLevenshtein borrows a pair of row buffers kept in levenArray0 and levenArray1, guarded
 * by levenArrayPadlock.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SyviRo.Utils;

namespace SyviRo.Utils
{
#pragma warning disable IDE0130 // Namespace does not match folder structure
    public static partial class StringExtensions
#pragma warning restore IDE0130 // Namespace does not match folder structure
    {
        /// <summary>
        /// Builds a sort key: the text goes through the substitution prepared for parm, and when
        /// the prepared width is positive the result is cut or extended to exactly that width. Null
        /// or empty input gives "", and a null parm is looked up as "".
        /// </summary>
        public static string ForSort(this string str, string parm)
        {
            if (string.IsNullOrEmpty(str)) return "";

            parm ??= "";

            // Only keys already present in forSortLazyDic are accepted; any other parm throws
            // instead of falling back to the raw text.
            if (!forSortLazyDic.TryGetValue(parm, out var preparedForSortParm))
                throw new InvalidOperationException();

            string res = Substitute(str, preparedForSortParm.Item1);

            int padWidth = preparedForSortParm.Item2;
            // PBLeft trims a longer key to padWidth, then the fill built from "0" supplies the
            // missing length, so keys of one width compare position by position.
            if (padWidth > 0 && res != null)
            {
                res = PBLeft(res, padWidth);
                res += PBFill("0", padWidth - res.Length);
            }
            return res;
        }

        /// <summary>
        /// Returns true when text needed no change. A null text returns true and stays null.
        /// Otherwise text is always replaced by the SqlCodeInjectionRemoveTest result, and if any
        /// character was flagged it is rebuilt with flagged control characters turned into spaces,
        /// and false is returned.
        /// </summary>
        public static bool CheckNonPrintableCharacters(ref string text, bool acceptsReturn, bool alsoNon1250)
        {
            if (text == null)
                return true;

            bool isUnprintableChar = false;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Only codes 1..31 are inspected, so NUL is never flagged. Tab, CR and LF pass
                // only when acceptsReturn is true, and every other code in the range is always
                // flagged.
                if (ch > '\0' && ch < ' ')
                {
                    if (ch == '\x0009')
                    {
                        if (!acceptsReturn)
                        {
                            isUnprintableChar = true;
                        }
                    }
                    else if (ch == '\x000D' || ch == '\x000A')
                    {
                        if (!acceptsReturn)
                        {
                            isUnprintableChar = true;
                        }
                    }
                    else
                    {
                        isUnprintableChar = true;
                    }
                }
                if (isUnprintableChar)
                {
                    break;
                }
            }

            // The code page 1250 check runs only when no control character was found and
            // alsoNon1250 is false.
            if (!isUnprintableChar && !alsoNon1250)
            {
                if (text.ContainsUnicodeCharacter())
                {
                    isUnprintableChar = true;
                }
            }

            // The removal step runs whether or not anything was flagged, so the caller always gets
            // the processed text back.
            string saveText = text;
            text = text.SqlCodeInjectionRemoveTest();

            if (!isUnprintableChar)
            {
                // With nothing flagged, the result depends only on whether the removal step
                // changed the text.
                return saveText.EqualsOrdinal(text);
            }
            else
            {
                var sb = new StringBuilder();

                // Scans the already processed text, not the original. For example "a\x01b" with
                // acceptsReturn false becomes "a b" if the removal step leaves it as is, and the
                // method returns false.
                for (int i = 0; i < text.Length; i++)
                {
                    bool ignore = false;
                    char ch = text[i];
                    if (ch > '\0' && ch < ' ')
                    {
                        if (ch == '\x0009')
                        {
                            if (!acceptsReturn)
                            {
                                ignore = true;
                            }
                        }
                        else if (ch == '\x000D' || ch == '\x000A')
                        {
                            if (!acceptsReturn)
                            {
                                ignore = true;
                            }
                        }
                        else
                        {
                            ignore = true;
                        }
                    }
                    if (ignore)
                    {
                        sb.Append(' ');
                    }
                    else if (!alsoNon1250)
                    {
                        // Without alsoNon1250, each kept character is passed through Get1250String
                        // one at a time.
                        sb.Append(ch.ToString().Get1250String());
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }

                text = sb.ToString();

                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool ContainsUnicodeCharacter(this string input)
        {
            return input.ContainsNone1250Character();
        }

        /// <summary>
        /// Returns whatever RtfCompacter.BuildRtf reports; the compacted text comes back through
        /// newRtf.
        /// </summary>
        public static bool CompactRtf(this string rtf, out string newRtf)
        {
            var rc = new RtfCompacter(rtf);
            return rc.BuildRtf(out newRtf);
        }
        /// <summary>
        /// Moves position right over letters, digits, '_', '.' and '#', stopping on the first other
        /// character or at Length + 1. For example "ab.c d" from position 1 ends at 5, the space. A
        /// position outside 1..Length is left unchanged.
        /// </summary>
        public static void SearchEndAlfaDot(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isLetExt =
                    (ch >= 'a' && ch <= 'z') ||
                    (ch >= 'A' && ch <= 'Z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '_' || ch == '.' || ch == '#';
                if (!isLetExt) return;
                position++;
            }
        }
        /// <summary>
        /// Moves position left over the same class minus '#', stopping on the first other character
        /// or at 0.
        /// </summary>
        public static void SearchStartAlfaDot(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isLetExt =
                    (ch >= 'a' && ch <= 'z') ||
                    (ch >= 'A' && ch <= 'Z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '_' || ch == '.';
                if (!isLetExt) return;
                position--;
            }
        }
        /// <summary>
        /// Skips right over space, tab, CR, LF and non-breaking space.
        /// </summary>
        public static void SearchEndWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0';
                if (!isWideChar) return;
                position++;
            }
        }
        /// <summary>
        /// Skips left over the same whitespace set as SearchEndWideChar.
        /// </summary>
        public static void SearchStartWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0';
                if (!isWideChar) return;
                position--;
            }
        }
        /// <summary>
        /// Moves right over every character that is not in the whitespace set, so it stops on the
        /// first space, tab, CR, LF or non-breaking space.
        /// </summary>
        public static void SearchEndNonWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isNonWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0';
                if (isNonWideChar) return;
                position++;
            }
        }
        /// <summary>
        /// Moves left until it reaches whitespace or 0.
        /// </summary>
        public static void SearchStartNonWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isNonWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0';
                if (isNonWideChar) return;
                position--;
            }
        }
        /// <summary>
        /// Like SearchEndNonWideChar, but '(' and ')' also stop the scan.
        /// </summary>
        public static void SearchEndNonBracketWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0' || ch == '(' || ch == ')';
                if (isWideChar) return;
                position++;
            }
        }
        /// <summary>
        /// Only '(' joins the stop set here, so a ')' is stepped over while scanning left.
        /// </summary>
        public static void SearchStartNonBracketWideChar(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool isNonWideChar = ch == ' ' || ch == '\x09' || ch == '\x0D' || ch == '\x0A' || ch == '\xA0' || ch == '(';
                if (isNonWideChar) return;
                position--;
            }
        }
        /// <summary>
        /// Skips right over space, tab and non-breaking space but stops at CR or LF, so it never
        /// leaves the current line.
        /// </summary>
        public static void SearchEndSpaceTab(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool equ = ch == ' ' || ch == '\x09' || ch == '\xA0';
                if (!equ) return;
                position++;
            }
        }
        public static void SearchStartSpaceTab(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool equ = ch == ' ' || ch == '\x09' || ch == '\xA0';
                if (!equ) return;
                position--;
            }
        }
        /// <summary>
        /// Moves right to the first CR or LF, or to Length + 1 when the text has none.
        /// </summary>
        public static void SearchEndLine(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool equ = ch == '\x0D' || ch == '\x0A';
                if (equ) return;
                position++;
            }
        }
        /// <summary>
        /// Skips right over a run of '&lt;', '&gt;' and '=' such as "&gt;=" or "&lt;&gt;".
        /// </summary>
        public static void SearchEndCompare(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool equ = ch == '<' || ch == '>' || ch == '=';
                if (!equ) return;
                position++;
            }
        }
        public static void SearchStartCompare(string text, ref int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            int len = text.Length;
            while (position > 0 && position <= len)
            {
                char ch = text[position - 1];
                bool equ = ch == '<' || ch == '>' || ch == '=';
                if (!equ) return;
                position--;
            }
        }
        /// <summary>
        /// Lowercases the text, keeping the first character as given when firstUpper is set. It
        /// then removes each underscore and uppercases the character after it. "MY_FIELD_NAME"
        /// gives "myFieldName", and with firstUpper "MyFieldName".
        /// </summary>
        public static string UnderscoreToCamelback(this string text, bool firstUpper = false)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            ReadOnlySpan<char> text_;

            if (firstUpper)
            {
                char c = text[0];
                text = c.ToString() + text[1..].ToLowerInvariant();
            }
            else text = text.ToLowerInvariant();
            text_ = text;

            while (true)
            {
                // p is the 1-based position of the first underscore, or 0 when there is none.
                int p = text_.IndexOf('_') + 1;
                if (p <= 0) break;
                // An underscore in the last position has nothing to uppercase and ends the loop,
                // so "a_" stays "a_".
                if (p >= text_.Length) break;
                // Replaces the two characters at p, the underscore and its follower, with the
                // uppercased follower.
                text = PBReplace(text, p, 2, PBMid(text, p + 1, 1).ToUpperInvariant());
                // The span must be refreshed because text is now a new string.
                text_ = text;
            }

            return text;
        }
        /// <summary>
        /// Lowercases the first character and turns every later uppercase character into '_' plus
        /// its lowercase form. "MyFieldName" gives "my_field_name", and consecutive capitals split
        /// apart, so "ID" gives "i_d".
        /// </summary>
        public static string CamelbackToUnderscore(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            int len = text.Length;
            // Double capacity covers the worst case where every character after the first adds an
            // underscore.
            var sb = new StringBuilder(len + len);

            if (len > 0)
                sb.Append(char.ToLowerInvariant(text[0]));

            for (int i = 1; i < len; i++)
            {
                char ch = text[i];

                if (char.IsUpper(ch))
                {
                    sb.Append('_');
                    sb.Append(char.ToLowerInvariant(ch));
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses a decimal code. Text with a leading '0' is taken as a UTF-16 value in 0..65535,
        /// so "065" gives 'A'. Otherwise a value in 0..255 is decoded as one byte through
        /// Encoding852. Anything else, including negatives and parse failures, gives '\0'.
        /// </summary>
        public static char ConvertToChar(this string asciiCode)
        {
            if (int.TryParse(asciiCode, out int retint))
            {
                if (asciiCode.StartsWithOrdinal('0'))
                {
                    if (retint >= 0 && retint <= 65535)
                    {
                        return Convert.ToChar(retint);
                    }
                }
                else
                {
                    if (retint >= 0 && retint <= 255)
                    {
                        char[] chars = EncodingExtensions.Encoding852.GetChars(new byte[] {Convert.ToByte(retint)});
                        if (chars.Length == 1)
                        {
                            return chars[0];
                        }
                    }
                }
            }
            return '\0';
        }

        /// <summary>
        /// Round-trips the text through Encoding1250, so characters the code page cannot hold come
        /// back as whatever the encoder's fallback produces.
        /// </summary>
        public static string GetValidChars1250(this string s)
        {
            return string.IsNullOrEmpty(s) ? s : EncodingExtensions.Encoding1250.GetString(EncodingExtensions.Encoding1250.GetBytes(s));
        }
        /// <summary>
        /// True when that round trip returns the text unchanged; null and empty count as valid.
        /// </summary>
        public static bool IsValidChars1250(this string s)
        {
            return string.IsNullOrEmpty(s) ? true : EncodingExtensions.Encoding1250.GetString(EncodingExtensions.Encoding1250.GetBytes(s)).EqualsOrdinal(s);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNotEmpty(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }
        /// <summary>
        /// Reports whether the command, after leading StandardWhiteChars, starts with one of the
        /// QueryStringArray keywords, case-insensitively for the command side. A keyword counts
        /// only at the end of the command or when followed by a StandardRightBracketChars
        /// character.
        /// </summary>
        public static bool IsSql(this string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return false;

            int cmdlen = cmd.Length;
            int p = 0;

            while (p < cmdlen)
            {
                if (!cmd[p].CharMatchAnyChar(TaltatiaConstants.StandardWhiteChars))
                {
                    break;
                }
                p++;
            }

            // All keywords are matched in parallel one character at a time, and eqarr[q] marks
            // keyword q as ruled out.
            int ngram = TaltatiaConstants.QueryStringArray.Length;
            bool[] eqarr = new bool[ngram];
            int bgr = 0;

            while (p < cmdlen)
            {
                var cmdchar = ToUpperAscii(cmd[p]);

                bool anyeq = false;

                for (int q = 0; q < ngram; q++)
                {
                    if (eqarr[q])
                        continue;

                    anyeq = true;

                    var qstr = TaltatiaConstants.QueryStringArray[q];
                    // A keyword still in play is always longer than bgr, because reaching its last
                    // character either returns or rules it out. The command character is
                    // uppercased but the keyword character is compared as stored, so only
                    // upper-case keyword letters can match.
                    var qchar = qstr[bgr];

                    if (cmdchar == qchar)
                    {
                        int qlen = qstr.Length;

                        if (bgr + 1 == qlen)
                        {
                            if (p + 1 < cmdlen)
                            {
                                // A full keyword followed by any other character, such as a
                                // letter, is ruled out, so a longer word sharing the prefix is not
                                // taken as that keyword.
                                if (cmd[p + 1].CharMatchAnyChar(TaltatiaConstants.StandardRightBracketChars))
                                    return true;
                                else
                                    eqarr[q] = true;
                            }
                            else
                                return true;
                        }
                    }
                    else
                    {
                        eqarr[q] = true;
                    }
                }
                p++;
                bgr++;

                // anyeq is false only when every keyword was already ruled out before this
                // character, which ends the scan early.
                if (!anyeq)
                {
                    return false;
                }
            }

            return false;
        }
        /// <summary>
        /// A null array never matches. With caseInsensitive both sides go through ToUpperInvariant
        /// before comparing.
        /// </summary>
        public static bool CharMatchAnyChar(this char ch, char[] chars, bool caseInsensitive = false)
        {
            if (chars == null) return false;
            if (caseInsensitive) ch = char.ToUpperInvariant(ch);
            int len = chars.Length;

            for (int i = 0; i < len; i++)
            {
                char c1 = chars[i];
                if (caseInsensitive) c1 = char.ToUpperInvariant(c1);
                if (ch == c1) return true;
            }

            return false;
        }

        /// <summary>
        /// Edit distance with two rows of the dynamic-programming table. If exactly one side is
        /// empty the result is the other's length, and equal or both-empty strings give 0. For
        /// example "kitten" and "sitting" give 3.
        /// </summary>
        public static int DistanceLevenshtein(string s1, string s2)
        {
            if (IsEmpty(s1) && IsNotEmpty(s2)) return s2.Length;
            if (IsNotEmpty(s1) && IsEmpty(s2)) return s1.Length;
            if ((IsEmpty(s1) && IsEmpty(s2)) || s1.Equals(s2)) return 0;
            int[] costs = new int[s2.Length + 1];
            int[] costsPrev = new int[s2.Length + 1];

            for (int i = 0; i < costs.Length; i++)
            {
                costs[i] = i;
            }

            for (int i = 0; i < s1.Length; i++)
            {
                // costs holds the previous row and costsPrev is filled as the current row; its
                // first cell is the cost of deleting i + 1 characters.
                costsPrev[0] = i + 1;

                for (int j = 0; j < s2.Length; j++)
                {
                    int equ = s1[i] == s2[j] ? 0 : 1;
                    int m1 = Math.Min(costsPrev[j] + 1, costs[j + 1] + 1);
                    // The cell takes the cheapest of insertion, deletion, and substitution or
                    // match, the last adding equ only when the characters differ.
                    costsPrev[j + 1] = Math.Min(m1, costs[j] + equ);
                }

                // After the swap, costs holds the row just finished, so the answer is read from
                // costs once the loop ends.
                Utils.Swap(ref costs, ref costsPrev);
            }

            return costs[s2.Length];
        }

        /// <summary>
        /// Same recurrence with a chosen character comparison. Each non-ordinal pair is compared as
        /// one-character strings, so with OrdinalIgnoreCase 'a' and 'A' cost nothing. The early
        /// equality shortcut is ordinal whatever comparisonType is.
        /// </summary>
        public static int DistanceLevenshtein(string s1, string s2, StringComparison comparisonType)
        {
            if (IsEmpty(s1) && IsNotEmpty(s2)) return s2.Length;
            if (IsNotEmpty(s1) && IsEmpty(s2)) return s1.Length;
            if ((IsEmpty(s1) && IsEmpty(s2)) || s1.Equals(s2)) return 0;

            int len1 = s1.Length;
            int len2 = s2.Length;
            int costsLen = len2 + 1;

            int[] costs;
            int[] costsPrev;

            // Takes the shared buffer pair and nulls the fields, so a concurrent caller finds them
            // empty and allocates its own instead of sharing rows.
            using (levenArrayPadlock.EnterScope())
            {
                costs = levenArray0;
                costsPrev = levenArray1;
                levenArray0 = null;
                levenArray1 = null;
            }

            // Borrowed buffers may be longer than needed; only indices up to len2 are read.
            if (costs == null || costs.Length < costsLen)
            {
                costs = new int[costsLen];
                costsPrev = new int[costsLen];
            }

            // Stale values in costsPrev need no clearing, because each cell is written before it
            // is read in the same row.
            for (int i = 0; i < costs.Length; i++)
            {
                costs[i] = i;
            }

            for (int i1 = 0; i1 < len1; i1++)
            {
                costsPrev[0] = i1 + 1;

                for (int i2 = 0; i2 < len2; i2++)
                {
                    int equ;

                    if (comparisonType == StringComparison.Ordinal)
                        equ = s1[i1] == s2[i2] ? 0 : 1;
                    else
                        equ = s1[i1].ToString().Equals(s2[i2].ToString(), comparisonType) ? 0 : 1;

                    int m1 = Math.Min(costsPrev[i2] + 1, costs[i2 + 1] + 1);
                    costsPrev[i2 + 1] = Math.Min(m1, costs[i2] + equ);
                }

                Utils.Swap(ref costs, ref costsPrev);
            }

            int result = costs[len2];

            // Returns the buffers to the shared slot only when it is empty or holds shorter
            // arrays, so the larger pair is the one kept.
            using (levenArrayPadlock.EnterScope())
            {
                if (levenArray0 == null || levenArray0.Length < costs.Length)
                {
                    levenArray0 = costs;
                    levenArray1 = costsPrev;
                }
            }

            return result;
        }

        /// <summary>
        /// A tolerance of 0 means plain equality under comparisonType. Otherwise the strings match
        /// when at most d edits apart, so "color" and "colour" match with d = 1.
        /// </summary>
        public static bool EqualsLevenshtein(this string s1, int d, string s2, StringComparison comparisonType = StringComparison.Ordinal)
        {
            if (d == 0)
                return string.Equals(s1, s2, comparisonType);
            else
                return DistanceLevenshtein(s1, s2, comparisonType) <= d;
        }

        /// <summary>
        /// Takes the indentation of the first non-empty line and strips that prefix from the start
        /// of each line that follows a line break. Only as many leading characters as match the
        /// prefix are removed. "\r\n    a\r\n      b\r\n  c" gives "\r\na\r\n  b\r\nc".
        /// </summary>
        public static string RemoveWhiteSpaceByFirstNotEmptyLine(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int len = s.Length;
            int li = 0;
            int nem = 0;
            while (li < len)
            {
                char ch = s[li];
                if (ch != '\r' && ch != '\n')
                {
                    break;
                }
                // nem counts the leading CR and LF characters, which are copied back unchanged.
                nem++;
                li++;
            }
            while (li < len)
            {
                char ch = s[li];
                if (ch != ' ' && ch != '\t' && ch != '\xA0')
                {
                    break;
                }
                li++;
            }

            int spaces = li - nem;
            // With no indentation on the first non-empty line the input is returned as is.
            if (spaces == 0) return s;

            var sb = new StringBuilder(len);
            for (int i = 0; i < nem; i++)
            {
                char ch = s[i];
                sb.Append(ch);
            }
            // acc keeps the exact indentation characters, so a tab-indented block only loses tabs
            // in the same order.
            char[] acc = new char[spaces];
            for (int i = 0; i < spaces; i++)
            {
                acc[i] = s[i + nem];
            }

            while (li < len)
            {
                while (li < len)
                {
                    char ch = s[li];
                    if (ch == '\r' || ch == '\n')
                    {
                        break;
                    }
                    sb.Append(ch);
                    li++;
                }

                while (li < len)
                {
                    char ch = s[li];
                    if (ch != '\r' && ch != '\n')
                    {
                        break;
                    }
                    sb.Append(ch);
                    li++;
                }

                // Compares character by character and stops at the first mismatch, so a line with
                // shallower or different indentation keeps its remaining text.
                for (int i = 0; i < spaces && li < len; i++)
                {
                    char ch1 = acc[i];
                    char ch2 = s[li];
                    if (ch1 != ch2)
                    {
                        break;
                    }
                    li++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each CRLF, LF or CR becomes one space; CRLF is replaced first so a pair gives one space,
        /// not two. Null passes through.
        /// </summary>
        public static string RemoveNewLine(this string str)
        {
            str = str?.Replace("\r\n", " ")?.Replace("\n", " ")?.Replace("\r", " ");
            return str;
        }

        /// <summary>
        /// A positive indent prefixes the first line and every line after a CRLF with that many
        /// spaces. A negative indent removes one leading space per step from the start and after
        /// each CRLF. Lines without a space are left alone, and bare LF breaks are not handled.
        /// </summary>
        public static string Indent(this string str, int indent)
        {
            if (indent > 0)
            {
                str = new string(' ', indent) + str.Replace("\r\n", "\r\n" + new string(' ', indent));
            }
            else
            {
                while (indent++ < 0)
                {
                    str = str.RemoveFromBegin(" ").Replace("\r\n ", "\r\n");
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the item from offset up to the next separator, or to the end, and moves offset
        /// past that separator. "a,b,,c" yields "a", "b", "" and "c" with offsets 2, 4, 5 and 7.
        /// </summary>
        public static string GetNextItem(this string str, ref int offset, char separ, bool intern = true)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;

            if (offset < 0) offset = 0;

            int strlen = str.Length;

            // After a trailing separator the offset equals the length, so an empty last item reads
            // the same as the end of the data.
            if (offset >= strlen) return string.Empty;

            int p = str.IndexOf(separ, offset);

            if (p < 0) p = strlen;

            string ret = str[offset..p];

            // string.IsInterned only returns an existing pooled instance and never adds one, so
            // new items stay separate strings.
            if (intern)
            {
                var str0 = string.IsInterned(ret);
                if (str0 != null) ret = str0;
            }
            offset = p + 1;

            return ret;
        }
        /// <summary>
        /// Same as the char overload with an ordinal string separator; an empty separator returns
        /// "".
        /// </summary>
        public static string GetNextItem(this string str, ref int offset, string separ, bool intern = true)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(separ)) return string.Empty;

            if (offset < 0) offset = 0;

            int strlen = str.Length;

            if (offset >= strlen) return string.Empty;

            int p = str.IndexOfOrdinal(separ, offset);
            if (p < 0) p = strlen;

            string ret = str[offset..p];

            if (intern)
            {
                var str0 = string.IsInterned(ret);
                if (str0 != null) ret = str0;
            }
            // Skips the whole separator, not one character.
            offset = p + separ.Length;

            return ret;
        }
        /// <summary>
        /// Returns separator count plus one, and 1 for null or empty text. "a,b,,c" gives 4 and
        /// "a," gives 2.
        /// </summary>
        public static int /*cnt*/ GetItemCount(this string str, char separ)
        {
            if (string.IsNullOrEmpty(str)) return 1;

            int offset = 0, cnt = 1;
            int strlen = str.Length;

            while (offset < strlen)
            {
                offset = str.IndexOf(separ, offset);
                if (offset < 0)
                {

                    break;
                }
                cnt++;
                offset++;
            }

            return cnt;
        }
        /// <summary>
        /// Counts non-overlapping ordinal matches, so ",," in ",,," is found once and the result is
        /// 2.
        /// </summary>
        public static int GetItemCount(this string str, string separ)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(separ)) return 1;

            int offset = 0, cnt = 1;
            int separlen = separ.Length;
            int strlen = str.Length;

            while (offset < strlen)
            {
                offset = str.IndexOfOrdinal(separ, offset);
                if (offset < 0) break;
                cnt++;
                offset += separlen;
            }

            return cnt;
        }

        /// <summary>
        /// True when the cnt-th item from offset starts inside the string. "a,b" with cnt 2 is
        /// true, but "a," is false because the second item would start at the end. This matches
        /// where GetNextItem stops.
        /// </summary>
        public static bool HasItems(this string str, int offset, char separ, int cnt)
        {
            if (str == null) return false;

            int strlen = str.Length;

            while (true)
            {
                if (offset >= strlen) return false;
                if (cnt <= 1) return true;
                offset = str.IndexOf(separ, offset);
                if (offset < 0) return false;
                cnt--;
                offset++;
            }
        }
        public static bool HasItems(this string str, int offset, string separ, int cnt)
        {
            if (str == null || string.IsNullOrEmpty(separ)) return false;

            int separlen = separ.Length;
            int strlen = str.Length;

            while (true)
            {
                if (offset >= strlen) return false;
                if (cnt <= 1) return true;
                offset = str.IndexOfOrdinal(separ, offset);
                if (offset < 0) return false;
                cnt--;
                offset += separlen;
            }
        }

        /// <summary>
        /// Splits a script into batches at lines holding only GO. Each GO is replaced by two
        /// spaces, so joining the batches rebuilds the script with the same length and line layout.
        /// </summary>
        public static List<string> SplitCommandWithGo(string command)
        {
            var ls = new List<string>();
            bool removeCRLF = false;

            // The temporary trailing CRLF lets a final GO line match "\r\nGO\r\n"; it is removed
            // again from the last batch.
            if (!command.EndsWithOrdinal("\r\n"))
            {
                command += "\r\n";
                removeCRLF = true;
            }

            while (true)
            {
                // A GO on the first line becomes a blank batch of equal length, and the rest
                // restarts at position 5, just after "GO\r\n".
                if (command.StartsWithOrdinalIgnoreCase("GO\r\n"))
                {
                    ls.Add("  \r\n");
                    command = command.PBMid(5);
                    continue;
                }

                // SearchSqlBalance returns the 1-based position of the separator, with 0 meaning
                // no further separator.
                int position = SearchSqlBalance(command, "\r\nGO\r\n", false, 1, -1, false, true, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null);

                if (position == 0)
                {
                    if (removeCRLF)
                    {
                        command = command.RemoveFromEnd("\r\n");
                    }
                    ls.Add(command);
                    break;
                }

                // Keeps the text before the separator and appends the separator with GO blanked,
                // then continues after its six characters.
                ls.Add(command.PBLeft(position - 1) + "\r\n  \r\n");
                command = command.PBMid(position + 6);
            }
            return ls;
        }

        /// <summary>
        /// Adds a line break only when the builder does not already end with CRLF.
        /// </summary>
        public static StringBuilder AppendLineOpt(this StringBuilder sb)
        {
            if (sb.ToString().EndsWithOrdinal("\r\n")) return sb;
            return sb.AppendLine();
        }
        /// <summary>
        /// Text already ending in CRLF is appended without another line break; null text still gets
        /// one.
        /// </summary>
        public static StringBuilder AppendLineOpt(this StringBuilder sb, string s)
        {
            if (s != null && s.EndsWithOrdinal("\r\n")) return sb.Append(s);
            return sb.AppendLine(s);
        }

        /// <summary>
        /// Combines the three parsed components through ObjectExtensions.Rgb; on failure colorNum
        /// is 0.
        /// </summary>
        public static bool TryParseRgbExpression(this string rgbExpresion, out int colorNum)
        {
            if (rgbExpresion.TryParseRgbExpression(out int r, out int g, out int b))
            {
                colorNum = ObjectExtensions.Rgb(r, g, b);
                return true;
            }
            colorNum = 0;
            return false;
        }
        /// <summary>
        /// Parses "rgb(r,g,b)" with a case-insensitive prefix and a closing ')'. Components are not
        /// range-checked, and int.TryParse lets spaces surround each number.
        /// </summary>
        public static bool TryParseRgbExpression(this string rgbExpresion, out int r, out int g, out int b)
        {
            if (!string.IsNullOrEmpty(rgbExpresion) && rgbExpresion.StartsWithOrdinalIgnoreCase("rgb(") && rgbExpresion.EndsWithOrdinal(')'))
            {
                // The comma positions are 1-based. For "rgb(10,20,30)", p1 is 7 and p2 is 10,
                // giving "10" from position 5, "20" from 8 and "30" from 11, which leaves out the
                // ')'.
                int p1 = PBPos(rgbExpresion, ",");
                int p2 = PBPos(rgbExpresion, ",", p1 + 1);
                if (p1 > 0 && p2 > 0)
                {
                    var r1 = PBMid(rgbExpresion, 5, p1 - 5);
                    var g1 = PBMid(rgbExpresion, p1 + 1, p2 - p1 - 1);
                    var b1 = PBMid(rgbExpresion, p2 + 1, rgbExpresion.Length - p2 - 1);
                    if (int.TryParse(r1, out r) && int.TryParse(g1, out g) && int.TryParse(b1, out b))
                    {
                        return true;
                    }
                }
            }
            b = g = r = 0;
            return false;
        }

        public static bool TryParseRgbHexaExpression(this string rgbExpresion, out int colorNum)
        {
            if (rgbExpresion.TryParseRgbHexaExpression(out int r, out int g, out int b))
            {
                colorNum = ObjectExtensions.Rgb(r, g, b);
                return true;
            }
            colorNum = 0;
            return false;
        }

        /// <summary>
        /// Accepts exactly "#RRGGBB", reading two hex digits from positions 2, 4 and 6. "#FF8000"
        /// gives 255, 128 and 0.
        /// </summary>
        public static bool TryParseRgbHexaExpression(this string rgbExpresion, out int r, out int g, out int b)
        {
            if (!string.IsNullOrEmpty(rgbExpresion) && rgbExpresion.Length == 7 && rgbExpresion.StartsWithOrdinal('#'))
            {
                var r1 = PBMid(rgbExpresion, 2, 2);
                var g1 = PBMid(rgbExpresion, 4, 2);
                var b1 = PBMid(rgbExpresion, 6, 2);
                if (int.TryParse(r1, System.Globalization.NumberStyles.HexNumber, null, out r) &&
                    int.TryParse(g1, System.Globalization.NumberStyles.HexNumber, null, out g) &&
                    int.TryParse(b1, System.Globalization.NumberStyles.HexNumber, null, out b))
                {
                    return true;
                }
            }
            b = g = r = 0;
            return false;
        }

        /// <summary>
        /// Wraps each TitleDateTimeRegex match that sits outside single quotes in DateTime('...').
        /// </summary>
        public static string PrepareTitleExpression(string expression)
        {
            if (expression != null)
            {
                Match match = TaltatiaConstants.TitleDateTimeRegex.Match(expression);
                int offs = 0;
                while (match != null && match.Success)
                {
                    // Match indices refer to the original string, so offs adds the growth from
                    // earlier wraps and + 1 turns the index into a 1-based position.
                    int position = match.Index + offs + 1;
                    int length = match.Length;
                    // An even count of quotes up to the match means it is not inside a quoted
                    // literal.
                    if (Occurs(PBLeft(expression, position), "'", StringComparison.Ordinal) % 2 == 0)
                    {
                        string s1 = PBMid(expression, position, length);
                        string s2 = "DateTime('" + s1 + "')";
                        expression = PBReplace(expression, position, length, s2);
                        // Each wrap adds 12 characters, ten for "DateTime('" and two for "')".
                        offs += s2.Length - s1.Length;
                    }
                    match = match.NextMatch();
                }
            }
            return expression;
        }
        /// <summary>
        /// Trims and lowercases, removes the characters the ReplaceChars pattern selects, and keeps
        /// at most the first 40 characters.
        /// </summary>
        public static string NormalizeThumbprint(string tp)
        {
            return PBLeft(PBLower(PBTrim(tp)).ReplaceChars("not [0-9][a-f]", ""), 40);
        }

        public static string PBLeftTrimComment(this string sql)
        {
            while (!string.IsNullOrEmpty(sql))
            {
                sql = sql.PBLeftTrim();
                if (sql.StartsWithOrdinal("/*"))
                {
                    int pbend = sql.PBPos("*/");
                    sql = sql.PBMid(pbend + 2);
                }
                else
                {
                    break;
                }
            }
            return sql;
        }

        /// <summary>
        /// Removes a trailing case-sensitive "NOCACHE", with a '#' just before it if present, and
        /// sets isNoCache. "SELECT 1 #NOCACHE" gives "SELECT 1 " with the space kept.
        /// </summary>
        public static string RemoveNoCache(this string sql, out bool isNoCache)
        {
            isNoCache = false;

            if (string.IsNullOrEmpty(sql)) return sql;

            if (sql.EndsWithOrdinal("NOCACHE"))
            {
                isNoCache = true;
                sql = sql[..^(sql.EndsWithOrdinal("#NOCACHE") ? 8 : 7)];
            }

            return sql;
        }

        /// <summary>
        /// Builds a substitution element for the "#DATA" placeholder; null data is treated as "".
        /// </summary>
        public static SubstituteTreeElement GetDriveDataSubst(this string xdata)
        {
            var dataSub = new SubstituteTreeElement("|", false, false);
            AddDataSafeStringExpressionSubst(dataSub, "#DATA", xdata ?? "");
            return dataSub;
        }

        /// <summary>
        /// The quoted placeholder maps to the SQL literal expression for the data, and the bare
        /// placeholder maps to the raw text.
        /// </summary>
        public static void AddDataSafeStringExpressionSubst(this SubstituteTreeElement dataSub, string sub, string xdata)
        {
            dataSub.AddPairToFirst($"'{sub}'", GetDataSafeStringExpression(xdata));
            dataSub.AddPairToFirst(sub, xdata);
        }

        /// <summary>
        /// False for ten characters: ! " $ % ' : ; = @ and backslash. GetDataSafeStringExpression
        /// emits these as char() codes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool IsSafeChar(this char cc)
        {
            switch (cc)
            {
                case '!':
                case '"':
                case '$':
                case '%':
                case '\'':
                case ':':
                case ';':
                case '=':
                case '@':
                case '\\':
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a SQL expression whose value is xdata: safe runs become quoted literals and each
        /// unsafe character becomes char(code), joined by '+'. "it's" gives 'it'+char(39)+'s', null
        /// gives the text null, and "" gives ''.
        /// </summary>
        public static string GetDataSafeStringExpression(this string xdata, char quot = '\'', bool apbe = false, bool unicode = false, bool skipUnsafe = false)
        {
            if (xdata == null) return "null";
            if (apbe) xdata = xdata.SqlCodeInjectionRemoveTest();

            int len = xdata.Length;

            // N-prefixed literals and nchar() are used only with a single-quote delimiter and only
            // when some character is outside code page 1250.
            if (unicode && quot != '\'') unicode = false;

            if (unicode)
            {
                unicode = false;
                for (int i = 0; i < len; i++)
                {
                    if (!xdata[i].IsCp1250Char())
                    {
                        unicode = true;
                        break;
                    }
                }
            }

            // begin means no literal is open; spec means the last item was a char() call that
            // still needs a '+'.
            var sb = new StringBuilder(len + (len >> 2));
            bool begin = true;
            bool spec = false;
            string ranconst = null;
            int unsafec = 0;
            for (int i = 0; i < len; i++)
            {
                char cc = xdata[i];
                if (spec)
                {
                    sb.Append('+');
                    spec = false;
                    begin = true;
                }
                if (!cc.IsSafeChar())
                {
                    if (skipUnsafe) continue;
                    unsafec++;
                    // From the 100th unsafe character on, each distinct unsafe character is
                    // swapped for a marker like -*ch39*- made only of safe characters. The result
                    // is wrapped in nested Replace calls that turn the markers back into char()
                    // values, so the recursive call emits a plain literal.
                    if (unsafec > 99)
                    {
                        var hs = new HashSet<char>();
                        for (int j = 0; j < len; j++)
                        {
                            char cc4 = xdata[j];
                            if (!cc4.IsSafeChar()) hs.Add(cc4);
                        }
                        var sb1 = "";
                        var sb2 = "";
                        foreach (char mm in hs)
                        {
                            string ee1 = $"-*ch{(int)mm}*-";
                            sb1 = "Replace(/*spec-char*/" + sb1;
                            sb2 = $"{sb2}/*spec-char*/, '{ee1}', char({(int)mm}))";
                            xdata = xdata.Replace(mm.ToString(), ee1);
                        }
                        return sb1 + GetDataSafeStringExpression(xdata, quot, apbe, unicode) + sb2;
                    }
                    // An open literal is closed, with its end marker when apbe is set, before the
                    // char() call is appended.
                    if (!begin)
                    {
                        sb.Append(quot);
                        if (apbe)
                        {
                            sb.Append(SafeStringEnd1);
                            sb.Append(ranconst);
                            sb.Append("*/");
                        }
                        sb.Append('+');
                        begin = true;
                    }
                    if (unicode) sb.Append('n');
                    sb.Append("char(");
                    sb.Append((int)cc);
                    sb.Append(')');
                    spec = true;
                }
                else
                {
                    if (begin)
                    {
                        if (apbe)
                        {
                            // With apbe, each literal gets begin and end markers carrying the same
                            // random number held in ranconst.
                            ranconst = IntExtensions.PBRandom(998).ToString();
                            sb.Append(SafeStringBegin1);
                            sb.Append(ranconst);
                            sb.Append("*/");
                        }
                        if (unicode) sb.Append('N');
                        sb.Append(quot);
                        begin = false;
                    }
                    sb.Append(cc);
                }
            }
            // A trailing char() call still needs a literal after it, so "a'" ends as
            // 'a'+char(39)+''.
            if (begin)
            {
#pragma warning disable S2589 // Boolean expressions should not be gratuitous - to be able change spec in prev if
                if (spec)
                {
                    if (len != 0) sb.Append('+');
                }
#pragma warning restore S2589 // Boolean expressions should not be gratuitous
                if (apbe)
                {
                    ranconst = IntExtensions.PBRandom(998).ToString();
                    sb.Append(SafeStringBegin1);
                    sb.Append(ranconst);
                    sb.Append("*/");
                }
                if (unicode) sb.Append('N');
                sb.Append(quot);
            }
            sb.Append(quot);
            if (apbe)
            {
                sb.Append(SafeStringEnd1);
                sb.Append(ranconst);
                sb.Append("*/");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matches an opening or self-closing tag without attributes, ignoring case and allowing
        /// spaces: "&lt;b&gt;" and "&lt; B /&gt;" match, but "&lt;/b&gt;" and "&lt;b class=x&gt;"
        /// do not.
        /// </summary>
        public static bool ContainsHtmlTag(this string text, string tag)
        {
            // tag is inserted without escaping, so any regex characters in it act as pattern
            // syntax.
            string pattern = @"<\s*" + tag + @"\s*/?>";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
        }
    }
}
