/*
 * Groups unrelated static helpers for Windows text and file handling. The text helpers do the
 * following: position searches with optional boundary characters, a backward search that skips
 * quoted, delimited and parenthesised text, directive extraction, pattern replacement, code-page
 * translation and hex conversion. The file helpers build and compare size/timestamp fingerprints,
 * list directories, stamp a check value into a file and read or set write times. GetFileInfo
 * produces the 26-character strings that CompareFileInfo and GetFileSizeFromInfo parse.
 * GetDirectiveContext(string, string, string) feeds GetDirectivePosition into the int overload,
 * and CodePage maps target codes onto Set_code_page. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Principal;
using SyviRo.Utils.Logging;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Utils
{
    public static class TaltatiaMisc
    {
        /// <summary>Forwards to extension method. Obsolete.</summary>
        [System.Obsolete("Use GetMenuDirective extension method instead.")]
        public static string Menudirective(string xstr, string xdir) => xstr.GetMenuDirective(xdir);

        /// <summary>
        /// Returns the 1-based position of the first xco in xvcem at or after position xod, or 0.
        /// When xdo is kept, matches may start no later than xdo. When wch is non-empty, a match
        /// counts only if both the character before it and the character after it occur in wch. A
        /// match touching either end of the text therefore never qualifies.
        /// </summary>
        public static int C_pos(string xvcem, string xco, int xod, int xdo, bool isUpperVCem, bool isUpperCo, string wch)
        {
            // A start of zero or below is treated as 1, the first character.
            if (!(xod > 0)) xod = 1;
            if (string.IsNullOrEmpty(xvcem)) return 0;
            if (string.IsNullOrEmpty(xco)) return 0;
            if (xvcem.Length < xod) return 0;
            if (wch == null) wch = "";

            // The window may end at xdo + xco.Length - 1, counted from 1. If that would reach the
            // text's end, xdo is dropped and the search runs to the end.
            if (!(xdo + xco.Length - 1 < xvcem.Length)) xdo = 0;

            string vcem;
            if (!(xdo > 0))
                vcem = xvcem.Substring(xod - 1);
            else
                vcem = xvcem.Substring(xod - 1, xdo - xod + xco.Length);

            string co = xco;

            // Comparison is exact only when both flags are true. If either flag is false, both
            // sides are compared ignoring case.
            var strinComp = isUpperVCem && isUpperCo ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            int pos = -1;
            for (;;)
            {
                // Each retry starts one character after the previous hit, so overlapping
                // occurrences are also tried.
                pos = vcem.IndexOf(co, pos + 1, strinComp);
                if (pos == -1) return 0;
                if (wch == "") break;

                // d and s are indexes into the full text of the characters just before and just
                // after the match. pos is relative to the window, which starts at index xod - 1.
                int d = pos - 1 + xod - 1;
                int s = pos + xco.Length + xod - 1;
                if ( d < 0 )
                    continue;
                else
                {
                     if (s >= xvcem.Length)
                        continue;
                    else
                    {
                        if ( wch.IndexOf( xvcem[d] ) >= 0 && wch.IndexOf( xvcem[s] ) >= 0 )
                            break;
                    }
                }
            }
            // Converts the window index back to a 1-based position. Example: xvcem "abcabc", xco
            // "bc", xod 3 gives the window "cabc" and pos 2, so the result is 5.
            return pos + xod;
        }

        /// <summary>
        /// Mirrors C_pos but finds the last qualifying occurrence in the window, using the same
        /// boundary-character rule. The edge characters are tested on the original, non-uppercased
        /// text.
        /// </summary>
        public static int C_rpos(string xvcem, string xco, int xod, int xdo, bool xcase1, bool xcase2, string wch)
        {
            if (!(xod > 0)) xod = 1;
            if (string.IsNullOrEmpty(xvcem)) return 0;
            if (string.IsNullOrEmpty(xco)) return 0;
            if (xvcem.Length < xod) return 0;
            if (wch == null) wch = "";
            if (!(  xdo + xco.Length - 1 < xvcem.Length  )) xdo = 0;

            string vcem, co;
            if (!(  xdo > 0  )) vcem = xvcem.Substring( xod - 1 );
            else
            vcem = xvcem.Substring( xod - 1, xdo - xod + xco.Length );
            // A false xcase1 uppercases the window and a false xcase2 uppercases the pattern. Each
            // flag is applied separately, so a false xcase1 with a true xcase2 can match only
            // patterns that are already uppercase.
            if (!xcase1) vcem = vcem.ToUpperInvariant();
            if (!xcase2)
                co = xco.ToUpperInvariant();
            else
                co = xco;

            // Chosen so that the first search argument, pos + xco.Length - 2, equals vcem.Length.
            // Each later argument is the index just before the last character of the previous hit.
            int pos = vcem.Length - xco.Length + 2;
            for (;;)
            {
                pos = vcem.LastIndexOfOrdinal(co, pos + xco.Length - 2);
                if (pos == -1) return 0;
                if (wch == "") break;

                int d = pos - 1 + xod - 1;
                int s = pos + xco.Length + xod - 1;
                if (d < 0)
                    continue;
                if (!(s < xvcem.Length))
                    continue;
                if (wch.IndexOf(xvcem[d]) >= 0 && wch.IndexOf(xvcem[s]) >= 0)
                    break;
            }
            // Turns the window index into a 1-based position in the full text, as in C_pos.
            return pos + xod;
        }

        /// <summary>
        /// Builds a fingerprint: the low 32 bits of the file size, then the high and low halves of
        /// the last-write FILETIME, each as 8 lowercase hex digits separated by spaces. The result
        /// is "" when the file is missing or any error occurs.
        /// </summary>
        public static string GetFileInfo(string fn)
        {
            try
            {
                // Checked first with the Windows API; the FileInfo check below repeats the test
                // before any attribute is read.
                if (!TaltatiaWindowsAPI.PathFileExists(fn))
                {
                    LogManager.Log(nameof(GetFileInfo), LogMessageLevel.Debug, LogMessageType.File, "{0} not found (fast)", fn);
                    return "";
                }

                FileInfo fi = new FileInfo(fn);
                if (!fi.Exists)
                {
                    LogManager.Log(nameof(GetFileInfo), LogMessageLevel.Debug, LogMessageType.File, "{0} not found", fn);
                    return "";
                }

                long length = fi.Length;
                // ToFileTime yields the UTC-based FILETIME tick count, so the fingerprint does not
                // depend on the local time zone.
                long ticks = fi.LastWriteTime.ToFileTime();

                // Format: 8 hex digits + space + 8 hex digits + space + 8 hex digits = 26 chars
                StringBuilder sb = new StringBuilder(26);
                // Sizes of 4 GB and above keep only their low 32 bits. Example: a 1000-byte file
                // starts with "000003e8".
                sb.Append((length & 0xFFFFFFFFL).ToString("x8"));
                sb.Append(' ');
                sb.Append((ticks >> 32).ToString("x8"));
                sb.Append(' ');
                sb.Append((ticks & 0xFFFFFFFFL).ToString("x8"));
                return sb.ToString();
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Passed on ahead of the general handler, so an abort is neither logged nor turned
                // into an empty result.
                throw;
            }
            catch (Exception ex)
            {
                LogManager.Log(nameof(GetFileInfo), LogMessageLevel.Error, LogMessageType.File, "{0} - {1}", fn, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Compares two GetFileInfo strings. It returns -1 for null or malformed input, -2 if both
        /// are empty, -3 if only server_info is empty, 1 if only client_info is empty, and 2 if the
        /// sizes differ. It returns 3 or 4 when the local year or month differs, and 5 when the
        /// times differ by more than 3 seconds from every whole-hour shift between -3 and +3.
        /// Otherwise it returns 0.
        /// </summary>
        public static int CompareFileInfo(string server_info, string client_info)
        {
            if (server_info == null) return -1;
            if (client_info == null) return -1;
            if (server_info == "")
            {
                if (client_info == "")
                    return -2;
                else
                    return -3;
            }
            if (client_info == "") return 1;

            // Both strings must have exactly the 8+1+8+1+8 layout, with spaces at indexes 8 and
            // 17.
            if (server_info.Length != 26) return -1;
            if (client_info.Length != 26) return -1;
            if (server_info[8] != ' ') return -1;
            if (server_info[17] != ' ') return -1;
            if (client_info[8] != ' ') return -1;
            if (client_info[17] != ' ') return -1;

            uint a1, a2;
            if (!uint.TryParse( server_info.Substring(0,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a1)) return -1;
            if (!uint.TryParse( client_info.Substring(0,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a2)) return -1;

            // The size field is checked before the time fields, so a size change returns 2 even
            // when the times also differ.
            if (a1 != a2)
                return 2;

            if (!uint.TryParse(server_info.Substring(9,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a1)) return -1;
            if (!uint.TryParse(server_info.Substring(18,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a2)) return -1;
            // Rejoins the high and low halves into the 64-bit FILETIME value.
            long l1 = (long)(((ulong)a1 << 32) | a2);
            
            if (!uint.TryParse(client_info.Substring(9,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a1)) return -1;
            if (!uint.TryParse(client_info.Substring(18,8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a2)) return -1;
            long l2 = (long)(((ulong)a1 << 32) | a2);
            
            if (l1 == l2)
                return 0;
            
            // FromFileTime gives local time. The year and month checks therefore use local
            // calendar fields.
            DateTime t1 = DateTime.FromFileTime(l1);
            DateTime t2 = DateTime.FromFileTime(l2);

            if (t1.Year != t2.Year) return 3;
            if (t1.Month != t2.Month) return 4;

            // d is the difference in seconds from day, hour, minute and second, with 3 hours
            // already subtracted. Milliseconds are ignored.
            int d = t1.Second - t2.Second;
            d += 60 * (t1.Minute - t2.Minute);
            d += 3600 * (t1.Hour - t2.Hour - 3);
            d += 86400 * (t1.Day - t2.Day);

            int minimum = int.MaxValue;
            // Checks d at shifts of -3h through +3h and keeps the smallest absolute value. This
            // lets timestamps that differ by whole hours, for example across time zones or
            // daylight saving, compare as equal.
            for (int i = -3; i <= 3; i++)
            {
                if (minimum > Math.Abs(d)) minimum = Math.Abs(d);
                d += 3600;
            }

            // Example: 10:00:02 against 09:00:00 on the same day is 3602 seconds. The +1h-removed
            // check gives 2, so the result is 0. A 10-second difference gives a minimum of 10, so
            // the result is 5.
            if (minimum > 3)
                return 5;

            return 0;
        }

        /// <summary>
        /// Returns the size field of a GetFileInfo string, or 0 when the string is null or
        /// malformed. A zero-length file also yields 0.
        /// </summary>
        public static int GetFileSizeFromInfo(string info)
        {
            if (info == null) return 0;
            if (info.Length != 26) return 0;
            if (info[8] != ' ') return 0;
            if (info[17] != ' ') return 0;

            int length;
            // An 8-digit hex value with the top bit set parses into int as a negative number; for
            // example, ffffffff gives -1.
            if (!int.TryParse(info.Substring(0, 8).ToUpperInvariant(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out length))
                return 0;

            return length;
        }

        /// <summary>
        /// Returns the value of the #SETMENUID=...; directive in effect at 1-based position xpos of
        /// xuser, or "" if none is found. The scan runs backward from xpos to the nearest directive
        /// tag.
        /// </summary>
        public static string GetDirectiveContext(int xpos, string xuser)
        {
            bool found = false;
            char[] char1;
            int di_len1 = xuser.Length;
            // A zero or negative xpos scans the whole text. A larger xpos is capped at the text
            // length.
            if (xpos <= 0 )
            {
                // The appended space gives the forward search below one extra slot past the text.
                char1 = (xuser + ' ').ToCharArray();
                xpos = di_len1;
            }
            else
            {
                char1 = (xuser + ' ').ToCharArray(0, di_len1 + 1);
                if (xpos >= char1.Length) xpos = char1.Length - 1;
            }


            string di_pom1 = "#SETMENUID=";
            string di_pom2 = "#SETMENUID_END;";

            int xend = di_len1;
            int xstart = 0;

            // While walking back, each ';' seen updates xend. By the time the directive is
            // reached, xend is the first ';' after it and before xpos, if any.
            for (int i = xpos - 1; i >= 0; i--)
            {
                if (char1[i] == '#')
                {
                    int k;
                    for (k = 1; k < 11; k++)
                    {
                        if (char1[i + k] != di_pom1[k])
                        {
                            break;
                        }
                    }


                    // All 10 characters after '#' matched "SETMENUID=", so the value starts right
                    // after the '='.
                    if (k == 11)
                    {
                        found = true;
                        xstart = (i + 11);
                        break;
                    }
                    else
                    {
                        // "#SETMENUID" matched but the next character was not '='. The tag is then
                        // tested against "#SETMENUID_END;".
                        if (k == 10)
                        {
                            for (; k < 15; k++)
                            {
                                if (char1[i + k] != di_pom2[k])
                                {
                                    break;
                                }
                            }
                            if (k == 15)
                            {
                                // The nearest tag is an END tag. The first #SETMENUID= in the
                                // whole text is taken instead, and any ';' found earlier is
                                // discarded.
                                for (i = 0; i < xend; i++)
                                {
                                    if (char1[i] == '#')
                                    {
                                        for (k = 1; k < 11; k++)
                                        {
                                            if (char1[i + k] != di_pom1[k])
                                            {
                                                break;
                                            }
                                        }

                                        if (k == 11)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                xstart = i + 11;
                                xend = di_len1;
                                break;
                            }
                        }
                    }
                }
                else if (char1[i] == ';')
                {
                    // Walking backward, this leaves xend at the leftmost ';' between the directive
                    // and xpos.
                    xend = i;
                }
            }

            if (found)
            {
                // No ';' was seen before xpos, so the value ends at the first ';' after its start.
                if (xend == di_len1)
                {
                    xend = xstart;
                    while ((xend < char1.Length) && (char1[xend] != ';'))
                    {
                        xend++;
                    }
                }
                // Example: "#SETMENUID=12;abc" with xpos 0 finds ';' at index 13 and the tag at
                // index 0, so it returns "12".
                return xuser.Substring(xstart, xend - xstart);
            }

            return "";
        }

        /// <summary>
        /// A position of 0 from GetDirectivePosition makes the int overload scan the whole text.
        /// </summary>
        public static string GetDirectiveContext(string xdir, string xval, string xuser)
        {

            return GetDirectiveContext(GetDirectivePosition(xdir, xval, xuser), xuser);
        }


        /// <summary>
        /// Returns a 1-based position for directive xdir in xuser, or 0. The full block
        /// "#DIRCTX_&lt;xdir&gt;_BEGIN;&lt;xval&gt;#DIRCTX_&lt;xdir&gt;_END;" wins. Failing that,
        /// the last such BEGIN tag with any value is used. Failing that, the second pass below
        /// applies.
        /// </summary>
        public static int GetDirectivePosition(string xdir, string xval, string xuser)
        {
            if (string.IsNullOrEmpty(xdir)) return 0;
            if (string.IsNullOrEmpty(xuser)) return 0;
            if (xval == null) return 0;


            // '#DIRCTX_<xdir>_BEGIN;<xval>#DIRCTX_<xdir>_END;'
            int di_len1 = xdir.Length;
            // Directive names of 150 characters or more are rejected with 0.
            if (di_len1 >= 150) return 0;


            string cx_pom1 = "#DIRCTX_" + xdir + "_BEGIN;";
            int cx_len1= cx_pom1.Length;


            // cx_len1 still holds the BEGIN tag's length, so a partial match that covers at least
            // the tag can be told apart from a full block match.
            cx_pom1= cx_pom1 + xval + "#DIRCTX_" + xdir + "_END;\0";

            int xstart= -1;
            int xend= -1;

            int xmaxpos =- 1;

            int di_len2 = xuser.Length;
            // The trailing '\0' ends the comparison loops at the end of the text, so a
            // partial match there never reads past it.
            string cx_pom2= xuser + "\0";

            // Example: xdir "A", xval "1" and xuser "x#DIRCTX_A_BEGIN;1#DIRCTX_A_END;" give a full
            // match at index 1, so the result is 2.
            for (int i= 0 ;  i < di_len2 ; i++ )
            {
                int j = 0;
                for (; cx_pom2[i + j] == cx_pom1[j] && cx_pom1[j] != '\0' ; j++)
                {
                }

                // The BEGIN tag matched. The position is recorded even when the value differs, and
                // later tags overwrite it.
                if (j >= cx_len1)
                {
                    xmaxpos = i;
                    if (cx_pom1[j] == '\0')
                        return (i+1);
                }
            }


            // No exact block exists, so the last BEGIN tag of this directive is used.
            if (xmaxpos >= 0)
                return (xmaxpos+1);

            // Second pass: looks for "#<xdir>" followed by '=' or '_'.
            cx_pom1  = $"#{xdir}";
                  
            cx_len1= cx_pom1.Length;
            cx_pom1 = cx_pom1 + $"\0";



            string cx1_pom1 = $"BEGIN;\0"; 

            for (int i= 0 ;  i < di_len2 ; i++ )
            {
                int j = 0;

                char ch = cx_pom2[i + j];
                while ((ch == cx_pom1[j]) && cx_pom1[j] != '\0' )
                    ch = cx_pom2[i + ++j];

                if (j == cx_len1)
                {
                    // A "#xdir=" found before any "#xdir_BEGIN;" is returned at once. After a
                    // BEGIN it is only remembered as a fallback.
                    if (ch == '=')
                    {
                        if (xend == -1)
                            return i + 1;

                        xstart = i;
                    }
                    else if (ch == '_')
                    {
                        // BEGIN or END
                        int ch_pos = i + j + 1;
                        j = 0;
                        ch = cx_pom2[ch_pos + (j)];
                        // Before a BEGIN, it looks for "BEGIN;" after the '_'. Once one is found,
                        // it switches to "END;" and returns the BEGIN tag's position when a
                        // matching END follows.
                        if (xend == -1)
                        {
                            while ( (ch == cx1_pom1[j]) && cx1_pom1[j] != '\0')
                                ch = cx_pom2[ch_pos + (++j)];
                            if (j == 6)
                            {
                                xend = i;
                                cx1_pom1 = $"END;\0";
                            }
                        }
                        else
                        {
                            while ((ch == cx1_pom1[j]) && cx1_pom1[j] != '\0')
                                ch = cx_pom2[ch_pos + (++j)];

                            if (j == 4)
                            {
                                return (xend + 1);
                            }
                        }
                    }
                }

            }

            // If there was no match at all, xstart is -1 and the result is 0. If a BEGIN had no
            // END, the result points at the last "#xdir=" after it, or is 0.
            return (xstart + 1);
        }


        // Return menuid directives in xuser together with configurator directives.
        public static string GetDirectiveContexts(string xuser)
        {
            // Copies every complete #DIRCTX_<name>_BEGIN;...#DIRCTX_<name>_END; block, every
            // #SETMENUID=...; and every #SETMENUID_END; in order, and drops all other text.
            // Incomplete blocks and directives with no closing ';' are skipped.
            if (xuser == null) return "";
            if (xuser == "") return "";

            // The trailing '\0' in each tag marks its end for the match loops, which stop once
            // they reach it.
            string contxt_b = $"#DIRCTX_\0";
            string contxt_e = $"_BEGIN;\0";
            string contxt_m_b = $"#SETMENUID=\0";
            string contxt_m_e = $"#SETMENUID_END;\0";

            string cx_pom2 = xuser;
            int len = xuser.Length;

            StringBuilder str = new StringBuilder(len);
            StringBuilder veb = new StringBuilder(200);
            StringBuilder start = new StringBuilder(200);

            int di =0;
            int dj =0;
            int j =0;

            for (int i= 0 ; i < len ; i++ )
            {
                j = 0;

                // Counts how many leading characters of "#DIRCTX_" match at i. A full match leaves
                // j on the '\0'.
                for ( di=i ; di < len && (contxt_b[j] != 0) && contxt_b[j] == cx_pom2[di]; j++, di++ ) ;



                if (contxt_b[j] == 0)
                {
                    bool end1 = false;

                    start.Length = 0; 
                    start.Append("#DIRCTX_");

                    int len_end = 0;
                    //search BEGIN;
                    for ( ; (di < len) && (len_end <= 150) ; di++ )
                    {
                        // Collects the name up to "_BEGIN;". Names of at most 150 characters are
                        // accepted.
                        j = 0;
                        for ( dj = di ; (contxt_e[j]!= 0 && dj < len) && contxt_e[j] == cx_pom2[dj]; j++, dj++ ) ;

                        if (contxt_e[j] == 0)
                            break;                            
                        len_end++;
                        start.Append(cx_pom2[di]);
                    }

                    // A BEGIN tag with a non-empty name was found. The closing tag is built from
                    // the same name, and everything up to it is appended to start.
                    if ((len_end > 0) && (di < len) && (contxt_e[j] == 0))
                    {
                        //search BEGIN;<xval>#DIRCTX_<xdir>_END;
                        veb.Length = 0; veb.Append(start); veb.Append("_END;\0");

                        for ( ; di < len ; di++ )
                        {
                            j= 0 ;
                            for ( dj = di ; (veb[j] != 0 && dj < len) && veb[j] == cx_pom2[dj]; j++, dj++ ) ;

                            if (veb[j] == 0)
                            {
                                end1 = true;
                                break;
                            }

                            start.Append(cx_pom2[di]);
                        }


        	            // Example: "ab#SETMENUID=5;x#DIRCTX_Q_BEGIN;v#DIRCTX_Q_END;z" yields
        	            // "#SETMENUID=5;#DIRCTX_Q_BEGIN;v#DIRCTX_Q_END;".
        	            if (end1) {
		                    str.Append(start);

                            
                            //very importnat!!! veb without zero			
                            StringBuilder oldveb = veb;
                            int oldveblen = oldveb.Length;
                            oldveb.Length = oldveblen - 1;
                            str.Append(veb);
                            veb = oldveb;
                            
                            // The loop's i++ adds one more, so scanning resumes just after the
                            // END tag.
                            i = dj - 1;
                        }
                    }
                }
                else
                {

                            // Not a #DIRCTX_ start, so the two menu tags are tried next.
                            j = 0;
                            for ( di=i ; (di < len) && (contxt_m_b[j] != 0) && contxt_m_b[j] == cx_pom2[di]; j++, di++ );

                    if (contxt_m_b[j] == 0)
                    {
                        //#setmenuid
                        //search ;
                        veb.Length = 0;  veb.Append("#SETMENUID=");

                        for ( ;(di < len) && (cx_pom2[di] != ';') ; di++ )
                            veb.Append(cx_pom2[di]);

                        // Setting i to the ';' makes the loop continue right after it. Without a
                        // ';', nothing is appended.
                        if (di < len && cx_pom2[di] == ';')
                        {
                            str.Append(veb); str.Append(';'); i = di;
                        }
                    }
                    else
                    {
                            j = 0;
                            for ( di=i ; (di < len) && (contxt_m_e[j] != 0) && contxt_m_e[j] == cx_pom2[di]; j++, di++ );

                        if (contxt_m_e[j] == 0)
                        {
                            str.Append("#SETMENUID_END;");
                            // The tag is 15 characters long; the loop's i++ supplies the last
                            // step.
                            i = i + 14;
                        }
                    }

                }

            }

            return str.ToString();
        }


        /// <summary>
        /// Lists entries of the directory in fpath that match any comma-separated mask and share a
        /// bit with attrib, where attrib 0 accepts all. Each entry is written as prefix, then fpath
        /// or dirfix, then the name and postfix, followed by separ. Directories are wrapped in '['
        /// and ']'. With subdir set, it recurses into every subdirectory.
        /// </summary>
        public static string FindFiles(string fpath, string mask, uint attrib, bool fullpath, string prefix, string postfix, string dirfix, string separ, bool subdir)
        {
            StringBuilder retval = new StringBuilder();

            // GetDirectoryName removes the last segment, so a path ending in '\' names that
            // directory itself. Recursive calls pass this form.
            var path = Path.GetDirectoryName(fpath);
            if (string.IsNullOrEmpty(path)) path = fpath;

            if (Directory.Exists(path))
            {

                DirectoryInfo di = new DirectoryInfo(path);
                // Each mask is queried separately, so an entry that matches several masks is
                // listed once for each.
                IEnumerable<FileSystemInfo> fi = from m in mask.SplitComma() from f in di.GetFileSystemInfos(m) select f;
                
                foreach (FileSystemInfo f in fi)
                {

                    if ( ((uint)f.Attributes & attrib) != 0 ||
                        attrib == 0 )
                    {
                        if (!subdir ||
                                subdir && !f.Name.EqualsOrdinal(".") && !f.Name.EqualsOrdinal(".."))
                        {


                            if ((f.Attributes & FileAttributes.Directory) != 0) retval.Append('[');

                            if (prefix != null) retval.Append(prefix);
                            // fpath is appended unchanged. dirfix grows by one directory name per
                            // recursion level, giving relative paths when fullpath is false.
                            if (fpath != null && fullpath) retval.Append(fpath);
                            if (dirfix != null && !fullpath) retval.Append(dirfix);
                            if (f.Name != null) retval.Append(f.Name);
                            if ((f.Attributes & FileAttributes.Directory) != 0) retval.Append("]");
                            if (postfix != null) retval.Append(postfix);
                            if (separ != null) retval.Append(separ);
                        }
                    }

                }



                if (subdir)
                {
                    DirectoryInfo[] dii = di.GetDirectories();

                    foreach (DirectoryInfo dd in dii)
                    {
                        // Subdirectories are listed by GetDirectories without the mask or
                        // attribute filter, so the recursion reaches every level.
                        retval.Append(FindFiles(dd.FullName + "\\", mask, attrib, fullpath, prefix, postfix, dirfix + dd.Name + "\\", separ, subdir));
                    }
                }
            }


            return retval.ToString();
        }



        /// <summary>
        /// Searches backward from the end bound toward xod for any of the first kolik patterns in
        /// xco. It returns the 1-based start of the first one found, or 0. Text between single
        /// quotes and between com1[o] and com2[o] delimiters is skipped. Unless kolikcom is
        /// negative, matches count only outside parentheses. wch1[i] and wch2[i], when non-empty,
        /// restrict the characters before and after match i.
        /// </summary>
        public static int C_possb(string xvcem, int xod, int xdo, bool xcase1, bool xcase2, string[] xco, string[] wch1, string[] wch2, int kolik, string[] com1, string[] com2, int kolikcom)
        {
            bool XBRACKET = true;

            if (!(xod > 0)) xod = 1;
            if (string.IsNullOrEmpty(xvcem)) return 0;
            int maxlen = Int32.MinValue;
            for (int i = 0; i < kolik; i++)
            {
                if (xco[i] == null) return 0;
                // An empty pattern matches at once at xod.
                if (xco[i] == "") return xod;
                maxlen = Math.Max(maxlen, xco[i].Length);
            }

            // A negative kolikcom means no delimiter pairs and also turns off parenthesis depth
            // checking.
            if (kolikcom < 0)
            {
                kolikcom = 0;
                XBRACKET = false;
            }

            for (int j = 0; j < kolikcom; j++)
            {
                if (string.IsNullOrEmpty(com1[j]) || string.IsNullOrEmpty(com2[j])) return 0;
            }


            var maxpos = xvcem.Length;
            if (xod > maxpos)
            {
                return 0;
            }

            // xdo limits where a match may start, not where it ends. The window is later extended
            // by the longest pattern's length.
            if ( (xdo >0) && ( maxpos > xdo ) )
                maxpos = xdo;

            if (maxpos < xod) return 0;
            int nvolen = 0;
            bool spec_char = false;
            int bracket_str = -1, bracket_to = -1;
            char[] com1_pom = null;


            // The window starts one character before xod, so the character before a match is
            // available for the wch1 test.
            int to = Math.Max(xod - 1 - 1, 0);
            int len = Math.Min(maxpos + maxlen, xvcem.Length);

            char[] char1 = (xvcem+"\0").ToCharArray(to, len - to + 1);
            char[] char1u;
            if (xcase1)
                char1u = char1;
            else
                char1u = (xvcem.ToUpperInvariant() + '\0').ToCharArray(to, len - to + 1);
            // maxpos is now the window index of the last allowed start position.
            maxpos = maxpos - to - 1;

            char1u[char1u.Length - 1] = '\0';

            while (maxpos >= 0)
            {
                // A '\0' at the scan position, including one inside the text, ends the search with
                // 0.
                if (char1u[maxpos] == '\0') return 0;

                // Inside a delimited section found while going backward: positions are skipped
                // until the matching opener com1 is seen. Scanning then continues normally at the
                // opener's position.
                if (bracket_str != -1)
                {
                    if (bracket_str != bracket_to)
                    {
                        bracket_to = bracket_str;
                        com1_pom = com1[bracket_str].ToCharArray();
                    }

                    int j;
                    for (j = 0; j < com1_pom.Length; j++)
                    {
                        if (char1u[j + maxpos] != com1_pom[j])
                        {
                            break;
                        }
                    }

                    if (j != com1_pom.Length)
                    {
                        maxpos = maxpos - 1;
                        continue;
                    }

                    bracket_str = -1;
                }


                // Each quote toggles the skip state. Positions inside quotes, and the quote where
                // skipping begins, are never tested.
                if (char1u[maxpos] == '\'')
                {
                    spec_char = !spec_char;
                }

                if (spec_char)
                {
                    maxpos = maxpos - 1;
                    continue;
                }

                // A closing delimiter com2[o] starting here begins a skipped section that ends at
                // com1[o].
                if (bracket_str == -1)
                {
                    for (int o = 0; o < kolikcom; o++)
                    {
                        char[] com2_pom = com2[o].ToCharArray();
                        int j;

                        for (j = 0; j < com2_pom.Length; j++)
                        {
                            if (char1u[j + maxpos] != com2_pom[j])
                            {
                                break;
                            }
                        }


                        if (j == com2_pom.Length)
                        {
                            maxpos = maxpos - 1;
                            bracket_str = o;
                            break;
                        }
                    }

                    if (bracket_str != -1)
                    {
                        continue;
                    }
                }

                // Going backward, each ')' raises the depth and each '(' lowers it. A negative
                // depth means the scan has left the enclosing group, so the search ends. Example:
                // in "a(b)c", searching for "b" finds nothing, because "b" lies at depth 1.
                if (nvolen < 0) return 0;

                if (nvolen == 0)
                {
                    for (int i = 0; i < kolik; i++)
                    {
                        char[] char2;
                        if (xcase2)
                            char2 = xco[i].ToCharArray();
                        else
                            char2 = xco[i].ToUpperInvariant().ToCharArray();
                        int j;
                        for (j = 0; j < char2.Length; j++)
                        {
                            if (char2[j] != char1u[j + maxpos])
                            {
                                break;
                            }
                        }

                        // Pattern i matches. If the wch sets are given, they are tested on the
                        // original-case text, not the uppercased copy.
                        if (j == char2.Length)
                        {
                            bool specif = true; // specifikace za retezcem

                            if (wch2[i] != null)
                            {
                                if (wch2[i] != "")
                                {
                                    if (wch2[i].Contains(char1[j + maxpos]) == false) specif = false;
                                }
                            }

                            if (specif)
                            {
                                // A match at window index 0 has no visible preceding character, so
                                // it is accepted without the wch1 test.
                                if ((!string.IsNullOrEmpty(wch1[i])) && maxpos > 0)
                                {
                                    if (wch1[i].Contains(char1[maxpos - 1]))
                                        return (maxpos + to + 1);

                                }
                                else
                                {
                                    return (maxpos + to + 1);
                                }
                            }
                        }
                    }
                }

                // Depth is updated after the pattern test, so a pattern starting with ')' or '('
                // is tested at the depth outside it.
                if (XBRACKET)
                {
                    if (char1u[maxpos] == '(')
                        nvolen = nvolen - 1;

                    if (char1u[maxpos] == ')')
                        nvolen = nvolen + 1;
                }

                maxpos = maxpos - 1;
            }

            return 0;
        }



        /// <summary>
        /// Replaces every match of pattern co in vcem using TaltatiaRegular, with Rozloz, Search_1
        /// and Nahrad_grupy. odkud receives the 1-based position of the first match, and zmena
        /// tells whether anything was replaced.
        /// </summary>
        public static string RegReplace(string vcem, string co, string cim, ref int odkud, out bool zmena)
        {
            TaltatiaRegular regs = new TaltatiaRegular();
            zmena = false;

            // With any null argument, the text comes back unchanged, zmena is false and odkud is
            // left as passed.
            if (vcem == null || co == null || cim == null)
                return vcem;

            regs.Rozloz(co);
            int pos = 1;
            regs.Settext(vcem);

            int delka;

            // Search_1 reports a 1-based start, with 0 or less meaning no match, and the match
            // length.
            regs.Search_1(pos, out pos, out delka);

            if (pos > 0)
            {
                odkud = pos;
                zmena = true;
                StringBuilder sb = new StringBuilder(vcem.Length + 256);
                string vst = vcem;
                // Each replacement is appended to the output, and the search restarts at the
                // beginning of the text after the match. Replacement text is therefore not
                // searched again.
                while (pos > 0)
                {
                    sb.Append(vst.Substring(0, pos-1));
                    string pnew_val = regs.Nahrad_grupy(cim);
                    sb.Append(pnew_val);

                    // The matched text is dropped and the remainder becomes the new search text.
                    // Positions therefore restart at 1 in the shortened text.
                    vst = vst.Substring(pos-1 + delka);
                    regs.Settext(vst);
                    pos = 1;
                    regs.Search_1(pos, out pos, out delka);
                }
                sb.Append(vst);
                return sb.ToString();
            }
            else
            {
                return vcem;
            }
        }

        /// <summary>
        /// Finds the first "#FILECHECK=XXXXXXXX;" placeholder in the file and overwrites its eight
        /// X's with a checksum derived from the file's bytes. It returns true only if a placeholder
        /// was found and written. Files already stamped no longer contain the literal X's, so they
        /// return false. I/O exceptions propagate, but the stream is closed.
        /// </summary>
        public static bool SetFileCheck(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            if (!File.Exists(filename)) return false;

            int bufer_len = 1024*32;
            FileStream fs = null;

            byte[] bufer = new byte[bufer_len];
            byte[] file_check = new byte[16];

            bool File_OK = false;


            // Each slot starts as 'X'. The eight placeholder X's fall into the eight slots once
            // each, so they cancel, and the checksum covers only the bytes outside the
            // placeholder.
            for (int i = 0; i < 8; i++)
                file_check[i] = (byte)'X';

            string File_check_str = "#FILECHECK=XXXXXXXX;";
            int File_check_str_Len = File_check_str.Length;
            int fc_pos = 0;
            int result = -1;
            int times = 0;

            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                int len;
                do
                {
                    len = fs.Read(bufer, 0, bufer_len);
                    for (int i = 0; i < len; i++)
                    {
                        if (result == -1)
                        {
                            // The match state survives across 32 KB blocks, so a marker split
                            // between reads is still found. A '#' on a mismatch restarts the match
                            // at position 1.
                            if (File_check_str[fc_pos] == bufer[i])
                            {
                                fc_pos++;

                                if (File_check_str_Len == fc_pos)
                                {
                                    // i is the ';' index. Subtracting 8 gives the file offset of
                                    // the first X. Example: a marker starting at offset 100 gives
                                    // ';' at 119 and a result of 111.
                                    result = times * bufer_len + i - 8;
                                }

                            }
                            else if (bufer[i] == '#')
                            {
                                // zacina kontrola
                                fc_pos = 1;
                            }
                            else
                            {
                                fc_pos = 0;
                            }
                        }

                        // The block size is a multiple of 8, so i % 8 equals the absolute file
                        // offset modulo 8.
                        file_check[i % 8] ^= bufer[i];

                    }
                    times++;
                } while (len == bufer_len);

                if (result >= 0)
                {
                    fs.Seek(result, SeekOrigin.Begin);

                    // Each byte is mapped into 0x40–0x7F and copied into both halves, so any
                    // 8-byte run of the 16 holds the values in rotated order.
                    for (int i = 0; i < 8; i++)
                        file_check[i] = file_check[i + 8] = (byte)((file_check[i] & 0x3F) | 0x40);

                    // Starting at index result & 7 writes file_check[offset % 8] at every file
                    // offset, matching the slot each byte was XORed into.
                    fs.Write(file_check, result & 7, 8);

                    File_OK = true;
                }

            }
            finally
            {
                if (fs != null) fs.Close();
            }


            return File_OK;
        }


        /// <summary>
        /// Tells whether vcem starts with co, after leading standard white characters are trimmed
        /// if xtrim is set. Comparison is exact when xcase is true and ignores case otherwise. An
        /// empty co always matches a non-null vcem.
        /// </summary>
        public static bool Shoda(string vcem, string co, bool xtrim, bool xcase)
        {
            if (vcem == null || co == null)
                return false;

            var retString = xtrim ? vcem.TrimStart(TaltatiaConstants.StandardWhiteChars) : vcem;

            if (retString.Length < co.Length)
                return false;
            
            if (retString.Length > co.Length)
                retString = retString.Substring(0, co.Length); 
            return string.Equals(retString, co, xcase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the file's last write time from local date/time fields. It returns false if the
        /// fields are invalid or the file cannot be updated.
        /// </summary>
        public static bool SetFileDateTime(string fname, int xyear, int xmonth, int xday, int xhour, int xmin, int xsec, int xms)
        {
            try
            {
                DateTime dt3 = DateTime.Now;
                // Offset from UTC computed from the current moment, not the given date. Example:
                // at +02:00, an input of 12:00 is stored as 10:00 UTC.
                TimeSpan br3 = dt3 - dt3.ToUniversalTime();
                DateTime dt4 = new DateTime(xyear, xmonth, xday, xhour, xmin, xsec, xms);
                dt4 = dt4 - br3;
                File.SetLastWriteTimeUtc(fname, dt4);
                return true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        //return 1901 lt_file_not_found
        public static bool GetFileDateTime(string fname, out int xyear, out int xmonth, out int xday, out int xhour, out int xmin, out int xsec, out int xms)
        {
            // Reads the last write time in UTC and shifts it by the current UTC offset into local
            // fields, the reverse of SetFileDateTime. ThreadAbortException is passed on.
            try
            {
                DateTime dt3 = DateTime.Now;
                TimeSpan br3 = dt3 - dt3.ToUniversalTime();
                DateTime dt4 = File.GetLastWriteTimeUtc(fname);
                dt4 = dt4 + br3;
                xyear = dt4.Year;
                xmonth = dt4.Month;
                xday = dt4.Day;
                xhour = dt4.Hour;
                xmin = dt4.Minute;
                xsec = dt4.Second;
                xms = dt4.Millisecond;

                return true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                // Any other exception fills fixed default fields and returns false.
                xyear = 1901;
                xmonth = 1;
                xday = 1;
                xhour = 0;
                xmin = 0;
                xsec = 0;
                xms = 0;
                return false;
            }
        }


        /// <summary>
        /// Convenience overload that discards the translated bytes.
        /// </summary>
        public static string Set_code_page(string xsrc, int transf, bool undo)
        {
            
            byte[] retByteArray;
            return Set_code_page(xsrc, transf, undo, out retByteArray);
        }

        /// <summary>
        /// Translates a string byte by byte through the Windows-1250 table chosen by transf and
        /// undo, and returns both the bytes and their 1250 decoding. A negative transf flips undo.
        /// Unknown codes return the input unchanged. Text between paired "~~" markers is copied
        /// untranslated, and the markers are removed.
        /// </summary>
        public static string Set_code_page(string xsrc, int transf, bool undo, out byte[] retByteArray)
        {
            retByteArray = [];
            if (string.IsNullOrEmpty(xsrc)) return xsrc;

            if (transf < 0)
            {
                undo = !undo;
                transf = 0 - transf;
            }


            IReadOnlyList<byte> tt_ss1250t852;
            if (undo)
            {
                tt_ss1250t852 = transf switch {
                    852 => TaltatiaConstants.EncodingUndo1250To852,
                    1250 => TaltatiaConstants.EncodingUndo852To1250,
                    88592 => TaltatiaConstants.EncodingUndo1250ToIso88592,
                    0 => TaltatiaConstants.EncodingUndo1250To0,
                    895 => TaltatiaConstants.EncodingUndoKamenTo1250,
                    1 => TaltatiaConstants.EncodingUndoKoiTo1250,
                    2 => TaltatiaConstants.EncodingUndoMacTo1250,
                    _ => null
                };
            }
            else
            {
                tt_ss1250t852 = transf switch
                {
                    852 => TaltatiaConstants.Encoding1250To852,
                    1250 => TaltatiaConstants.Encoding852To1250,
                    88592 => TaltatiaConstants.Encoding1250ToIso88592,
                    0 => TaltatiaConstants.Encoding1250To0,
                    895 => TaltatiaConstants.EncodingKamenTo1250,
                    1 => TaltatiaConstants.EncodingKoiTo1250,
                    2 => TaltatiaConstants.EncodingMacTo1250,
                    _ => null
                };
            }

            if (tt_ss1250t852 == null)
                return xsrc;

            List<int> endsIndex = new System.Collections.Generic.List<int>();
            char[] qqq = null;


            // Strips each "~~" pair and records where it stood in the stripped text. Example:
            // "a~~b~~c" becomes "abc" with marks at 1 and 2, so only 'b' is left raw.
            if (xsrc.ContainsChar('~'))
            {
                qqq = xsrc.ToCharArray();
    
                int len1 = qqq.Length;
                StringBuilder sb = new StringBuilder(len1);
                char ch1 = (len1 > 0) ? qqq[0] : (char)1;
                int posfix = 0;

                for (int i2 = 0; i2 < len1; i2++)
                {
                    char ch = ch1;

                    int i2Plus1 = i2 + 1;
                    ch1 = (i2Plus1 < len1) ? qqq[i2Plus1] : (char)1;

                    if (ch == '~' && ch1 == '~' )
                    {
                        endsIndex.Add(posfix);

                        i2 = i2 + 1;

                        i2Plus1 = i2Plus1 + 1;
                        ch1 = (i2Plus1 < len1) ? qqq[i2Plus1] : (char)1;


                    }
                    else
                    {
                        sb.Append(ch);
                        posfix++;

                    }

                }
                
                xsrc = sb.ToString();

            }


            int hhh = endsIndex.Count;


            // Windows-1250 is single-byte, so byte index i2 equals the character index in the
            // stripped text.
            var retByteArray1 = EncodingExtensions.Encoding1250.GetBytes(xsrc);

            int outLen = retByteArray1.Length;


            byte[] pomArray = new byte[outLen];


            bool raw = false;

            int i3 = 1;

            int posIndex = hhh > 0 ? endsIndex[0] : int.MaxValue;

            int pos= 0;


            for (int i2 = 0; i2 < outLen; i2++)
            {

                // Each mark reached toggles raw mode. pos follows the position in the original
                // character array, stepping 2 past each marker pair, so raw bytes are re-encoded
                // from the unstripped text.
                while (i2 >= posIndex)
                {
                    raw = !raw;

                    if (i3 >= hhh)
                    {
                        posIndex = int.MaxValue;
                        break;

                    }
                    posIndex = endsIndex[i3];
                    
                    i3++; 
                    
                    pos = pos+2;
                }




                if (raw == false)
                {
                    pomArray[i2] = tt_ss1250t852[(retByteArray1[i2])];
                    pos++;
                }
                else
                {
                    pomArray [i2] = EncodingExtensions.Encoding1250.GetBytes (qqq, pos, 1)[0];

                    pos++;
                }

            }
            xsrc = new string(EncodingExtensions.Encoding1250.GetChars(pomArray));

            retByteArray = pomArray;
            return xsrc;
        }

        /// <summary>
        /// Maps a target code to the table and direction passed to Set_code_page. 1250 returns the
        /// text unchanged, and any unlisted code uses table 0 in the forward direction.
        /// </summary>
        public static void CodePage(int cp_target, ref string retezec)
        {
            string ret = cp_target switch
            {
                1250 => retezec,
                852 => Set_code_page(retezec, 852, false),
                895 => Set_code_page(retezec, 895, true),
                -895=> Set_code_page(retezec, 895, false),
                88592 => Set_code_page(retezec, 88592, false),
                -88592 => Set_code_page(retezec, 88592, true),
                -2 => Set_code_page(retezec, 2, false),
                2 => Set_code_page(retezec, 2, true),
                -1 => Set_code_page(retezec, 1, false),
                1 => Set_code_page(retezec, 1, true),
                -852 => Set_code_page(retezec, 1250, false),
                _ => Set_code_page(retezec, 0, false)
            };

            retezec = ret;
        }


        /// <summary>
        /// Outside '|'-delimited sections, xtyp 1 turns '\' into '#', and xtyp 2 turns '\' and '#'
        /// into '$'. Other xtyp values change nothing. Example: xtyp 1 on "a\|b\|c" gives
        /// "a#|b\|c".
        /// </summary>
        public static void BackSlashToSharpSubstitute(ref string xsub, int xtyp)
        {
            if (xsub == null) return;
            char[] chararr = xsub.ToCharArray();
            int max = xsub.Length;
            bool zavorky = true;
            bool c = false;
            for (int i = 0; i < max; i++)
            {
                // Each '|' toggles the protected state, and '|' itself is never replaced.
                if (chararr[i] == '|')
                {
                    zavorky = !zavorky;
                }
                else if (xtyp == 1)
                {
                    if (zavorky && chararr[i] == '\\')
                    {
                        chararr[i] = '#';
                        c = true;
                    }
                }
                else if (xtyp == 2)
                {
                    if (zavorky && (chararr[i] == '\\' || chararr[i] == '#'))
                    {
                        chararr[i] = '$';
                        c = true;
                    }
                }
            }
            
            if (c)
                xsub = new string(chararr);
        }
        
        /// <summary>
        /// Compares the write times of two files and returns -1, 0 or 1. It returns 0 when file1 is
        /// missing, even if both are missing, and 1 when only file2 is missing. Differences within
        /// 2 seconds of 0, 1 or 2 hours count as equal.
        /// </summary>
        public static int CompareFileTs(string file1, string file2)
        {

            if (string.IsNullOrEmpty(file1) || !File.Exists(file1)) return 0; //"file1 not exists"
            if (string.IsNullOrEmpty(file2) || !File.Exists(file2)) return 1; //"file2 not exists"
            DateTime dt1 = DateTime.Now;
            TimeSpan br1 = dt1 - dt1.ToUniversalTime();

            DateTime dt2 = File.GetLastWriteTimeUtc(file1);
            DateTime dt3 = dt2 + br1;

            dt2 = File.GetLastWriteTimeUtc(file2);
            DateTime dt4 = dt2 + br1;

            TimeSpan diff2 = dt3 - dt4;

            int oneHour = 3600;

            double diffSec = Math.Abs(diff2.TotalSeconds);
            // The same offset is added to both times, so it cancels in diff2; only the UTC
            // difference matters.
            if (diffSec <= 2)
                return 0; //2 sec
            if (diffSec >= (oneHour - 2) && diffSec <= oneHour + 2)
                return 0;

            if (diffSec >= (2 * oneHour - 2) && diffSec <= 2 * oneHour + 2)
                return 0;
            
            // Example: file1 10 seconds newer gives 1, while a difference of 3601 seconds gives 0.
            return Math.Sign(diff2.TotalSeconds);
        }

        public static string Dekoduj(string text)
        {

            return TaltatiaData.SetNormalHash(text);
        }

        /// <summary>
        /// Builds lowercase hex digits, most significant first, by prepending. 48 is '0', and 87 +
        /// 10 is 'a'. Zero and negative numbers produce no digits before the "0" fill.
        /// </summary>
        public static string Dec2hex(int cislo)
        {
            string retval = "";
            while (cislo > 0)
            {
                int a = cislo.PBMod(16);
                if (a < 10)
                    retval = (a + 48).PBCharStr() + retval;

                else
                    retval = (a + 87).PBCharStr() + retval;

                cislo /= 16;
            }

            // Example: 255 gives "ff" before the fill, which pads toward 8 characters.
            return "0".PBFill(8 - retval.PBLen()) + retval;


        }

        /// <summary>
        /// Reads hex digits of either case from the last character backward, weighting each by a
        /// growing power of 16. Example: "1A" gives 10 + 1 × 16 = 26.
        /// </summary>
        public static int Hex2dec(string x_cislo)
        {
            int retval = 0;
            int xlen = x_cislo.PBLen();
            int pow = 1;
            for (int i = xlen; i >= 1; i--)
            {
                char ch = x_cislo.MidChar(i);
                if (ch >= '0' && ch <= '9')
                    retval = retval + ((ch - 48) * pow);
                else if (ch >= 'a' && ch <= 'f')
                    retval = retval + ((ch - 'a' + 10) * pow);
                else if (ch >= 'A' && ch <= 'F')
                    retval = retval + ((ch - 'A' + 10) * pow);
                else
                {
                    // Any non-hex character makes the whole result 0.
                    retval = 0;
                    break; // Exit For
                }

                pow = pow * 16;

            }

            return retval;
        }


        /// <summary>
        /// Sorts str in place on 1-based indexes with an exchange sort, using the StringOp
        /// comparison. str2 is swapped in step so each pair stays aligned.
        /// </summary>
        public static void Sort2Arrays(PBArray<string> str, PBArray<string> str2)
        {
            int i = 0;
            int k = 0;
            int l = 0;


            k = str.Count;
            l = str2.Count;


            // Fills str2 with "" up to str's count, so every swap has a partner.
            for (i = l + 1; i <= k; i++)
            {
                str2[i] = "";
            }


            for (i = 1; i <= k - 1; i++)
            {
                for (int j = i + 1; j <= k; j++)
                {
                    if ((StringOp)str[i] > str[j])
                    {
                        string StrTmp = str[i];

                        str[i] = str[j];
                        str[j] = StrTmp;
                        StrTmp = str2[i];
                        str2[i] = str2[j];
                        str2[j] = StrTmp;
                    }
                }
            }
        }



        public static string Zakoduj(string text)
        {
            return TaltatiaData.GetNormalHash(text);
        }


        /// <summary>
        /// Builds "SHA:" plus the TaltatiaEncryption.GetHash result. The password is trimmed and
        /// uppercased, and the second argument is "user:" plus the trimmed, lowercased id. The
        /// password is therefore case-insensitive. An empty id or password gives "".
        /// </summary>
        public static string GetUserPasswordHash(string id_uzivatele, string pwd)
        {
            if (string.IsNullOrEmpty(id_uzivatele)) return "";
            if (string.IsNullOrEmpty(pwd)) return "";
            return "SHA:" + TaltatiaEncryption.GetHash(pwd.PBTrim().PBUpper(), "user:" + id_uzivatele.PBTrim().PBLower());
        }


        /// <summary>
        /// Accepts only stored values with the "SHA:" prefix. It recomputes the hash for the given
        /// id and compares it ignoring case.
        /// </summary>
        public static bool CheckUserPasswordHash(string pwd, string usersHeslo, string id_uzivatele)
        {
            if (string.IsNullOrEmpty(pwd)) return false;
            
            if (usersHeslo.StartsWithOrdinal("SHA:"))
            {
                string hashPwd = GetUserPasswordHash(id_uzivatele, pwd);
                if (hashPwd.EqualsIgnoreCase(usersHeslo))
                    return true;
                // Each failed match waits 100 ms before returning false.
                TaltatiaThread.Sleep(100);
                return false;
            }
            
            return false;
        }


    }
}
