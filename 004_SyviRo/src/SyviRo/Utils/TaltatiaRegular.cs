using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;


namespace SyviRo.Utils {
    /// <summary>
    /// Search_1 leaves its path and match positions in these fields, and Nahrad_grupy reads them
    /// there until the next search.
    /// </summary>
    public class TaltatiaRegular: ITranslateString {
        /// <summary>
        /// Indexed by group number minus one; holds the entry indices of each group's opening and
        /// closing markers, so a pattern can have at most 100 groups.
        /// </summary>
        public TaltatiaRegular.str_zavorky[] zavorky = new TaltatiaRegular.str_zavorky[100];
        /// <summary>
        /// Compiled entries in pattern order; a pattern yielding more than 100 entries runs past
        /// the array and throws IndexOutOfRangeException.
        /// </summary>
        public TaltatiaRegular.str_nahrady[] nahrady = new TaltatiaRegular.str_nahrady[100];
        /// <summary>
        /// Search path: indices of matched entries, from the first at slot 0 up to slot cesta_idx.
        /// </summary>
        public int[] cesta = new int[100];
        /// <summary>
        /// -1 means the path is empty.
        /// </summary>
        public int cesta_idx = -1;
        /// <summary>
        /// Entry count, or -1 for a null or empty pattern, in which case Search_1 reports no match.
        /// </summary>
        public int cnt_nahrady = -1;
        /// <summary>
        /// Last compiled pattern; Rozloz returns early when given the same text again.
        /// </summary>
        public string old_co = null;
        public string txt = null;
        /// <summary>
        /// Upper-cased txt plus a trailing '\0'; that extra slot lets lookahead at position + 1
        /// read something at the end of the text.
        /// </summary>
        public char[] txtArr = null;
        public string CimNahradit = null;
        public string Co = null;

        /// <summary>
        /// Leaves cnt_nahrady at -1 until Rozloz is called.
        /// </summary>
        public TaltatiaRegular() {
        }

        /// <summary>
        /// Compiles the pattern at once; cim is the replacement template that Translate expands.
        /// </summary>
        public TaltatiaRegular(string co, string cim) {
            this.Rozloz(co);
            this.CimNahradit = cim;
        }

        /// <summary>
        /// Stores the pending item as entry index unless typ is ' ', which means nothing is
        /// pending. Returns 1 when written and 0 otherwise; callers advance the entry counter only
        /// on 1. Writing clears nic and opakovat, so modifiers must be set after the entry exists.
        /// The upper-cased value and its first char serve the case-insensitive tests in Search_1.
        /// </summary>
        private short Zapis(int index, string hodnota, int grupa, char typ, string token) {
            if (typ == ' ')
                return 0;
            this.nahrady[index].grupa = grupa;
            this.nahrady[index].typ = typ;
            this.nahrady[index].nic = false;
            this.nahrady[index].opakovat = false;
            this.nahrady[index].token = StringObjectUnificator.InternString(token);
            this.nahrady[index].hodnota = StringObjectUnificator.InternString(hodnota);
            string str = hodnota.ToUpperInvariant();
            this.nahrady[index].hodnotaStart = StringExtensions.FirstChar(str);
            this.nahrady[index].hodnotaUpper = StringObjectUnificator.InternString(str);
            return 1;
        }
        /// <summary>
        /// Increments the last two digits of a token and keeps them zero-padded, so "0102" becomes
        /// "0103". A token holds one two-digit counter per group nesting level, so only the
        /// innermost level advances.
        /// </summary>
        private void Zvys(ref string token) {
            int result;
            int.TryParse(StringExtensions.PBRight(token, 2), NumberStyles.None, (IFormatProvider)CultureInfo.InvariantCulture, out result);
            token = StringExtensions.PBLeft(token, checked(token.Length - 2)) + checked(++result).ToString("00", (IFormatProvider)CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With '&gt;' it returns the entry to try after this one matches. That is the first later
        /// entry whose token is the same length and ordinally greater (the next item on the same
        /// level), or shorter (the item after the enclosing group), or longer only when this entry
        /// opens a group (its first inner item). With '=' it returns the very next entry only if
        /// its token is identical, which makes it an alternative. 0 means none; entry 0 is never a
        /// real result, because results always lie after index.
        /// </summary>
        private short Hledej(int index, char oper) {
            string token = this.nahrady[index].token;
            int length1 = token.Length;
            int index1 = 0;
            bool flag1 = false;
            // A group opener's value is "G(n"; MidChar is 1-based, so char 2 is the bracket.
            bool flag2 = this.nahrady[index].typ == 'G' && StringExtensions.MidChar(this.nahrady[index].hodnota, 2) == '(';
            if (oper == '=') {
                if (index < this.cnt_nahrady - 1) {
                    index1 = checked(index + 1);
                    flag1 = this.nahrady[index1].token == token;
                }
            } else {
                for (int index2 = checked(index + 1); index2 < this.cnt_nahrady; ++index2) {
                    string token2 = this.nahrady[index2].token;
                    int length2 = token2.Length;
                    if (length2 == length1) {
                        // Example: after "0102", the entry "0103" qualifies, while "0102" (an
                        // alternative) and "0101" are passed over.
                        if (string.CompareOrdinal(token2, token) > 0) {
                            index1 = index2;
                            flag1 = true;
                            break;
                        }
                    } else if (length2 > length1) {
                        if (flag2) {
                            index1 = index2;
                            flag1 = true;
                            break;
                        }
                    } else {
                        index1 = index2;
                        flag1 = true;
                        break;
                    }
                }
            }
            if (!flag1)
                index1 = 0;
            return checked((short)index1);
        }
        
        /// <summary>
        /// A zero-based, bounds-checked read that returns '\0' outside the string, so Nahrad_grupy
        /// can look past a trailing backslash without throwing.
        /// </summary>
        private char CharAtIndex(string s, int index) {
            if (index >= 0 && s != null && index < s.Length)
                return s[index];
            else
                return '\0';
        }

        /// <summary>
        /// Compiles the pattern in one left-to-right pass, then links each entry to its successor
        /// and alternative. Entry types are 'K' literal text, 'X' any char, 'V' char class, 'N'
        /// negated class, 'W' whitespace, '^' start of text, and 'G' group open or close marker.
        /// Plain characters pile up in a pending literal, which each operator flushes before
        /// acting.
        /// </summary>
        public void Rozloz(string co) {
            this.Co = co;
            if (co == null) {
                this.cnt_nahrady = -1;
            } else {
                // Skipping a repeat compile keeps the existing entries and links valid.
                if (this.old_co != null && this.old_co == co)
                    return;
                this.old_co = co;
                int index1;
                // Clears the strings of the previously compiled entries up to the old count; Zapis
                // rewrites the other fields of each new entry.
                for (index1 = 0; index1 < this.cnt_nahrady; ++index1) {
                    this.nahrady[index1].hodnota = null;
                    this.nahrady[index1].hodnotaUpper = null;
                    this.nahrady[index1].hodnotaStart = '\0';
                    this.nahrady[index1].token = null;
                    this.zavorky[index1].prvni = 0;
                    this.zavorky[index1].posledni = 0;
                }
                int length = co.Length;
                if (co.Length == 0) {
                    this.cnt_nahrady = -1;
                } else {
                    // str1 is the pending text and ch1 its entry type (' ' for none); token is the
                    // ordering token, num1 the next entry index, num2 the group new entries belong
                    // to (0 at top level), and num3 the running group counter. flag1 follows a
                    // backslash, flag2 follows '|', flag3 means inside [ ], flag4 marks [^, flag5
                    // follows '-' inside [ ], and flag6 marks the first char after '['.
                    string str1 = "";
                    string token = "01";
                    char ch1 = ' ';
                    int p = 1;
                    int num1 = 0;
                    int num2 = 0;
                    int num3 = 0;
                    bool flag1 = false;
                    bool flag2 = false;
                    bool flag3 = false;
                    bool flag4 = false;
                    bool flag5 = false;
                    bool flag6 = false;
                    while (true) {
                        // p is 1-based for MidChar, so length + 1 means the whole pattern has been
                        // read and only the pending item remains to flush.
                        if (p == length + 1) {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0)
                                ++num1;
                            break;
                        }
                        char ch2 = char.ToUpperInvariant(StringExtensions.MidChar(co, p++));
                        // Escaped char: N, R, T and V become control characters, and any other
                        // char, S and U included, is kept as is, so \. or \( stand for those
                        // characters. It joins str1, which inside brackets is the class text.
                        if (flag1) {
                            flag1 = false;
                            switch (ch2) {
                                case 'N':
                                    ch2 = '\n';
                                    break;
                                case 'R':
                                    ch2 = '\r';
                                    break;
                                case 'S':
                                    break;
                                case 'T':
                                    ch2 = '\t';
                                    break;
                                case 'U':
                                    break;
                                case 'V':
                                    ch2 = '\v';
                                    break;
                            }
                            str1 += ch2.ToString();
                            if (ch1 == ' ')
                                ch1 = 'K';
                        } else if (ch2 == '\\') {
                            flag1 = true;
                        } else if (ch2 == '.') {
                            // This flush step recurs below: after a write the token advances
                            // unless flag2 shows the entry followed '|', which leaves it on the
                            // token copied from the entry before the bar.
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                                if (!flag2)
                                    this.Zvys(ref token);
                            }
                            flag2 = false;
                            str1 = "";
                            ch1 = ' ';
                            this.Zapis(num1, str1, num2, 'X', token);
                            ++num1;
                            this.Zvys(ref token);
                        } else if (ch2 == '[') {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                                if (!flag2)
                                    this.Zvys(ref token);
                            }
                            flag2 = false;
                            flag6 = true;
                            flag3 = true;
                            str1 = "";
                            ch1 = ' ';
                        } else if (flag3) {
                            // ']' writes the collected characters as 'N' after [^, otherwise as
                            // 'V'. A ']' right after '[' closes an empty class, because it is
                            // tested before flag6.
                            if (ch2 == ']') {
                                ch1 = flag4 ? 'N' : 'V';
                                if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                    ++num1;
                                    if (!flag2)
                                        this.Zvys(ref token);
                                }
                                flag2 = false;
                                flag3 = false;
                                flag4 = false;
                                flag6 = false;
                                str1 = "";
                                ch1 = ' ';
                            } else if (flag6) {
                                flag6 = false;
                                if (ch2 == '^')
                                    flag4 = true;
                                else
                                    str1 += ch2.ToString();
                            } else if (ch2 == '-') {
                                flag5 = true;
                            } else if (flag5) {
                                flag5 = false;
                                char c1 = StringExtensions.LastChar(str1);
                                for (char c2 = c1; c2 <= ch2; ++c2)
                                    str1 += c2.ToString();
                            } else {
                                // A space in a class also admits the no-break space U+00A0.
                                str1 += ch2.ToString();
                                if (ch2 == ' ')
                                    str1 += "\u00A0";
                            }
                        } else if (ch2 == '-' || ch2 == '^' || ch2 == '~' || ch2 == '`') {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                                if (!flag2)
                                    this.Zvys(ref token);
                            }
                            flag2 = false;
                            str1 = "";
                            char ch3;
                            switch (ch2) {
                                case '-':
                                    ch3 = 'K';
                                    break;
                                case '^':
                                    ch3 = ch2;
                                    break;
                                default:
                                    ch3 = 'W';
                                    break;
                            }

                            char typ = ch3;
                            this.Zapis(num1, str1, num2, typ, token);
                            if (typ == 'W') {
                                this.nahrady[num1].nic = ch2 == '`';
                                this.nahrady[num1].opakovat = true;
                            }

                            ++num1;
                            this.Zvys(ref token);
                            ch1 = ' ';
                        } else if (ch2 == '(') {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                                if (!flag2)
                                    this.Zvys(ref token);
                            }
                            flag2 = false;
                            str1 = "";
                            ch1 = ' ';
                            num3 = checked(num3 + 1);
                            num2 = num3;
                            this.zavorky[num2 - 1].prvni = num1;
                            string str2 = "G(" + num2.ToString();
                            this.Zapis(num1, str2, num2, 'G', token);
                            ++num1;
                            token += "01";
                        } else if (ch2 == ')') {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0)
                                ++num1;
                            flag2 = false;
                            str1 = "";
                            ch1 = ' ';
                            token = StringExtensions.PBLeft(token, checked(token.Length - 2));
                            this.zavorky[num2 - 1].posledni = num1;
                            string str3 = "G)" + num2.ToString();
                            this.Zapis(num1, str3, num2, 'G', token);
                            ++num1;
                            this.Zvys(ref token);
                            // Finds the enclosing group by walking entries backward and collecting
                            // closed groups as ";G(n;" keys; the first opener not among them is
                            // still open. The semicolons keep group 1 apart from group 12. For
                            // "(A(B))" after the inner ')': G)2 adds ";G(2;", G(2 is passed over,
                            // G(1 is unmatched, so num2 becomes 1. With no open group, num2 goes
                            // back to 0.
                            StringBuilder stringBuilder = new StringBuilder(";");
                            int i = num1 - 1;
                            bool flag7 = false;
                            while (i >= 0) {
                                if (this.nahrady[i].typ == 'G') {
                                    string hodnota = this.nahrady[i].hodnota;
                                    if (hodnota[1] == ')') {
                                        stringBuilder.Append("G(");
                                        stringBuilder.Append(StringExtensions.PBMid(hodnota, 3));
                                        stringBuilder.Append(";");
                                    } else if (!stringBuilder.ToString().Contains((";" + hodnota + ";"))) {
                                        flag7 = true;
                                        break;
                                    }
                                }

                                checked {
                                    --i;
                                }
                            }

                            num2 = flag7 ? this.nahrady[i].grupa : 0;
                        } else if (ch2 == '+' || ch2 == '*') {
                            int index;
                            // '+' or '*' applies to the item just flushed. If text is still
                            // pending (ch1 != ' '), it is flushed first and the operator applies
                            // to that entry. After a group, nic is set on the group's '(' item so
                            // that the whole group can be skipped.
                            if (ch1 != ' ') {
                                if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                    ++num1;
                                    this.Zvys(ref token);
                                }
                                str1 = "";
                                ch1 = ' ';
                            }
                            if (num1 <= 0) {
                                index = num1;
                            } else {
                                int num15 = num1;
                                index = checked(num15 - 1);
                            }

                            // opakovat goes on the last entry, which for a group is its closer,
                            // while nic goes on the opener, because Search_1 skips a group from
                            // opener to closer. Example: "AB*" makes the whole literal "AB"
                            // optional and repeatable, not just B.
                            this.nahrady[index].opakovat = true;
                            if (this.nahrady[index].typ == 'G')
                                index = this.zavorky[this.nahrady[index].grupa - 1].prvni;
                            this.nahrady[index].nic = ch2 == '*';
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                                this.Zvys(ref token);
                            }
                            flag2 = false;
                            str1 = "";
                            ch1 = ' ';
                        } else if (ch2 == '|' || ch2 == '?') {
                            if (this.Zapis(num1, str1, num2, ch1, token) != 0) {
                                ++num1;
                            }
                            str1 = "";
                            ch1 = ' ';
                            token = this.nahrady[checked(num1 - 1)].token;
                            if (ch2 == '?') {
                                if (this.Zapis(num1, str1, num2, 'K', token) != 0) {
                                    ++num1;
                                    this.Zvys(ref token);
                                }
                            } else {
                                flag2 = true;
                            }
                        } else {
                            ch1 = 'K';
                            str1 += ch2.ToString();
                        }
                    }

                    // Links are built only once all entries exist, because Hledej scans forward up
                    // to cnt_nahrady.
                    this.cnt_nahrady = num1;
                    int num16 = 0;
                    while (num16 < this.cnt_nahrady) {
                        this.nahrady[num16].dalsi_vyssi = this.Hledej(num16, '>');
                        this.nahrady[num16].dalsi_stejny = this.Hledej(num16, '=');
                        checked {
                            ++num16;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// txt keeps the original case for Nahrad_grupy; txtArr is the upper-cased copy with a '\0'
        /// terminator. ToUpperInvariant maps char for char, so indices line up. Null or empty text
        /// becomes a single space plus '\0'. Always returns 1.
        /// </summary>
        public short Settext(string text) {
            this.txt = text;
            this.txtArr = string.IsNullOrEmpty(text) ? (new char[]{' ', '\0'}) : (this.txt.ToUpperInvariant() + "\0").ToCharArray();
            return 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int Vynechat(int pozice) {
            int num1 = pozice;
            char ch = this.txtArr[pozice];
            switch (ch) {
                case '-':
                    ch = this.txtArr[checked(pozice + 1)];
                    if (ch == '-') {
                        int num2 = checked(StringExtensions.PBPos(this.txt, "\r\n", pozice + 2) - 1);
                        num1 = num2 == -1 ? checked(this.txtArr.Length - 1) : checked(num2 + 2);
                    }

                    break;
                case '/':
                    ch = this.txtArr[checked(pozice + 1)];
                    if (ch == '/') {
                        int num3 = checked(StringExtensions.PBPos(this.txt, "\r\n", pozice + 2) - 1);
                        num1 = num3 == -1 ? checked(this.txtArr.Length - 1) : checked(num3 + 2);
                    } else if (ch == '*') {
                        int num4 = checked(StringExtensions.PBPos(this.txt, "*/", pozice + 2) - 1);
                        num1 = num4 == -1 ? checked(this.txtArr.Length - 1) : checked(num4 + 2);
                    }

                    break;
                case '%':
                    ch = this.txtArr[checked(pozice + 1)];
                    if (ch == '%') {
                        int num5 = checked(StringExtensions.PBPos(this.txt, "\r\n", pozice + 2) - 1);
                        num1 = num5 == -1 ? checked(this.txtArr.Length - 1) : checked(num5 + 2);
                    }

                    break;
            }

            return num1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int Vynechat_text(int pozice) {
            int length = this.txt.Length;
            int num1 = checked(pozice + 1);
            while (true) {
                int num2 = checked(StringExtensions.PBPos(this.txt, "'", num1 + 1) - 1);
                if (num2 == -1)
                    return length;

                int num3 = 1;
                // Counts a run of adjacent apostrophes. An odd run ends the literal, and num1 - 1
                // is its last quote; an even run is all escapes, so the search resumes after it.
                while (this.txtArr[checked(++num2)] == '\'') {
                    if (num2 >= length)
                        return length;
                    checked {
                        ++num3;
                    }
                }

                num1 = num2;
                if (num3 % 2 != 0)
                    return checked(num1 - 1);
            }
        }

        /// <summary>
        /// Finds the first match at or after the 1-based poc_pozice and returns its 1-based start
        /// and length, or 0 and 0. A matched entry is pushed on cesta with its start in pozice, and
        /// the walk moves to dalsi_vyssi. On failure it tries dalsi_stejny, then repeats the top
        /// entry if it may repeat, else pops it and rewinds. With an empty path the start moves on.
        /// Reaching the pattern end gives a match, which the walk then tries to lengthen.
        /// </summary>
        public void Search_1(int poc_pozice, out int vysl_pozice, out int vysl_delka) {
            int length = checked(this.txtArr.Length - 1);
            if (poc_pozice < 1)
                poc_pozice = 1;
            int num1 = checked(poc_pozice - 1);
            int num2 = checked(poc_pozice - 1);
            this.cesta_idx = -1;
            // A start past the text, or no compiled pattern, gives no match with an empty path.
            if (num2 >= length || this.cnt_nahrady == -1) {
                vysl_pozice = 0;
                vysl_delka = 0;
            } else {
                // num1 is the 0-based start of the current attempt and num2 the scan position. h3
                // saves the apostrophe count per path slot and h4 the parenthesis depth an 'X'
                // reached there; h5, indexed by entry, records which skippable entries have used
                // their skip. flag1 means the entry is being repeated, flag2 that it matched,
                // flag3 that a full match exists, and flag4 that it was skipped; h2 keeps the path
                // depth of the first full match.
                char ch1 = '\0';
                int num3 = 0;
                int h2 = 0;
                int num7;
                int[] h3 = new int[100];
                int[] h4 = new int[100];
                bool[] h5 = new bool[100];
                bool flag1 = false;
                bool flag2 = false;
                bool flag3 = false;
                bool flag4 = false;
                int num4 = 0;
                int apostrofy = 0;
                int index2;
                for (index2 = 0; index2 < this.cnt_nahrady; ++index2) {
                    h3[index2] = 0;
                    h4[index2] = 0;
                    h5[index2] = false;
                }

                while (true) {
                    char typ = this.nahrady[num4].typ;
                    int num5;
                    // Comments are skipped before every entry, so they never take part in a match.
                    do {
                        num5 = num2;
                        num2 = this.Vynechat(num5);
                    } while (num2 > num5);

                    int num6 = num2;
                    string hodnotaUpper = this.nahrady[num4].hodnotaUpper;
                    char ch2;
                    switch (typ) {
                        // Group markers match without consuming text.
                        case 'G':
                            num3 = 0;
                            ch1 = this.txtArr[num2];
                            flag2 = true;
                            break;
                        // The first-char check avoids most full comparisons. The '\0' slot counted
                        // in txtArr.Length makes the length test strict: for text "ABC" and
                        // literal "BC" at 1, 4 - 1 = 3 > 2 passes.
                        case 'K':
                            num3 = hodnotaUpper.Length;
                            ch1 = this.txtArr[num2];
                            if (ch1 == this.nahrady[num4].hodnotaStart)
                                flag2 = checked(this.txtArr.Length - num2) > num3 && StringExtensions.IndexOfOrdinalIgnoreCase(this.txt, hodnotaUpper, num2, num3) == num2;
                            else
                                flag2 = false;
                            break;
                        case 'X':
                            num3 = 1;
                            ch1 = this.txtArr[num2];
                            flag2 = true;
                            break;
                        case 'W':
                            num3 = 1;
                            ch2 = this.txtArr[num2];
                            flag2 = ch2 == ' ' || ch2 == '\t' || ch2 == '\r' || ch2 == '\n' || ch2 == '\u00A0';
                            break;
                        case 'V':
                            num3 = 1;
                            ch1 = this.txtArr[num2];
                            flag2 = hodnotaUpper.IndexOf(ch1) >= 0;
                            break;
                        case 'N':
                            num3 = 1;
                            ch1 = this.txtArr[num2];
                            flag2 = hodnotaUpper.IndexOf(ch1) < 0;
                            break;
                        case '^':
                            num3 = 0;
                            ch1 = this.txtArr[num2];
                            // The anchor matches only at text index 0 and consumes nothing.
                            flag2 = num2 == 0;
                            break;
                    }

                    // The first time a skippable entry is reached outside a repetition, it matches
                    // empty. h5 stops this from happening again when the walk comes back, and then
                    // the real test applies.
                    if (!flag1 && !h5[num4] && this.nahrady[num4].nic) {
                        h5[num4] = true;
                        flag2 = true;
                        flag4 = true;
                        num3 = 0;
                        ch1 = '\0';
                    }

                    // At or past the end of the text, only group markers match; this also cancels
                    // the skip above.
                    if (num2 >= length && typ != 'G')
                        flag2 = false;
                    // While the top path slot holds unbalanced '(' from an 'X', only another 'X'
                    // may match, so a repeated '.' runs on until the parentheses in the text
                    // balance.
                    if (flag2 && typ != 'X' && this.cesta_idx >= 0 && h4[this.cesta_idx] != 0)
                        flag2 = false;

                    bool opakovani = false;
                    if (flag2 | flag3) {
                        // After a full match, the first failure with no alternative ends the
                        // search. The path is set back to the depth of the first full match, and
                        // the span runs from the first path entry to the current position.
                        if (flag3 && !flag2) {
                            if ((num4 = this.nahrady[num4].dalsi_stejny) > 0)
                                continue;
                            this.cesta_idx = h2;
                            vysl_delka = checked(num2 - this.nahrady[this.cesta[0]].pozice);
                            vysl_pozice = checked(1 + this.nahrady[this.cesta[0]].pozice);
                            return;
                        }

                        // A repeated entry keeps its path slot and its first start position.
                        if (!flag1) {
                            this.nahrady[num4].pozice = num6;
                            this.cesta_idx = checked(this.cesta_idx + 1);
                            this.cesta[this.cesta_idx] = num4;
                        }

                        // '.' entries track parenthesis depth, '(' +1 and ')' -1. Dropping to -1
                        // fails the entry, and a newly pushed one is popped again.
                        int num11 = 0;
                        if (typ == 'X') {
                            if (ch1 == '(')
                                num11 = 1;
                            else if (ch1 == ')')
                                num11 = -1;
                        }

                        h4[this.cesta_idx] = checked(h4[this.cesta_idx] + num11);
                        if (h4[this.cesta_idx] == -1) {
                            if (!flag1) {
                                h4[this.cesta_idx] = 0;
                                this.cesta_idx = checked(this.cesta_idx - 1);
                            }

                            flag2 = false;
                        } else {
                            // The apostrophe count is saved before consuming so that backtracking
                            // can restore it. An odd-numbered apostrophe opens quoted text and the
                            // scan jumps to its closing quote; an even-numbered one advances
                            // normally.
                            h3[this.cesta_idx] = apostrofy;
                            if (this.txtArr[num2] == '\'' && typ != 'G') {
                                if (checked(++apostrofy) % 2 != 0)
                                    num2 = this.Vynechat_text(num2);
                                else
                                    num2 = checked(num2 + num3);
                            } else {
                                num2 = checked(num2 + num3);
                            }

                            flag1 = false;
                            // A skipped group opener continues at the group's closer, so the whole
                            // group is bypassed.
                            if (flag4) {
                                flag4 = false;
                                num7 = typ == 'G' ? this.zavorky[checked(this.nahrady[num4].grupa - 1)].posledni : this.nahrady[num4].dalsi_vyssi;
                            } else {
                                num7 = this.nahrady[num4].dalsi_vyssi;
                            }

                            // A num7 of 0 means no successor, so the pattern end has been reached.
                            if (num7 != 0) {
                                num4 = num7;
                                continue;
                            }

                            // Full match: look down the path, past trailing group markers only,
                            // for a repeatable entry. If one is found and it is not an anchor,
                            // resume repeating it from the current position instead of returning.
                            if (!flag3)
                                h2 = this.cesta_idx;
                            flag3 = true;
                            if (num2 < length) {
                                flag2 = false;
                                for (index2 = this.cesta_idx; index2 >= 0; --index2) {
                                    num4 = this.cesta[index2];
                                    if (this.nahrady[num4].opakovat) {
                                        flag2 = true;
                                        break;
                                    }

                                    if (this.nahrady[num4].typ != 'G' || this.nahrady[num4].hodnotaStart != 'G')
                                        break;
                                }

                                if (flag2 && this.nahrady[num4].typ != '^') {
                                    this.cesta_idx = index2;
                                    apostrofy = h3[index2];
                                    opakovani = true;
                                }
                            }

                            if (!opakovani) {
                                vysl_delka = checked(num2 - this.nahrady[this.cesta[0]].pozice);
                                vysl_pozice = checked(1 + this.nahrady[this.cesta[0]].pozice);
                                return;
                            }
                        }
                    }

                    // A failed repetition pops the repeated entry and rewinds to its start before
                    // alternatives are tried.
                    if (!opakovani && flag1) {
                        index2 = this.cesta[this.cesta_idx];
                        apostrofy = h3[this.cesta_idx];
                        flag1 = false;
                        h4[this.cesta_idx] = 0;
                        this.cesta_idx = checked(this.cesta_idx - 1);
                        h5[index2] = false;
                        num2 = this.nahrady[index2].pozice;
                    }

                    // Backtracking tries an alternative of the failed entry first, then deals with
                    // the top path entry.
                    while (true) {
                        if (opakovani) {
                            opakovani = false;
                        } else {
                            if ((num7 = this.nahrady[num4].dalsi_stejny) > 0) {
                                num4 = num7;
                                break;
                            }

                            // The path is empty, so this start failed. The next start passes over
                            // a quoted literal and comments, landing on the char after the old
                            // start or on the first char the skip reached. At the end of the text
                            // the search gives up; otherwise all state resets for the new attempt.
                            if (this.cesta_idx == -1) {
                                num2 = num1;
                                if (this.txtArr[num2] == '\'' && checked(++apostrofy) % 2 != 0)
                                    num1 = this.Vynechat_text(num1);
                                do {
                                    num5 = num1;
                                    num1 = this.Vynechat(num5);
                                } while (num1 > num5);

                                if (num2 < num1)
                                    num1 = checked(num1 - 1);
                                num1 = checked(num1 + 1);
                                if (num1 >= length) {
                                    vysl_pozice = 0;
                                    vysl_delka = 0;
                                    return;
                                }

                                num2 = num1;
                                flag3 = false;
                                flag1 = false;
                                flag4 = false;
                                num4 = 0;
                                for (index2 = 0; index2 < this.cnt_nahrady; ++index2) {
                                    h3[index2] = 0;
                                    h4[index2] = 0;
                                    h5[index2] = false;
                                }
                                break;
                            }

                            num4 = this.cesta[this.cesta_idx];
                        }

                        // A repeatable top entry is tried once more from the current position. For
                        // a group, this restarts at its opener and cuts the path back to the
                        // opener's slot, clearing the depths above it.
                        if (this.nahrady[num4].opakovat) {
                            if (this.nahrady[num4].typ == 'G') {
                                num4 = this.zavorky[checked(this.nahrady[num4].grupa - 1)].prvni;
                                for (index2 = checked(this.cesta_idx - 1); index2 >= 0; --index2) {
                                    h4[index2] = 0;
                                    if (num4 == this.cesta[index2])
                                        break;
                                }

                                this.cesta_idx = index2;
                            }

                            flag1 = true;
                            break;
                        }

                        // Otherwise the top entry is popped and the position rewinds to its start.
                        // An entry inside a group hands over to the group's closer, so the next
                        // pass looks for an alternative placed after the whole group, such as one
                        // from '?' or '|'.
                        index2 = this.cesta[this.cesta_idx];
                        num2 = this.nahrady[index2].pozice;
                        apostrofy = h3[this.cesta_idx];
                        h4[this.cesta_idx] = 0;
                        this.cesta_idx = checked(this.cesta_idx - 1);
                        h5[index2] = false;
                        if ((index2 = this.nahrady[num4].grupa) > 0)
                            num4 = this.zavorky[checked(index2 - 1)].posledni;
                    }
                }
            }
        }

        /// <summary>
        /// Expands a replacement template from the path of the latest Search_1. \T, \N, \R and \V
        /// give control characters; \d or \dd inserts the original-case text of group d + 1; any
        /// other escaped char comes out upper-cased. Unescaped text is copied unchanged. Example:
        /// after "(A)(B)" matches "ab", "\1\0" yields "ba".
        /// </summary>
        public string Nahrad_grupy(string co) {
            StringBuilder stringBuilder = new StringBuilder(co.Length);
            int num1 = 0;
            int num2 = 0;
            // num1 is the 0-based start of the literal run and num2 the next backslash; PBPos is
            // 1-based, hence the +1 and -1.
            for (; ; num2 = checked(num2 + 1)) {
                num1 = num2;
                num2 = checked(StringExtensions.PBPos(co, "\\", num2 + 1) - 1);
                if (num2 == -1)
                    break;
                stringBuilder.Append(StringExtensions.PBMid(co, checked(num1 + 1), checked(num2 - num1)));
                num2 = checked(num2 + 1);
                char ch = char.ToUpperInvariant(this.CharAtIndex(co, num2));
                switch (ch) {
                    case 'T':
                        stringBuilder.Append("\t");
                        continue;
                    case 'N':
                        stringBuilder.Append("\n");
                        continue;
                    case 'R':
                        stringBuilder.Append("\r");
                        continue;
                    case 'V':
                        stringBuilder.Append("\v");
                        continue;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // At most two digits are read.
                        int grupa = checked(ch - '0');
                        if (co.Length > checked(num2 + 1)) {
                            char dalsi = this.CharAtIndex(co, checked(num2 + 1));
                            if (dalsi >= '0' && dalsi <= '9') {
                                grupa = checked(10 * grupa + dalsi - '0');
                                num2 = checked(num2 + 1);
                            }
                        }

                        grupa = checked(grupa + 1);
                        int konec = 0;
                        int zacatek = -1;
                        // The first opener of that group on the path marks the start, and the
                        // first closer found ends the scan. The inserted text runs from the
                        // opener's position to the closer's, and a group absent from the path
                        // inserts nothing.
                        for (int index = 0; index <= this.cesta_idx; index = checked(index + 1)) {
                            int polozka = this.cesta[index];
                            if (this.nahrady[polozka].typ == 'G' && this.nahrady[polozka].grupa == grupa) {
                                char zavorka = StringExtensions.MidChar(this.nahrady[polozka].hodnota, 2);
                                if (zacatek == -1 && zavorka == '(')
                                    zacatek = polozka;
                                if (zavorka == ')') {
                                    konec = polozka;
                                    break;
                                }
                            }
                        }

                        if (zacatek > -1)
                            stringBuilder.Append(StringExtensions.PBMid(this.txt, checked(this.nahrady[zacatek].pozice + 1), checked(this.nahrady[konec].pozice - this.nahrady[zacatek].pozice)));
                        continue;
                    case 'S':
                        break;
                    case 'U':
                        break;
                }

                stringBuilder.Append(ch);
            }

            stringBuilder.Append(StringExtensions.PBMid(co, checked(num1 + 1)));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Replaces every match in vcem with the expanded template. Each replacement reloads the
        /// text and searches again from the start of the last match, so a match may fall inside
        /// text just inserted. Passes repeat until one makes no replacement. Settext(string.Empty)
        /// at the end drops the text held by the instance.
        /// </summary>
        public string Translate(string vcem) {
            int start = 1;
            bool nahrazeno;
            do {
                nahrazeno = false;
                int pozice = 1;
                int prvni = start;
                int cykly = 0;
                int opakovani = 0;
                int konec = int.MaxValue;
                while (true) {
                    // Guards: reaching 500000 searches in one pass, or 5000 successive matches
                    // starting inside the previous replacement (pozice < konec), throws
                    // ApplicationException naming the pattern.
                    cykly = checked(cykly + 1);
                    if (cykly >= 500000)
                        throw new ApplicationException("Error - " + cykly.ToString() + " cycles exceeded in regular replace - External.dll [" + this.old_co + "]");
                    this.Settext(vcem);
                    int delka;
                    this.Search_1(pozice, out pozice, out delka);
                    if (pozice == 0)
                        break;
                    if (pozice < konec) {
                        opakovani = checked(opakovani + 1);
                        if (opakovani >= 5000)
                            throw new ApplicationException("Error - " + opakovani.ToString() + " cycles exceeded in regular replace - External.dll [" + this.old_co + "]");
                    } else {
                        opakovani = 0;
                    }

                    if (prvni == start)
                        prvni = pozice;
                    nahrazeno = true;
                    string nahrada = this.Nahrad_grupy(this.CimNahradit);
                    // PBReplace takes the 1-based start from Search_1; konec marks the end of the
                    // inserted text for the guard above.
                    vcem = StringExtensions.PBReplace(vcem, pozice, delka, nahrada);
                    konec = checked(pozice + nahrada.Length);
                }

                start = prvni;
            } while (nahrazeno);

            this.Settext(string.Empty);
            return vcem;
        }

        /// <summary>
        /// Returns a new instance compiled from the same pattern and template, with its own arrays
        /// and search state.
        /// </summary>
        public ITranslateString CopyTranslationObject() => new TaltatiaRegular(this.Co, this.CimNahradit);

        /// <summary>
        /// One compiled entry. grupa is the innermost group number (0 at top level), token orders
        /// entries for Hledej, dalsi_vyssi and dalsi_stejny are the successor and alternative
        /// indices (0 for none), opakovat lets the entry repeat, nic lets it be skipped, and pozice
        /// is the 0-based text index where it matched in the latest search.
        /// </summary>
        public struct str_nahrady {
            public string hodnota;
            public string hodnotaUpper;
            public char hodnotaStart;
            public char typ;
            public int grupa;
            public string token;
            public int dalsi_vyssi;
            public int dalsi_stejny;
            public bool opakovat;
            public bool nic;
            public int pozice;
        }

        /// <summary>
        /// Entry indices of a group's opening and closing markers.
        /// </summary>
        public struct str_zavorky {
            public int prvni;
            public int posledni;
        }
    }
}
