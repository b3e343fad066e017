/*
 * Extends string with 1-based search and substring helpers, and with reading and writing '#'
 * directives embedded in text. The PBPos family returns 1-based match positions, with 0 meaning
 * not found. Its overloads can bound the search with from and to, count the nth match, or skip
 * matches inside marker-delimited regions, and PBPosAny, PBRightPos and PBPosIn follow the same
 * convention. PBLeft, PBRight and PBMid cut substrings by 1-based positions and clamp out-of-range
 * arguments instead of throwing. The directive methods read three forms: '#NAME=value;',
 * '#NAME_BEGIN;...#NAME_END;' and the flag '#NAME;'. GetDirective and HasDirective pick a
 * character scanner for ordinal comparison and an IndexOf-based search otherwise, while
 * ToDirective and AddDirective write these forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyviRo.Utils
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// Uppercases the first character and lowercases all the rest with invariant rules, so
        /// "hELLO wORLD" becomes "Hello world"; null or empty input is returned as is.
        /// </summary>
        public static string FirstCharToUpper(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return input.PBLeft(1).ToUpperInvariant() + input.PBMid(2).ToLowerInvariant();
        }

        /// <summary>
        /// Returns IndexOf plus one, so a hit is 1-based and -1 becomes 0. Example:
        /// "abcabc".PBPos("c") gets IndexOf 2 and returns 3. Unlike IndexOf, an empty what finds
        /// nothing and gives 0, as does a null str.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what, StringComparison comparisonType)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(what))
                return str.IndexOf(what, comparisonType) + 1;
            else
                return 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what)
        {
            return PBPos(str, what, StringComparison.Ordinal);
        }

                /// <summary>
                /// from is a 1-based start position; 0 or below starts at the first character, and
                /// a from past the length gives 0 instead of an exception. Example:
                /// "abcabc".PBPos("a", 2) searches from index 1, finds index 3 and returns 4.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what, int from, StringComparison comparisonType)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(what) && from <= str.Length)
                return str.IndexOf(what, from <= 0 ? 0 : from - 1, comparisonType) + 1;
            else
                return 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what, int from)
        {
            return PBPos(str, what, from, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what, int from, int to, StringComparison comparisonType)
        {
            return PBPos(str, what, from, to, comparisonType, false);
        }

        /// <summary>
        /// Searches from the 1-based from and accepts a match only when its start is at or before
        /// the 1-based to; the match itself may run past to. A to of 0 or below yields 0 without
        /// searching. Any exception other than ThreadAbortException is swallowed and gives 0.
        /// </summary>
        public static int PBPos(this string str, string what, int from, int to, StringComparison comparisonType, bool apostrofCommentSaldo)
        {
            var r = 0;
            if (to > 0)
                try
                {
                    if (string.IsNullOrEmpty(str))
                        return 0;
                    if (string.IsNullOrEmpty(what))
                        return 0;
                    if (from <= 0)
                        from = 1;
                    if (from > str.Length)
                        return 0;
                    
                    // The loop repeats only when apostrofCommentSaldo rejects a hit; otherwise the
                    // first result, found or not, ends it.
                    for(;;)
                    {
                        int rr = str.IndexOf(what, from - 1, comparisonType) + 1;
                        // Example: "ab;cd;" searching ";" from 1 to 4 finds 3 and keeps it; with
                        // to 2 the same hit becomes 0.
                        if (rr > to) rr = 0;
                        if (apostrofCommentSaldo)
                        if (rr > 0)
			            {
                            // Moves past this hit before the checks, so a rejected match resumes
                            // the search one character later and the loop cannot stall on it.
                            from = rr + 1;
                            // Only the text left of the match is examined; the hit counts as
                            // inside a marked region when SafeStringBegin1 and SafeStringEnd1 are
                            // unbalanced there.
                            var leftStr = str.PBLeft(rr - 1);
                            var leftStrApostrofPos = leftStr.PBPos(SafeStringBegin1);
                            var leftStrApostrofENDPos = leftStr.PBPos(SafeStringEnd1);
                            // Each of the four tests rejects the hit: a begin marker with no end
                            // marker, an end marker with no begin marker, the first end marker
                            // before the first begin marker, or differing Occurs values for the
                            // two markers. With one begin then one end to the left, the hit is
                            // kept.
                            if (leftStrApostrofPos > 0 && leftStrApostrofENDPos == 0)
                                continue;
                            else if (leftStrApostrofPos == 0 && leftStrApostrofENDPos > 0)
                                continue;
                            else if (leftStrApostrofENDPos < leftStrApostrofPos)
                                continue;
                            else if (leftStrApostrofPos > 0 && leftStrApostrofENDPos > 0 && leftStr.Occurs(SafeStringBegin1, StringComparison.Ordinal) != leftStr.Occurs(SafeStringEnd1, StringComparison.Ordinal))
                                continue;
			            }
                        r = rr;
                        break;
			        }
                    
                }
                catch (ThreadAbortException)
                {
                    // ThreadAbortException is passed on rather than turned into a 0 result.
                    throw;
                }
                catch
                { 
                    r = 0; 
                }
            return r;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, string what, int from, int to)
        {
            return PBPos(str, what, from, to, StringComparison.Ordinal);
        }

        /// <summary>
        /// Finds the nth non-overlapping match, each round restarting right after the previous
        /// match, so "aaaa".PBPos(2, "aa") finds 1 and then 3. An nth of 0 or below returns 0, and
        /// running out of matches returns 0 early.
        /// </summary>
        public static int PBPos(this string str, int nth, string what, StringComparison comparisonType)
        {
            var r = 0;
            int from = 1;
            for (int i = 1; i <= nth; i++)
            {
                r = str.PBPos(what, from, comparisonType);
                if (r <= 0)
                    return r;
                else
                    from = r + what.Length;
            }
            return r;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, int nth, string what)
        {
            return PBPos(str, nth, what, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same nth search, but the first round starts at the given 1-based from instead of 1.
        /// </summary>
        public static int PBPos(this string str, int nth, string what, int from, StringComparison comparisonType)
        {
            var r = 0;
            for (int i = 1; i <= nth; i++)
            {
                r = str.PBPos(what, from, comparisonType);
                if (r <= 0)
                    return r;
                else
                    from = r + what.Length;
            }
            return r;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, int nth, string what, int from)
        {
            return PBPos(str, nth, what, from, StringComparison.Ordinal);
        }

        /// <summary>
        /// Nth search that applies the to bound on every round, so only matches starting at or
        /// before to are counted.
        /// </summary>
        public static int PBPos(this string str, int nth, string what, int from, int to, StringComparison comparisonType)
        {
            var r = 0;
            for (int i = 1; i <= nth; i++)
            {
                r = str.PBPos(what, from, to, comparisonType);
                if (r <= 0)
                    return r;
                else
                    from = r + what.Length;
            }
            return r;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPos(this string str, int nth, string what, int from, int to)
        {
            return PBPos(str, nth, what, from, to, StringComparison.Ordinal);
        }

        /// <summary>
        /// int.MaxValue as the end bound is clamped down to the string length by the full overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPosAny(this string str, string[] anyWhat, int from)
        {
            return str.PBPosAny(anyWhat, from, int.MaxValue);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPosAny(this string str, string[] anyWhat, int from, int to)
        {
            int index;
            return PBPosAny(str, anyWhat, from, to, out index);
        }

        /// <summary>
        /// Returns the earliest 1-based position between from and to where any entry of anyWhat
        /// occurs, with index set to that entry's array index, or 0 and -1 when none does. Unlike
        /// PBPos, the whole match must end at or before to. At one position the lowest array index
        /// wins: "x=ab" with {"a", "ab"} returns 3 with index 0.
        /// </summary>
        public static int PBPosAny(this string str, string[] anyWhat, int from, int to, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(str))
                return 0;
            // Collects each entry's first character so IndexOfAny can narrow the candidate
            // positions. Empty or null entries get '\x0' so indices stay aligned with anyWhat, and
            // they are skipped in the full comparison below.
            char[] anyChar = new char[anyWhat.Length];
            int anyWhatLength = anyWhat.Length;
            for(int a = 0; a < anyWhatLength; a++)
                if(string.IsNullOrEmpty(anyWhat[a]))
                    anyChar[a] = '\x0';
                else
                    anyChar[a] = anyWhat[a][0];
            if (from < 1)
                from = 1;
            if (to > str.Length)
                to = str.Length;

            // pos is 0-based from here on; to is a 1-based inclusive end, which is also the
            // 0-based exclusive end.
            int pos = from - 1;

            for (; ; )
            {
                if (pos >= to)
                    return 0;
                pos = str.IndexOfAny(anyChar, pos);
                if (pos < 0)
                    return 0;
                if (pos >= to)
                    return 0;

                anyWhatLength = anyWhat.Length;
                for (int a = 0; a < anyWhatLength; a++)
                {
                    string what = anyWhat[a];
                    if (string.IsNullOrEmpty(what))
                        continue;
                    // Characters left before the end bound; an entry longer than that cannot fit
                    // and is passed over.
                    int len = to - pos;
                    if (len < what.Length)
                        continue;
                    if (str.Substring(pos, what.Length).EqualsOrdinal(what))
                    {
                        index = a;
                        return pos + 1;
                    }
                }

                // No entry matched at this candidate, for instance when only the first character
                // agreed, so the scan resumes one character further.
                pos++;
            }
        }

        /// <summary>
        /// These overloads default to the whole string and ordinal comparison, and all reach the
        /// forward-scanning overload below.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, string what)
        {
            return str.PBRightPos(what, 1, str.PBLen(), StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, string what, int to)
        {
            return str.PBRightPos(what, 1, to, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, string what, int from, int to)
        {
            return str.PBRightPos(what, from, to, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, string what, StringComparison comparisonType)
        {
            return str.PBRightPos(what, 1, str.PBLen(), comparisonType);
        }

        /// <summary>
        /// Calls PBPos again and again, one character past each hit, and keeps the previous hit
        /// once a search fails. The result is the last match starting within from and to, or 0.
        /// One-character steps let overlapping matches count: "aaa".PBRightPos("aa") finds 1, then
        /// 2, then nothing, and returns 2.
        /// </summary>
        public static int PBRightPos(this string str, string what, int from, int to, StringComparison comparisonType)
        {
            var r = 0;
            int rr;
            do
            {
                rr = r;
                r = str.PBPos(what, from, to, comparisonType);
                from = r + 1;
            } while (r != 0);
            return rr;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, int nth, string what)
        {
            return str.PBRightPos(nth, what, 1, str.PBLen(), StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, int nth, string what, int to)
        {
            return str.PBRightPos(nth, what, 1, to, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, int nth, string what, int from, int to)
        {
            return str.PBRightPos(nth, what, from, to, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBRightPos(this string str, int nth, string what, StringComparison comparisonType)
        {
            return str.PBRightPos(nth, what, 1, str.PBLen(), comparisonType);
        }

        /// <summary>
        /// Searches backward with LastIndexOf over the window of 1-based positions from to to, in
        /// which a match must fit entirely. After each hit it moves to just before that hit, so
        /// round n finds the nth match from the right without overlap. Example: "a-a-a" with nth 2
        /// and "a" over 1 to 5 finds 5, then searches 1 to 4 and returns 3.
        /// </summary>
        public static int PBRightPos(this string str, int nth, string what, int from, int to, StringComparison comparisonType)
        {
            var r = 0;
            try
            {
                for (int i = 0; i < nth; i++)
                {
                    r = str.LastIndexOf(what, to - 1, to - from + 1, comparisonType) + 1;
                    // When a round finds nothing, r is 0 and to becomes -1; if rounds remain, the
                    // next LastIndexOf gets arguments out of range and throws, and the catch
                    // returns 0.
                    to = r - 1;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
            return r;
        }

        /// <summary>
        /// Returns the 1-based position of co at or after od that is not between a pair of single
        /// quotes, or 0. When a quote comes first, the search jumps past its closing quote, and an
        /// unclosed quote ends with 0. Example: in "a';'b;c" searching ";" from 1, the quote at 2
        /// precedes the ';' at 3, the closer is at 4, and the retry from 5 returns 6.
        /// </summary>
        public static int PBPosIn(this string str, string co, int od, StringComparison comparisonType)
        {
            int cp, op;
            if (od < 1)
                od = 1;
            while(true)
            {
                op = str.PBPos("'", od, comparisonType);
                cp = str.PBPos(co, od, comparisonType);
                // Stops when co comes before the next quote, when no quote remains (cp is returned
                // even if 0), or when co does not occur.
                if ((cp < op && cp > 0) || op == 0 || cp == 0)
                    break;
                // The closing quote is searched with the ordinal overload, whatever comparisonType
                // is.
                op = str.PBPos("'", op + 1);
                if (op == 0)
                    return 0;
                od = op + 1;
            }
            return cp;
        }

        /// <summary>
        /// Goes through PBPos, so an empty what gives false here, whereas string.Contains reports
        /// true for an empty value; a null str also gives false.
        /// </summary>
        public static bool Contains(this string str, string what, StringComparison comparisonType)
        {
            return PBPos(str, what, comparisonType) > 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static int PBPosIn(this string str, string co, int od)
        {
            return PBPosIn(str, co, od, StringComparison.Ordinal);
        }

        /// <summary>
        /// Null, empty, or a len at least the length returns str itself, including null; a len of 0
        /// or below returns an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBLeft(this string str, int len)
        {
            if (string.IsNullOrEmpty(str) || len >= str.Length)
			    return str;
		    else if (len <= 0)
                return string.Empty;
		    else
			    return str.Substring(0, len);
        }

        /// <summary>
        /// Clamps like PBLeft; "abcdef".PBRight(2) takes Substring(4, 2) and returns "ef".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBRight(this string str, int len)
        {
            if (string.IsNullOrEmpty(str) || len >= str.Length)
                return str;
            else if (len <= 0)
                return string.Empty;
            else
                return str.Substring(str.Length - len, len);
        }

        /// <summary>
        /// Returns the tail from the 1-based from: "abcdef".PBMid(3) gives "cdef". A from of 1 or
        /// below returns str unchanged, and a from past the end returns an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string PBMid(this string str, int from)
        {
            if (string.IsNullOrEmpty(str) || from <= 1)
                return str;
            else if (from > str.Length)
                return string.Empty;
            else
                return str.Substring(from - 1);
        }

        /// <summary>
        /// Returns up to len characters from the 1-based from, clamping instead of throwing: a from
        /// of 0 or below counts as 1, and len is cut to what remains. Example: "abcdef".PBMid(5,
        /// 10) cuts len to 6 - 5 + 1 = 2 and returns "ef".
        /// </summary>
        public static string PBMid(this string str, int from, int len)
        {
            if (string.IsNullOrEmpty(str) || from <= 1 && len >= str.Length)
                return str;
            
            else if (from > str.Length)
                return string.Empty;
            
            else
            {
                if (from <= 0)
                    from = 1;

                if (len > str.Length - from + 1)
                    len = str.Length - from + 1;
                // Reached for a len of 0 or below.
                if (len <= 0)
                    return string.Empty;
                else
                    return str.Substring(from - 1, len);
            }
        }

        /// <summary>
        /// Suffixes that open and close the block form "#NAME_BEGIN;...#NAME_END;" used by the
        /// directive readers and by ToDirective.
        /// </summary>
        private const string dirBegin = "_BEGIN;";
        private const string dirEnd = "_END;";

        public const string NoPercentOffBlockBegin = "/*npb*/";
        public const string NoPercentOffBlockEnd = "/*npe*/";
        private const string samo = "AEIOUYaeiouyÁÉĚÍÓÚŮÝáéěíóúůýÄäËëŐÖÔőöôŰÜűü";
        private const string oboj = "RLrlŔĹĽŕĺľ";
        private const string souh = "BCDFGHJKMNPQSTVWXZbcdfghjkmnpqstvwxzČĎŇŘŠŤŽčďňřšťžŃńŚśŹźß";
        private const string rozk = "ch|cc|Ch|cc|CH|cc|cH|cc|sz|cc|Sz|cc|SZ|cc|sZ|cc|st|cc|St|cc|ST|cc|sT|cc|cz|cc|Cz|cc|CZ|cc|cZ|cc|au|aa|Au|aa|AU|aa|aU|aa|ou|aa|Ou|aa|OU|aa|oU|aa|ai|aa|Ai|aa|AI|aa|aI|aa|ei|aa|Ei|aa|EI|aa|eI|aa|eu|aa|Eu|aa|EU|aa|eU|aa|ie|aa|Ie|aa|IE|aa|iE|aa|oo|aa|Oo|aa|OO|aa|oO|aa|";
        private const string roz2 = "oro|oxo|aro|axo|ora|oxa|ara|axa|xrx|xox|crx|cox|xrc|xoc|crc|coc|";
        private const string roz3 = "aa|o|cc|x|";
        private const string forSortDia = "ŚŹśźŔÁĹĆÉÍŃÓÚÝŕáĺćéíńóúýŠŤŽšťžĽľĂČĚĎŇŘăčěďňřŁĄŞŻłąşżÂÄÇĘËÎĐÔŐÖŮŰÜŢâäçęëîđôőöůűüţ";
        private const string forSortNoD = "SZszRALCEINOUYralceinouySTZstzLlACEDNRacednrLASZlaszAACEEIDOOOUUUTaaceeidooouuutHh";
        private const string forSortNum = "2222222222222222222222224444444444444444444488888888678876868758786788768687587811";
        /// <summary>
        /// SafeStringBegin1 and SafeStringEnd1 are the markers PBPos compares to the left of a
        /// match when apostrofCommentSaldo is set.
        /// </summary>
        public const string SafeStringBegin1 = "/*apb";
        public const string SafeStringBegin2 = "*/";
        public const string SafeStringEnd1 = "/*ape";
        public const string SafeStringEnd2 = "*/";

        /// <summary>
        /// Returns the value of dir from "#dir=value;" or from a "#dir_BEGIN;value#dir_END;" block,
        /// or an empty string when neither is found.
        /// </summary>
        public static string GetDirective(this string str, string dir, StringComparison comparisonType = StringComparison.Ordinal)
        {
            return comparisonType == StringComparison.Ordinal ? getDirectiveFast(str, dir) : getDirectiveSlow(str, dir, comparisonType);
        }

        /// <summary>
        /// Finds the first "#dir=" and the first "#dir_BEGIN;", and keeps the block only when a
        /// "#dir_END;" follows it. The block wins when it starts no later than the value form.
        /// IndexOf results get plus one, so positions are 1-based and 0 means absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        private static string getDirectiveSlow(this string str, string dir, StringComparison comparisonType = StringComparison.Ordinal)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            int pos, pos1;
            pos = str.IndexOf("#" + dir + "=", comparisonType) + 1;
            pos1 = str.IndexOf("#" + dir + dirBegin, comparisonType) + 1;
            int pos2 = 0;
            if (pos1 != 0)
            {
                // pos1 is 1-based, so as a 0-based start index it begins one character after the
                // block opener's '#'.
                pos2 = str.IndexOf("#" + dir + dirEnd, pos1, comparisonType) + 1;
                if (pos2 == 0)
                    pos1 = 0;
            }
            if (pos1 <= pos && pos1 != 0)
                pos = 0;
            if (pos == 0)
            {
                if (pos1 != 0)
                    pos = pos1 + "#".Length + dir.Length + dirBegin.Length;
                else
                    return "";
            }
            else
            {
                // The value runs to the next ';', or to the end of the string when there is none.
                // Example: "#A=1;" gives pos 1, the ';' at 5, a content start of 4 and the value
                // "1".
                pos2 = str.IndexOf(";", pos + 1, comparisonType) + 1;
                pos = pos + "#".Length + dir.Length + "=".Length;
                if (pos2 <= 0)
                    pos2 = str.Length + 1;
            }
            return str.Substring(pos - 1, pos2 - pos);
        }

        /// <summary>
        /// Scans from '#' to '#' and compares the name character by character. An '=' next reads
        /// the value form; a '_' followed by the rest of "_BEGIN;" and later a "#dir_END;" reads
        /// the block form. The first occurrence that forms a complete directive in text order
        /// supplies the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        private static string getDirectiveFast(string str, string dir)
        {
            if (string.IsNullOrEmpty(str))
                return "";
            if (string.IsNullOrEmpty(dir))
                return "";
            int strPtr = 0;
            int strLength = str.Length;
            int dirLength = dir.Length;
            while (strPtr < strLength)
            {
                strPtr = str.IndexOf('#', strPtr);
                if (strPtr < 0)
                    return "";
                bool equalsDir = true;
                for (int i = 0; i < dirLength; i++)
                {
                    strPtr++;
                    // Reaching the end while matching the name leaves no room for any later
                    // directive, so the scan gives up at once.
                    if (strPtr == strLength)
                        return "";
                    if (dir[i] != str[strPtr])
                    {
                        equalsDir = false;
                        break;
                    }
                }
                // On a mismatch strPtr already sits past the '#', so the next IndexOf moves to a
                // later '#'.
                if(!equalsDir)
                    continue;
                strPtr++;
                if (strPtr == strLength)
                    return "";
                if (str[strPtr] == '=')
                {
                    strPtr++;
                    // A missing ';' lets the value run to the end of the string.
                    int strPtr2 = str.IndexOf(';', strPtr);
                    if (strPtr2 < 0)
                        strPtr2 = strLength;
                    return str.Substring(strPtr, strPtr2 - strPtr);
                }
                else if (str[strPtr] == '_')
                {
                    int strPtrBegin = strPtr;
                    equalsDir = true;
                    // Starts at 1 because the '_' at strPtr already matched the first character of
                    // dirBegin.
                    for (int i = 1; i < dirBegin.Length; i++)
                    {
                        strPtrBegin++;
                        if (strPtrBegin == strLength)
                        {
                            equalsDir = false;
                            break;
                        }
                        if (dirBegin[i] != str[strPtrBegin])
                        {
                            equalsDir = false;
                            break;
                        }
                    }
                    if (!equalsDir)
                        continue;
                    strPtrBegin++;
                    if(strPtrBegin==strLength)
                        continue;
                    int strPtrBeginEnd = strPtrBegin;

                    // Looks for "#dir_END;" after the content start; the content is everything up
                    // to that '#', ';' characters included. With no closer, the outer scan resumes
                    // after this opener.
                    while (strPtrBeginEnd < strLength)
                    {
                        strPtrBeginEnd = str.IndexOf('#', strPtrBeginEnd);
                        if (strPtrBeginEnd < 0)
                            break;
                        // Keeps the candidate closer's '#' index, where the returned content ends.
                        int strPtrBeginEnd2 = strPtrBeginEnd;
                        equalsDir = true;
                        for (int i = 0; i < dirLength; i++)
                        {
                            strPtrBeginEnd++;
                            if (strPtrBeginEnd == strLength)
                            {
                                equalsDir = false;
                                break;
                            }
                            if (dir[i] != str[strPtrBeginEnd])
                            {
                                equalsDir = false;
                                break;
                            }
                        }
                        if (!equalsDir)
                            continue;
                        int strPtrBeginEndP = strPtrBeginEnd;
                        equalsDir = true;
                        for (int i = 0; i < dirEnd.Length; i++)
                        {
                            if (++strPtrBeginEndP == strLength)
                            {
                                equalsDir = false;
                                break;
                            }
                            if (dirEnd[i] != str[strPtrBeginEndP])
                            {
                                equalsDir = false;
                                break;
                            }
                        }
                        if (!equalsDir)
                            continue;
                        return str.Substring(strPtrBegin, strPtrBeginEnd2 - strPtrBegin);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Collects the value of dir, then the values yielded by GetDirectiveEnumerable for the
        /// name dir + "_ADD". The additions are read only when the main value is non-empty, so an
        /// absent directive gives an empty PBArray. comparisonType applies to the main lookup only.
        /// </summary>
        public static PBArray<string> GetDirectiveWithAdditions(this string str, string dir, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One, StringComparison comparisonType = StringComparison.Ordinal)
        {
            var arr = new PBArray<string>();
            var value = str.GetDirective(dir, comparisonType);
            if (value.IsNotEmpty())
            {
                arr.Add(value);
                var enumerable = str.GetDirectiveEnumerable(dir + "_ADD", first);
                foreach (string directive in enumerable)
                    arr.Add(directive);
            }
            return arr;
        }

        /// <summary>
        /// composingFunc merges the main value with the additions and runs only when at least one
        /// addition exists; otherwise the main value, possibly empty, is returned. Any() starts one
        /// enumeration, and composingFunc receives the same enumerable and walks it again.
        /// </summary>
        public static string GetDirectiveWithAdditions(this string str, string dir, Func<string, IEnumerable<string>, string> composingFunc, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One, StringComparison comparisonType = StringComparison.Ordinal)
        {
            var value = str.GetDirective(dir, comparisonType);
            if (value.IsNotEmpty())
            {
                var enumerable = str.GetDirectiveEnumerable(dir + "_ADD", first);
                if (enumerable.Any())
                    value = composingFunc(value, enumerable);
            }
            return value;
        }

        /// <summary>
        /// Searches like getDirectiveSlow but from the 1-based fromPosition via PBPos. positionFrom
        /// is the 1-based position of the directive's '#', and positionTo the 1-based position just
        /// after its ';' or "#dir_END;". Both are 0 when nothing is found.
        /// </summary>
        public static string GetDirective(this string str, string dir, StringComparison comparisonType, int fromPosition, out int positionFrom, out int positionTo)
        {
            if (string.IsNullOrEmpty(str))
            {
                positionFrom = 0;
                positionTo = 0;
                return "";
            }
            int pos, pos1;
            pos = PBPos(str, "#" + dir + "=", fromPosition, comparisonType);
            pos1 = PBPos(str, "#" + dir + dirBegin, fromPosition, comparisonType);
            int pos2 = 0;
            if (pos1 != 0)
            {
                pos2 = PBPos(str, "#" + dir + dirEnd, pos1, comparisonType);
                if (pos2 == 0)
                    pos1 = 0;
            }
            if (pos1 <= pos && pos1 != 0)
                pos = 0;
            if (pos == 0)
            {
                if (pos1 != 0)
                {
                    positionFrom = pos1;
                    // Example: for "#A=1;#B_BEGIN;x;y#B_END;" and B, the closer starts at 18 and
                    // is 7 long, so positionTo is 25, one past the last character.
                    positionTo = pos2 + ("#" + dir + dirEnd).Length;
                    pos = pos1 + "#".Length + dir.Length + dirBegin.Length;
                }
                else
                {
                    positionFrom = 0;
                    positionTo = 0;
                    return "";
                }
            }
            else
            {
                positionFrom = pos;
                pos = pos + "#".Length + dir.Length + "=".Length;
                // Example: "#A=1;" gives positionFrom 1, the ';' at 5 and positionTo 6, and
                // PBMid(str, 4, 1) returns "1". Without a ';', both the value end and positionTo
                // become Length + 1.
                pos2 = PBPos(str, ";", positionFrom + 1, comparisonType);
                positionTo = pos2 + 1;
                if (pos2 <= 0)
                {
                    pos2 = str.Length + 1;
                    positionTo = pos2;
                }
            }
            return PBMid(str, pos, pos2 - pos);
        }

        /// <summary>
        /// Returns true only for a non-empty value, so "#A=;" or a flag "#A;" gives false although
        /// A is present.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool TryGetDirective(this string str, string dir, out string value, StringComparison comparisonType = StringComparison.Ordinal)
        {
            value = str.GetDirective(dir, comparisonType);
            return value.IsNotEmpty();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool TryGetDirective(this string str, string dir, out string value, StringComparison comparisonType, int fromPosition, out int positionFrom, out int positionTo)
        {
            value = str.GetDirective(dir, comparisonType, fromPosition, out positionFrom, out positionTo);
            return value.IsNotEmpty();
        }

        /// <summary>
        /// Lazily yields each directive in text order as a name and value pair, with a null value
        /// for flags like "#X;". The regex takes the shortest name followed by ';', "_BEGIN;" or
        /// '=', so "#A_BEGIN;" gives A while "#A_END;" reads as flag A_END. With inBeginEnd the
        /// scan goes on inside the block and drops names ending in _END; otherwise it resumes after
        /// the closer.
        /// </summary>
        public static IEnumerable<KeyValuePair<string /*dir*/, string /*value*/>> GetDirectives(this string str, StringComparison comparisonType = StringComparison.Ordinal, bool inBeginEnd = false)
        {
            var fromPosition = 0;
            var regex = new Regex("#(\\w+?)(;|"+ dirBegin + "|=)");

            // The body runs only when enumeration starts, so a null str fails at that point rather
            // than at the call.
            while (fromPosition < str.Length)
            {
                Match m = regex.Match(str, fromPosition);
                var dir = m.Groups[1].Value;
                // No further match leaves group 1 empty and ends the sequence.
                if (dir.IsEmpty())
                    yield break;
                // The lookups start at the match's own 1-based position, m.Index + 1, and apply
                // the same block-over-value rule as GetDirective.
                var pos1 = PBPos(str, "#" + dir + "=", m.Index+1, comparisonType);
                var pos2 = PBPos(str, "#" + dir + dirBegin, m.Index + 1, comparisonType);
                var pos3 = 0;
                if (pos2 != 0)
                {
                    pos3 = PBPos(str, "#" + dir + dirEnd, pos2, comparisonType);
                    if (pos3 == 0)
                        pos2 = 0;
                }
                if (pos2 <= pos1 && pos2 != 0)
                    pos1 = 0;
               
                if (pos2 != 0 && pos1 == 0)
                {
                    var pos4 = pos2 + "#".Length + dir.Length + dirBegin.Length;
                    // fromPosition is a 0-based regex start: pos4 - 1 is the first content
                    // character, while the other branch lands right after "#dir_END;". For
                    // "#A=1;#B_BEGIN;x;y#B_END;" and B that is 18 + 1 + 1 + 5 - 1 = 24, the string
                    // length, so enumeration ends.
                    if(inBeginEnd)
                        fromPosition = pos4 - 1;
                    else
                        fromPosition = pos3 + "#".Length + dir.Length + dirEnd.Length - 1;
                    yield return new KeyValuePair<string, string>(dir, PBMid(str, pos4, pos3 - pos4));
                }
                else if(pos1 != 0)
                {
                    var pos4 = pos1 + "#".Length + dir.Length + "=".Length;
                    pos3 = PBPos(str, ";", pos1 + 1, comparisonType);
                    if (pos3 <= 0)
                        pos3 = str.Length + 1;
                    // pos3 is the 1-based ';' position, which as a 0-based index points just past
                    // it.
                    fromPosition = pos3;
                    yield return new KeyValuePair<string, string>(dir, PBMid(str, pos4, pos3 - pos4));
                }
                else
                {
                    // Flag form, or a block without a closer: resume right after the regex match
                    // and yield a null value.
                    fromPosition = m.Index + m.Value.Length;
                    if (!inBeginEnd || !dir.EndsWith("_END"))
                        yield return new KeyValuePair<string/*dir*/, string/*value*/>(dir, null);
                }
            }
        }

        /// <summary>
        /// Only the flag form "#dir;" counts; a "#dir=value;" or block directive does not.
        /// Non-ordinal comparisons use a plain IndexOf on "#dir;".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool HasDirective(this string str, string dir, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            if (string.IsNullOrEmpty(dir))
                return false;
            return comparisonType == StringComparison.Ordinal ? str.HasDirective(dir) : str.IndexOf("#" + dir + ";", comparisonType) >= 0;
        }

        /// <summary>
        /// Scans from '#' to '#' for the name followed directly by ';', comparing characters
        /// ordinally.
        /// </summary>
        public static bool HasDirective(this string str, string dir)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            if (string.IsNullOrEmpty(dir))
                return false;
            
            int strPtr = 0;
            int strLength = str.Length;
            int dirLength = dir.Length;
            while (strPtr < strLength)
            {
                strPtr = str.IndexOf('#', strPtr);
                if (strPtr < 0)
                    return false;
                bool equalsDir = true;
                for (int i = 0; i < dirLength; i++)
                {
                    strPtr++;
                    if (strPtr == strLength)
                        return false;
                    if (dir[i] != str[strPtr])
                    {
                        equalsDir = false;
                        break;
                    }
                }
                if (!equalsDir)
                    continue;
                strPtr++;
                // The name ends the string, so no ';' can follow and no later '#' remains.
                if (strPtr == strLength)
                    return false;
                if (str[strPtr] != ';')
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// position is the 1-based position of the first "#dir;" at or after fromPosition, or 0.
        /// </summary>
        public static bool HasDirective(this string str, string dir, StringComparison comparisonType, int fromPosition, out int position)
        {
            if (string.IsNullOrEmpty(str))
            {
                position = 0;
                return false;
            }
            position = PBPos(str, "#" + dir + ";", fromPosition, comparisonType);
            return position > 0;
        }

        /// <summary>
        /// True when dir has a non-empty value or appears as a flag; value is empty when only the
        /// flag is present.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool HasDirective(this string str, string dir, out string value)
        {
            return str.TryGetDirective(dir, out value) || str.HasDirective(dir);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool HasDirective(this string str, string dir, out string value, StringComparison comparisonType)
        {
            return str.TryGetDirective(dir, out value, comparisonType) || str.HasDirective(dir, comparisonType);
        }

        /// <summary>
        /// When the value lookup fails, the flag search overwrites positionFrom while positionTo
        /// keeps what the value lookup set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool HasDirective(this string str, string dir, out string value, StringComparison comparisonType, int fromPosition, out int positionFrom, out int positionTo)
        {
            return str.TryGetDirective(dir, out value, comparisonType, fromPosition, out positionFrom, out positionTo) || str.HasDirective(dir, comparisonType, fromPosition, out positionFrom);
        }

        /// <summary>
        /// Negates the flag-only check, so a lone "#dir=value;" still counts as not having dir.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static bool NotHasDirective(this string str, string dir)
        {
            return !str.HasDirective(dir);
        }

        /// <summary>
        /// Builds a directive from str, using the block form when ContainsChar finds a ';', since
        /// the value form ends at the first ';'. Example: "a;b" with X gives "#X_BEGIN;a;b#X_END;",
        /// while "1" gives "#X=1;". A null str becomes an empty value.
        /// </summary>
        public static string ToDirective(this string str, string dir)
        {
            if ((object)str == null)
                str = "";
            if (ContainsChar(str, ';'))
            {
                return $"#{dir}_BEGIN;{str}#{dir}_END;";
            }
            else
            {
                return $"#{dir}={str};";
            }
        }

        /// <summary>
        /// The directive name comes from dirEnumerable.Format(dir).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static string ToDirective(this string str, TaltatiaDirectiveEnumerable dirEnumerable, string dir)
        {
            return str.ToDirective(dirEnumerable.Format(dir));
        }

        /// <summary>
        /// Appends the flag "#dir;" unless that flag is already present. HasDirective sees only
        /// flags, so "#A=1;" with A becomes "#A=1;#A;". A null str is treated as empty.
        /// </summary>
        public static string AddDirective(this string str, string dir)
        {
            if ((object)str == null)
                str = "";
            if (!str.HasDirective(dir))
            {
                return str + "#" + dir + ";";
            }
            else
                return str;
        }
        
        /// <summary>
        /// GetDirectiveWithAdditions calls this with dir + "_ADD" to read the added values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static TaltatiaDirectiveEnumerable GetDirectiveEnumerable(this string str, string dir, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One, bool numbers = true)
        {
            return new TaltatiaDirectiveEnumerable(str, dir, first, numbers);
        }
    }
}
