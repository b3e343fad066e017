/*
 * Spells amounts in words from caller-supplied word tables and provides string helpers: an
 * id/value list reader that can emit SQL CASE text, expansion of #FORMATN and #FORMATD tokens, a
 * sort-substitution table builder, character cleanup for mail, file, path and XML names, MD5 hex
 * digests and lenient parsing. CastkaSlovy splits an amount into whole and hundredth parts,
 * patches a copy of the rad table with the currency's word forms, and calls CisloSlovy once per
 * part. CisloSlovy then walks the number in groups of three digits. The three GetMd5String
 * overloads that hash share one cached MD5 instance guarded by md5CacheLock: each takes it out of
 * the cache for one hash and puts it back afterwards. Most routines are switched by directives
 * read from a parm string through GetDirective.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
namespace SyviRo.Utils;
public static partial class StringExtensions
{
    #region PBString, PBDecimal
    /// <summary>
    /// Writes the integer part of xcislo group by group, as words or as digits. rad is indexed
    /// [row, group], where group 1 is the units group. Rows 1 and 2 hold the jed row to read for
    /// the units digit. rad[3,1] holds a switch. Rows 4, 5 and 6 hold the group's scale word after
    /// a units digit of 1, of 2 to 4, and of anything else. sto, des and deset are 1-based word
    /// tables for hundreds, for 10 to 19 (and 20 to 29 when des has at least 20 entries), and for
    /// the other tens.
    /// </summary>
    public static String CisloSlovy(this PBDecimal xcislo, string lang, PBArray<string> rad, PBArray<string> jed, PBArray<string> des, PBArray<string> deset, PBArray<string> sto, string thousand_separator, string parm)
    {
        // ODDEL is appended after each emitted word. With SLABIKUJ=ANO each word passes through
        // Slabikuj and is followed by the character with code 5.
        bool slabikuj = EqualsIgnoreCase(GetDirective(parm, "SLABIKUJ"), "ANO");
        // CISLO=ANO writes digit groups instead of words. CISLO=NE writes only the units group's
        // scale word. Both modes still set n to the tens digit, because the scale-word choice
        // below needs it.
        bool bCislo = EqualsIgnoreCase(GetDirective(parm, "CISLO"), "ANO");
        bool bNoCislo = EqualsIgnoreCase(GetDirective(parm, "CISLO"), "NE");
        String oddel = GetDirective(parm, "ODDEL");
        String obj = "";
        // Any fraction is dropped here, so 12.9 is read as 12.
        String lp = PBStringFormat(decimal.Truncate((decimal)xcislo)) ?? "";
        // The sign goes into the output and the digits are processed without it.
        if (StartsWithOrdinal(lp, '-'))
        {
            obj = "-";
            lp = PBMid(lp, 2);
        }
        // Above 12 digits there are no scale words left, so the digit string is returned as it is.
        if (lp.Length > 12)
            return lp;

        // Left-pads to whole groups of three: 12345 becomes 012345, and zero becomes 000, which
        // the lp == "000" tests below rely on.
        while (DecimalExtensions.PBMod(lp.Length, 3) > 0)
            lp = "0" + lp;
        // Group count from 1 to 4. The highest group has index preObdobi and the units group has
        // index 1, which is also the rad column used for that group.
        int preObdobi = (int)Math.Min(4.0, (double)lp.Length / 3.0);
        for (int i4 = preObdobi; i4 >= 1; i4--)
        {
            // Takes group i4 counting from the right. For 012345, i4 = 2 starts at position 1
            // (012) and i4 = 1 starts at position 4 (345).
            string Trojice = PBMid(lp, lp.Length - i4 * 3 + 1, 3);
            int n = 0;
            if (bCislo)
            {
                // The leading group loses its padding zeros (012 gives 12). Inner groups keep all
                // three digits, so a middle group of 005 stays 005.
                if (i4 == preObdobi)
                    obj += PBToInt(Trojice);
                else
                    obj += Trojice;
                // The units group is followed by ODDEL and every other group by the thousand
                // separator.
                if (i4 == 1)
                    obj += oddel;
                else
                    obj += thousand_separator;
                n = PBToInt(PBMid(Trojice, 2, 1));
            }
            else if (bNoCislo)
                n = PBToInt(PBMid(Trojice, 2, 1));
            else
            {
                // Words mode: the hundreds digit picks sto[n].
                n = PBToInt(PBLeft(Trojice, 1));
                if (n > 0 && n <= 9)
                {
                    if (slabikuj)
                        obj = obj + Slabikuj(sto[n], lang) + oddel + IntExtensions.PBCharStr(5);
                    else
                        obj = obj + sto[n] + oddel;
                }

                n = PBToInt(PBMid(Trojice, 2, 1));
                // A tens digit of 1 means a teen. des[units + 1] covers 10 to 19, so 13 uses
                // des[4].
                if (n == 1)
                {
                    int n2 = PBToInt(PBMid(Trojice, 3, 1));
                    if (slabikuj)
                        obj = obj + Slabikuj(des[n2 + 1], lang) + oddel + IntExtensions.PBCharStr(5);
                    else
                        obj = obj + des[n2 + 1] + oddel;
                }
                else if (n == 2 && des.Count >= 20)
                {
                    // When des has at least 20 entries, the twenties also have single words at
                    // des[11] to des[20]; 25 uses des[16].
                    int n2 = PBToInt(PBMid(Trojice, 3, 1));
                    if (slabikuj)
                        obj = obj + Slabikuj(des[n2 + 11], lang) + oddel + IntExtensions.PBCharStr(5);
                    else
                        obj = obj + des[n2 + 11] + oddel;
                }
                else if (n >= 2 && n <= 9)
                {
                    // Other tens use deset[n - 1], so 40 to 49 take deset[3]. The units word comes
                    // from jed below.
                    if (slabikuj)
                        obj = obj + Slabikuj(deset[n - 1], lang) + oddel + IntExtensions.PBCharStr(5);
                    else
                        obj = obj + deset[n - 1] + oddel;
                }
            }

            String str = "";
            // After a teen, or a twenty from the long table, the units word is already written, so
            // only the row 6 scale form is added.
            if (n == 1 || (n == 2 && des.Count >= 20))
            {
                str = rad[6, i4];
            }
            else
            {
                // n now becomes the units digit. num4 selects rad row 1 for units 0 or 1 and row 2
                // for units 2 to 9, and that rad cell holds the jed row to read.
                n = PBToInt(PBMid(Trojice, 3, 1));
                int num4 = 1;
                int num3 = 1;
                if (n >= 2)
                    num4 = 2;
                // When rad[3,1] is 2, an absolute value of 10 or more forces the row 6 scale form
                // whatever the units digit is.
                if (rad[3, 1] == "2" && decimal.Truncate(Math.Abs((decimal)xcislo)) >= 10)
                    num3 = 2;
                // With the same switch, row 1 is used once the digits up to and including this
                // group reach 10 or more. For 012345 and i4 = 2 that prefix is 012, giving 12.
                if (rad[3, 1] == "2" && PBToInt(PBLeft(lp, lp.Length - i4 * 3 + 3)) >= 10)
                    num4 = 1;
                // A units word is written for any non-zero units digit, and also for the number
                // zero itself, whose padded form 000 reaches jed column 1.
                if (n != 0 || lp == "000")
                {
                    if (!bCislo && !bNoCislo)
                    {
                        if (slabikuj)
                            obj = obj + Slabikuj(jed[int.Parse(rad[num4, i4]), n + 1], lang) + oddel + IntExtensions.PBCharStr(5);
                        else
                            obj = obj + jed[int.Parse(rad[num4, i4]), n + 1] + oddel;
                    }

                    // The scale form follows the units digit: 1 takes row 4, 2 to 4 take row 5,
                    // and 0 or 5 to 9 take row 6.
                    if (num3 == 2)
                    {
                        str = rad[6, i4];
                    }
                    else if (n == 1)
                    {
                        str = rad[4, i4];
                    }
                    else if (n >= 2 && n <= 4)
                    {
                        str = rad[5, i4];
                    }
                    else if (n >= 5 && n <= 9 || n == 0)
                    {
                        str = rad[6, i4];
                    }
                }
                else if (lp == "000" || i4 == 1 || Trojice != "000")
                {
                    // Here the units digit is 0 in a non-zero number. The units group still needs
                    // its scale word, and so does any group with digits, as in 120 thousand. An
                    // all-zero inner group, such as the middle of 1 000 005, gets none.
                    str = rad[6, i4];
                }
                else
                {
                    str = "";
                }
            }

            // Inner groups end their scale word with ODDEL; the units group gets no trailing
            // separator.
            if (i4 != 1 && str != "")
                str += oddel;
            // In the digit modes only the units group's scale word is appended, and that is where
            // CastkaSlovy puts the currency forms.
            if (i4 == 1 || (!bCislo && !bNoCislo))
            {
                if (slabikuj)
                    obj = obj + Slabikuj(str, lang) + IntExtensions.PBCharStr(5);
                else
                    obj += str;
            }
        }

        return obj;
    }
    /// <summary>
    /// Spells an amount rounded to two decimals. The whole part, and optionally the hundredths, go
    /// through CisloSlovy, each with a copy of rad whose column 1 is overwritten from the matching
    /// meny column. meny is looked up by the trimmed upper-case xidm in row 1. Rows 2 to 5 serve
    /// the whole part (jed row, then the forms for 1, for 2 to 4, and for others), and rows 6 to 9
    /// serve the hundredths.
    /// </summary>
    public static string CastkaSlovy(PBDecimal xcislo, String lang, PBArray<string> meny, PBArray<string> rad, PBArray<string> jed, PBArray<string> des, PBArray<string> deset, PBArray<string> sto, string xidm, string thousand_separator, string parm)
    {
        if (lang == null) lang = "";
        lang = PBUpper(PBTrim(lang));
        if (xidm == null) xidm = "";
        xidm = PBUpper(PBTrim(xidm));
        // An empty language becomes CZ; lang only reaches Slabikuj through CisloSlovy.
        if (lang == "")
            lang = "CZ";
        bool flag = EqualsIgnoreCase(GetDirective(parm, "SLABIKUJ"), "ANO");
        String oddel = GetDirective(parm, "ODDEL");
        String obj = "";
        xcislo.AssignFrom(PBDecimal.Round(xcislo, 2));
        PBDecimal xcislo2 = 0;
        xcislo2.AssignFrom((PBDecimal)decimal.Truncate((decimal)xcislo));
        PBDecimal xcislo3 = 0;
        // Hundredths are computed in double arithmetic: 12.35 gives 1235 % 100 = 35. A negative
        // amount gives a negative remainder, which is made positive before use.
        xcislo3.AssignFrom(PBDecimal.Round((PBDecimal)((double)(xcislo * (PBDecimal)100m) % 100.0), 0));
        // The whole part is skipped when CELA_CAST is NE or when it is zero, so 0.50 produces only
        // hundredths.
        if (NotEqualsIgnoreCase(GetDirective(parm, "CELA_CAST"), "NE") && xcislo2 != (PBDecimal)0m)
        {
            string text = "x";
            // Number of meny columns to scan, derived from the element count and Dimmension.
            int num = ((meny.Dimmension != 0) ? (meny.Count / meny.Dimmension) : meny.Count);
            string text2 = "";
            string text3 = "";
            string text4 = "";
            for (int i = 1; i <= num; i++)
            {
                // The first column whose row 1 equals the currency code is used.
                if (PBUpper(xidm) == meny[1, i])
                {
                    text = meny[2, i];
                    text2 = meny[3, i];
                    text3 = meny[4, i];
                    text4 = meny[5, i];
                    break;
                }
            }

            // An unknown code falls back to jed row 1 and uses the code itself as all three
            // currency forms.
            if (text == "x")
            {
                text = "1";
                text2 = xidm;
                text3 = xidm;
                text4 = xidm;
            }

            if (EqualsIgnoreCase(GetDirective(parm, "CELA_CAST_MENA"), "NE"))
            {
                text2 = "";
                text3 = "";
                text4 = "";
            }

            // The edits below are made on a MyClone copy of rad. Column 1 gets the jed row in both
            // unit rows and the currency forms in rows 4 to 6, which CisloSlovy appends as the
            // units group's scale word.
            PBArray<string> pBArray = rad.MyClone();
            pBArray[1, 1] = text;
            pBArray[2, 1] = text;
            // A placeholder x in rad[3,1] is replaced by the switch from column 2, because
            // CisloSlovy reads the switch only from rad[3,1].
            if (pBArray[3, 1] == "x")
                pBArray[3, 1] = pBArray[3, 2];
            pBArray[4, 1] = text2;
            pBArray[5, 1] = text3;
            pBArray[6, 1] = text4;
            obj = CisloSlovy(xcislo2, lang, pBArray, jed, des, deset, sto, thousand_separator, parm);
            if (flag)
                obj += IntExtensions.PBCharStr(5);
        }

        // Hundredths are spelled only with DESET_CAST=ANO and a non-zero value. Otherwise,
        // SETINY=ANO appends them as digits.
        if (EqualsIgnoreCase(GetDirective(parm, "DESET_CAST"), "ANO") && xcislo3 != (PBDecimal)0m)
        {
            xcislo3.AssignFrom((PBDecimal)Math.Abs((decimal)xcislo3));
            string text5 = "x";
            int num2 = ((meny.Dimmension != 0) ? (meny.Count / meny.Dimmension) : meny.Count);
            string text6 = "";
            string text7 = "";
            string text8 = "";
            // This loop has no break, unlike the whole-part lookup, so with duplicate codes the
            // last matching column supplies rows 6 to 9.
            for (int j = 1; j <= num2; j++)
            {
                if (PBUpper(xidm) == meny[1, j])
                {
                    text5 = meny[6, j];
                    text6 = meny[7, j];
                    text7 = meny[8, j];
                    text8 = meny[9, j];
                }
            }

            // With no matching currency, the hundredths use jed row 1 and no unit words.
            if (text5 == "x")
            {
                text5 = "1";
                text6 = "";
                text7 = "";
                text8 = "";
            }

            if (EqualsIgnoreCase(GetDirective(parm, "DESET_CAST_MENA"), "NE"))
            {
                text6 = "";
                text7 = "";
                text8 = "";
            }

            // ODDEL separates the two parts only when a whole part was written.
            if (obj != "")
                obj += oddel;
            PBArray<string> pBArray2 = rad.MyClone();
            pBArray2[1, 1] = text5;
            pBArray2[2, 1] = text5;
            if (pBArray2[3, 1] == "x")
                pBArray2[3, 1] = pBArray2[3, 2];
            pBArray2[4, 1] = text6;
            pBArray2[5, 1] = text7;
            pBArray2[6, 1] = text8;
            obj += CisloSlovy(xcislo3, lang, pBArray2, jed, des, deset, sto, thousand_separator, parm);
            if (flag)
                obj += IntExtensions.PBCharStr(5);
        }
        else if (EqualsIgnoreCase(GetDirective(parm, "SETINY"), "ANO"))
        {
            // SETINY form: non-zero hundredths are written as digits over 100, for example 35/100,
            // and the upper-case currency code always follows.
            xcislo3.AssignFrom((PBDecimal)Math.Abs((decimal)xcislo3));
            if (xcislo3 > (PBDecimal)0m)
                obj = obj + " " + PBStringFormat((long)PBDecimal.Round(xcislo3, 0)) + "/100";
            obj = obj + " " + PBUpper(xidm);
        }

        // With PRVNI_PISM_VELKE=ANO only the first character is upper-cased; a one-character
        // result is left unchanged.
        if (EqualsIgnoreCase(GetDirective(parm, "PRVNI_PISM_VELKE"), "ANO") && PBLen(obj) > 1)
        {
            string uhra = PBLeft(obj, 1);
            uhra = uhra.ToUpperInvariant();
            obj = uhra + PBMid(obj, 2);
        }

        return obj;
    }
    /// <summary>
    /// Reads vycet as entries of the form id, tab, value, slash. A doubled slash stands for one
    /// literal slash, and an entry is read only when a single terminating slash follows it. parm
    /// selects the output: CASEWHEN builds SQL CASE text, and ITEMLIST and NAMELIST rebuild the
    /// list with ^ terminators. Otherwise the method returns the id whose value equals hodnota, or
    /// hodnota itself.
    /// </summary>
    public static String Items(String vycet, int hodnota, String parm)
    {
        if (PBPos(parm, "#CASEWHEN") > 0)
        {
            String ret = "";
            String case_where = GetDirective(parm, "CASEWHEN");
            String err_value = GetDirective(parm, "ELSE");
            var reverse = HasDirective(parm, "REVERSE");
            String ap = HasDirective(parm, "DOUBLEAP") ? "''" : "'";
            int pe, i1;
            int pos = 0;
            for (; ; )
            {
                // PBPos positions are 1-based and 0 means not found, which ends the scan.
                pe = PBPos(vycet, "/", pos + 1);
                if (pe == 0)
                {
                    break;
                }
                // Escaped slash: one slash of the pair is removed and the search resumes after the
                // other, so a//b reaches the id as a/b.
                if (PBMid(vycet, pe + 1, 1) == "/")
                {
                    vycet = PBReplace(vycet, pe, 1, "");
                    pos = pe + 1;
                }
                else
                {
                    // The tab is searched from the start of the remaining text. If it is missing
                    // or lies past the slash, the scan stops and keeps what it has built so far.
                    i1 = PBPos(vycet, "\x0009");
                    if (i1 <= 0 || i1 > pe)
                    {
                        break;
                    }
                    var id = PBLeft(vycet, i1 - 1);
                    // Apostrophes in the id are doubled with the chosen quote so the id stays one
                    // SQL literal. DOUBLEAP doubles both the quotes and the escapes again.
                    id = id.Replace("'", ap + ap);
                    var val = PBMid(vycet, i1 + 1, pe - i1 - 1);
                    if (reverse)
                        ret += " when " + ap + id + ap + " then " + val;
                    else
                        ret += " when " + val + " then " + ap + id + ap;
                    // Each consumed entry is cut off, so the search position restarts at 0 for the
                    // next one.
                    vycet = PBMid(vycet, pe + 1);
                    pos = 0;
                }
            }
            // Without ELSE, REVERSE falls back to 0, and the normal form returns the tested
            // expression converted to text.
            if (err_value == "")
            {
                if (reverse)
                    err_value = "0";
                else
                    err_value = "convert(varchar(255)/*BY*/," + case_where + ")";
            }
            if (ret == "")
                ret = err_value;
            else
                ret = "(case " + case_where + ret + " else " + err_value + " end)";
            return ret;
        }
        else if (HasDirective(parm, "ITEMLIST"))
        {
            String ret = "";
            int pe, i1;
            int pos = 0;
            for (; ; )
            {
                pe = PBPos(vycet, "/", pos + 1);
                if (pe == 0)
                {
                    break;
                }
                if (PBMid(vycet, pe + 1, 1) == "/")
                {
                    vycet = PBReplace(vycet, pe, 1, "");
                    pos = pe + 1;
                }
                else
                {
                    i1 = PBPos(vycet, "\x0009");
                    if (i1 <= 0 || i1 > pe)
                    {
                        break;
                    }
                    var id = PBLeft(vycet, i1 - 1);
                    var val = PBMid(vycet, i1 + 1, pe - i1 - 1);
                    // Each entry becomes id, backslash, value, then ^.
                    ret += id + "\\" + val + "^";
                    vycet = PBMid(vycet, pe + 1);
                    pos = 0;
                }
            }
            return ret;
        }
        else if (HasDirective(parm, "NAMELIST"))
        {
            String ret = "";
            int pe, i1;
            int pos = 0;
            for (; ; )
            {
                pe = PBPos(vycet, "/", pos + 1);
                if (pe == 0)
                {
                    break;
                }
                if (PBMid(vycet, pe + 1, 1) == "/")
                {
                    vycet = PBReplace(vycet, pe, 1, "");
                    pos = pe + 1;
                }
                else
                {
                    i1 = PBPos(vycet, "\x0009");
                    if (i1 <= 0 || i1 > pe)
                    {
                        break;
                    }
                    var id = PBLeft(vycet, i1 - 1);
                    // Only the ids are kept, each followed by ^.
                    ret += id + "^";
                    vycet = PBMid(vycet, pe + 1);
                    pos = 0;
                }
            }
            return ret;
        }
        else
        {
            int pe, i1;
            int pos = 0;
            for (; ; )
            {
                pe = PBPos(vycet, "/", pos + 1);
                if (pe == 0)
                {
                    break;
                }
                if (PBMid(vycet, pe + 1, 1) == "/")
                {
                    vycet = PBReplace(vycet, pe, 1, "");
                    pos = pe + 1;
                }
                else
                {
                    i1 = PBPos(vycet, "\x0009");
                    if (i1 <= 0 || i1 > pe)
                    {
                        break;
                    }
                    var id = PBLeft(vycet, i1 - 1);
                    var val = PBMid(vycet, i1 + 1, pe - i1 - 1);
                    // Values are compared as text with hodnota.ToString(), so 01 does not match 1.
                    if (val == hodnota.ToString())
                        return id;
                    vycet = PBMid(vycet, pe + 1);
                    pos = 0;
                }
            }
            // When nothing matches, the number itself is returned as text.
            return hodnota.ToString();
        }
    }
    /// <summary>
    /// Shortcut that uses the character with code 4 as the separator.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static String StringItem(String s, int idx)
    {
        return StringItem(s, idx, "\x0004");
    }
    /// <summary>
    /// Returns the idx-th item (1-based) of s split at odd. An idx of 0 or less, or one past the
    /// last item, gives an empty string. Example: a|b|c with idx 2 gives b.
    /// </summary>
    public static String StringItem(String s, int idx, String odd)
    {
        // The appended separator makes the last item end like the others, so item 3 of a|b|c is
        // found.
        s += odd;
        for (int i = 1; i <= idx; i++)
        {
            int pos=IndexOfOrdinal(s, odd);
            if (pos < 0)
            {
                return "";
            }
            if (i == idx)
                return s.Substring(0, pos);
            s = s.Substring(pos + 1);
        }
        return "";
    }
    /// <summary>
    /// Builds a substitution tree for sort keys. Character codes 1 to 255 and the four spellings of
    /// ch are mapped through the parallel strings forSortDia, forSortNoD and forSortNum. Returns
    /// true together with the tree and the ASNUM value.
    /// </summary>
    private static (bool, (SubstituteTreeElement, int)) getSubForSort(string parm)
    {
        SubstituteTreeElement subForSort = null;
        int sortASNUM = PBToInt(GetDirective(parm, "ASNUM"));
        if (subForSort == null)
        {
            subForSort = new SubstituteTreeElement("|", false, false);
            bool noCase = HasDirective(parm, "NOCASE");
            // Codes 1 to 255 are single characters. Codes 256 to 259 are the two-letter ch in each
            // letter case, replaced by h or H followed by 5.
            for (int i = 1; i <= 259; i++)
            {
                String find, subst, num;
                switch (i)
                {
                    case 256:
                        find = "ch";
                        subst = "h";
                        num = "5";
                        break;
                    case 257:
                        find = "cH";
                        subst = "h";
                        num = "5";
                        break;
                    case 258:
                        find = "Ch";
                        subst = "H";
                        num = "5";
                        break;
                    case 259:
                        find = "CH";
                        subst = "H";
                        num = "5";
                        break;
                    default:
                        find = IntExtensions.PBCharStr(i);
                        subst = find;
                        num = "";
                        break;
                }
                // The | character never gets a mapping.
                if (find.EqualsOrdinal("|"))
                {
                    continue;
                }
                // A character found in forSortDia takes the character at the same position in
                // forSortNoD and the digit at that position in forSortNum. A character found only
                // in forSortNoD gets digit 1.
                int pos = PBPos(forSortDia, find);
                int posNoDia = PBPos(forSortNoD, find);
                if (pos > 0)
                {
                    subst = PBMid(forSortNoD, pos, 1);
                    num = PBMid(forSortNum, pos, 1);
                }
                else if (posNoDia > 0)
                {
                    num = "1";
                }
                // NOCASE folds the substitute to lower case. ASNUM then replaces it with its Asc
                // value formatted as 000, so a value of 65 becomes 065.
                if (noCase)
                    subst = PBLower(subst);
                if (sortASNUM > 0)
                    subst = PBStringFormat(Asc(subst), "000");
                // Identity mappings that carry no digit are not stored.
                if (find != subst || num != "")
                    subForSort.AddPairToFirst(find, subst + num);
            }
        }
        return (true, (subForSort, sortASNUM));
    }
    /// <summary>
    /// Expands each #FORMATN(value,format) token into the value, read with Dec2, formatted by
    /// PBStringFormat. Scanning stops at the first token that lacks a comma or closing parenthesis,
    /// leaving that token and any later ones as written.
    /// </summary>
    public static String FormatStringNumber(String str)
    {
        if (string.IsNullOrEmpty(str))
            return str;
        const string fmtN = "#FORMATN(";
        int pos1 = 1, pos3, pos4;
        for (; ; )
        {
            pos1 = PBPos(str, fmtN, pos1);
            if (pos1 <= 0)
                break;
            // 9 is the length of #FORMATN(, so the value starts at pos1 + 9 and runs up to the
            // first comma; a value therefore cannot contain a comma.
            pos3 = PBPos(str, ",", pos1 + 9);
            if (pos3 <= 0)
                break;
            pos4 = PBPos(str, ")", pos3 + 1);
            if (pos4 <= 0)
                break;

            // The next search restarts at pos1, the start of the replacement text.
            str = PBReplace(str, pos1, pos4 - pos1 + 1,
                PBStringFormat((PBDecimal)Dec2(PBMid(str, pos1 + 9, pos3 - pos1 - 9)),
                    PBMid(str, pos3 + 1, pos4 - pos3 - 1)));
        }
        return str;
    }
    /// <summary>
    /// Expands each #FORMATD(date[,format]) token. The inner text is trimmed and upper-cased, so
    /// the format also reaches PBStringFormat in upper case, and text starting with % is put back
    /// only upper-cased. A date may start with a three-letter month name followed by day, year and
    /// time, be compact yyyyMMdd digits, or be anything ToDateTime reads. Without a format the
    /// output is dd.MM.yyyy, plus HH:mm:ss when there is a time of day.
    /// </summary>
    public static String FormatStringDateTime(String str)
    {
        if (string.IsNullOrEmpty(str))
            return str;
        const string fmtD = "#FORMATD(";
        int pos1 = 1, pos2, pos4, pos5;
        for (; ; )
        {
            pos1 = PBPos(str, fmtD, pos1);
            if (pos1 <= 0)
                break;
            pos4 = PBPos(str, ")", pos1 + 9);
            if (pos4 <= 0)
                break;
            String s1 = PBUpper(PBTrim(PBMid(str, pos1 + 9, pos4 - pos1 - 9)));
            if (NotStartsWithOrdinal(s1, '%'))
            {
                // The last comma separates the format; without one, fmt stays empty.
                pos5 = PBRightPos(s1, ",");
                String fmt;
                if (pos5 > 0)
                {
                    fmt = PBMid(s1, pos5 + 1);
                    s1 = PBLeft(s1, pos5 - 1);
                }
                else
                    fmt = "";

                pos5 = PBPos("JAN,FEB,MAR,APR,MAY,JUN,JUL,AUG,SEP,OCT,NOV,DEC", PBLeft(s1, 3));
                DateTime d1, t1;
                if (pos5 > 0)
                {
                    // Month number from the name's position in the list, where each entry takes 4
                    // characters: JAN at 1 gives (1 + 3) / 4 = 1, and DEC at 45 gives 12.
                    int i2 = (int)((double)(pos5 + 3) / 4.0);
                    s1 = PBTrim(PBMid(s1, 4));
                    // The month-name form expects month, day, year and time separated by spaces;
                    // the remaining time text goes to ToDateTime.
                    pos2 = PBPos(s1, " ");
                    int iDay = PBToInt(PBLeft(s1, pos2 - 1));
                    s1 = PBTrim(PBMid(s1, pos2 + 1));
                    pos2 = PBPos(s1, " ");
                    int iYear = PBToInt(PBLeft(s1, pos2 - 1));
                    s1 = PBTrim(PBMid(s1, pos2 + 1));
                    // The DateTime constructor throws ArgumentOutOfRangeException for an
                    // impossible year, month or day.
                    d1 = new DateTime(iYear, i2, iDay);
                    t1 = s1.ToDateTime();
                }
                else
                {
                    // Otherwise the text after the last space is the time. A value with no
                    // time-of-day part is replaced by the parse of 00:00:00.
                    pos5 = PBRightPos(s1, " ");
                    if (pos5 > 0)
                    {
                        t1 = PBMid(s1, pos5 + 1).ToDateTime();
                        if (t1 == t1.Date)
                            t1 = "00:00:00".ToDateTime();
                        s1 = PBTrim(PBLeft(s1, pos5 - 1));
                    }
                    else
                        t1 = "00:00:00".ToDateTime();

                    // Text with no - or / is read by fixed position: characters 1 to 4 are the
                    // year, 5 to 6 the month and 7 to 8 the day.
                    if (!s1.ContainsChar('-') && !s1.ContainsChar('/') && !string.IsNullOrEmpty(s1))
                        d1 = new DateTime(PBToInt(PBLeft(s1, 4)), PBToInt(PBMid(s1, 5, 2)), PBToInt(PBMid(s1, 7, 2)));
                    else
                        d1 = s1.ToDateTime();
                }

                if (d1.Year <= 0)
                    s1 = "?";
                else if (t1 == t1.Date)
                {
                    // Only the date is written when the time has no time-of-day part.
                    if (fmt == "")
                        s1 = d1.ToString("dd.MM.yyyy");
                    else
                        s1 = PBStringFormat(d1, fmt);
                }
                else if (fmt == "")
                    s1 = d1.ToString("dd.MM.yyyy") + " " + t1.ToString("HH:mm:ss");
                else
                    s1 = PBStringFormat(d1.ToDateTime(t1), fmt);
            }

            str = PBReplace(str, pos1, pos4 - pos1 + 1, s1);
        }
        return str;
    }
    #endregion PBString
    
    /// <summary>
    /// Percent-encodes the string. ASCII letters and digits are kept; every other character becomes
    /// % followed by its Asc value in lower-case hex of at least two digits, so a value of 32 gives
    /// %20.
    /// </summary>
    public static String MailFormat(this String str)
    {
        if (string.IsNullOrEmpty(str)) return str;
        int len = str.Length;
        StringBuilder sb = new StringBuilder(len + (len >> 2));  // 5/4*len
        for (int i = 0; i < len; i++)
        {
            char c = str[i];
            var iAsc = Asc(c);
            if (((iAsc >= 65) && (iAsc <= 90)) || ((iAsc >= 97) && (iAsc <= 122)) || ((iAsc >= 48) && (iAsc <= 57)))
            {
                sb.Append(c);
            }
            else
            {
                sb.Append("%");
                sb.Append(iAsc.ToString("x2"));
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of s, with lower left at true, through the encoding overload.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static String GetMd5String(this string s)
    {
        return GetMd5String(s, Encoding.UTF8);
    }
    //------------------------------------------------
    // Replace non printable chars (Ascii < 32) TAB too
    public static string NormalizeStr(this string from)
    {
        // Null or empty input, and input without any character from
        // TaltatiaConstants.NonPrintableChars, is returned as the same instance; a copy is made
        // only on the first hit.
        if (string.IsNullOrEmpty(from))
            return from;
        char[] buff = null;
        int pos = -1;
        while (true)
        {
            // Each search starts after the last replaced position, so each character is examined
            // once.
            pos = from.IndexOfAny(TaltatiaConstants.NonPrintableChars, pos + 1);
            if (pos < 0)
            {
                break;
            }
            if (buff == null)
                buff = from.ToCharArray();
            buff[pos] = ' ';
        }
        if (buff != null)
            from = new string(buff);
        return from;
    }
    // Replace non valid file chars (| Ascii < 32)
    public static string NormalizeFileName(this string from)
    {
        // Invalid characters are removed, not replaced, so a/b becomes ab. Each pass searches
        // again from the start of the shortened string.
        var invalidchars = Path.GetInvalidFileNameChars();
        if (string.IsNullOrEmpty(from))
            return from;
        while (true)
        {
            int pos = from.IndexOfAny(invalidchars);
            if (pos < 0)
            {
                break;
            }
            from = from.Remove(pos, 1);
        }
        return from;
    }
    // Replace non NCName Xml Tag Char
    public static string NormalizeXmlTagName(this string from)
    {
        // Keeps only NCName characters. An underscore is prefixed when the first kept character
        // cannot start a name, and the result is a single underscore when nothing is kept. For
        // example, 1st item gives _1stitem and !! gives _.
        int len = from.Length;
        StringBuilder sb = new StringBuilder(len); 
        bool first = true;
        for (int i = 0; i < len; i++)
        {
            char c = from[i];
            if (XmlConvert.IsNCNameChar(c))
            {
                if (first)
                {
                    if (!XmlConvert.IsStartNCNameChar(c))
                        sb.Append('_');
                    first=false;
                }
                sb.Append(c);
            }
        }
        if (first)
            sb.Append('_');
        return sb.ToString();
    }
    // Replace non valid path chars (| Ascii < 32)
    public static string NormalizePathName(this string from)
    {
        // Same removal as NormalizeFileName, using the platform's invalid path characters.
        var invalidchars = Path.GetInvalidPathChars();
        if (string.IsNullOrEmpty(from))
            return from;
        while (true)
        {
            int pos = from.IndexOfAny(invalidchars);
            if (pos < 0)
            {
                break;
            }
            from = from.Remove(pos, 1);
        }
        return from;
    }
    /// <summary>
    /// Hashes the bytes of s in enc and returns hex. A null s counts as empty, a null enc as UTF-8,
    /// and lower is passed negated to ToHexString.
    /// </summary>
    public static String GetMd5String(this string s, Encoding? enc, bool lower = true)
    {
        if (s == null)
            s = "";
        if (enc == null)
            enc = Encoding.UTF8;
        MD5? md5 = null;
        // md5 MD5.Create() neni thread-safe
        using (Lock.Scope l = md5CacheLock.EnterScope())
        {
            // The cached instance is taken and the slot cleared under the lock, so no two threads
            // hold the same MD5 object; a thread that finds the slot empty creates its own.
            md5 = md5Cache;
            md5Cache = null;
        }
        if (md5 == null)
            md5 = MD5.Create();

        try
        {
            var data = enc.GetBytes(s);
            data = md5.ComputeHash(data);
            var noLower = !lower;
            return data.ToHexString(null, noLower);
        }
        finally
        {
            // Whether hashing succeeded or threw, the instance goes back into an empty cache slot.
            // If another thread has already refilled the slot, this instance is disposed instead.
            using (Lock.Scope l = md5CacheLock.EnterScope())
            {
                if (md5Cache == null)
                {
                    md5Cache = md5;
                    md5 = null;
                }
            }
            md5?.Dispose();
        }
    }
    /// <summary>
    /// Byte-array counterpart of the string overload, using the same cache handoff.
    /// </summary>
    public static String GetMd5String(this byte[] data, bool lower = true, int offset = 0, int count = int.MaxValue)
    {
        MD5? md5 = null;
        // md5 MD5.Create() neni thread-safe
        using (Lock.Scope l = md5CacheLock.EnterScope())
        {
            md5 = md5Cache;
            md5Cache = null;
        }
        if (md5 == null)
            md5 = MD5.Create();

        try
        {
            // The slice is clamped. Null acts as empty, a negative offset becomes 0, an offset at
            // or past the end hashes nothing, and count is cut to the bytes left, so length 10
            // with offset 4 and the default count hashes 6 bytes.
            if (data == null)
                data = Array.Empty<byte>();
            if (offset < 0)
                offset = 0;
            if (offset >= data.Length)
            {
                offset = 0;
                count = 0;
            }
            if (count > (data.Length - offset))
                count = data.Length - offset;
            data = md5.ComputeHash(data, offset, count);
            var noLower = !lower;
            return data.ToHexString(null, noLower);
        }
        finally
        {
            using (Lock.Scope l = md5CacheLock.EnterScope())
            {
                if (md5Cache == null)
                {
                    md5Cache = md5;
                    md5 = null;
                }
            }
            md5?.Dispose();
        }
    }
    /// <summary>
    /// Stream counterpart, using the same cache handoff; a null stream yields the hash of no bytes.
    /// </summary>
    public static String GetMd5String(this Stream stream, bool lower = true)
    {
        MD5? md5 = null;
        // md5 MD5.Create() neni thread-safe
        using (Lock.Scope l = md5CacheLock.EnterScope())
        {
            md5 = md5Cache;
            md5Cache = null;
        }
        if (md5 == null)
            md5 = MD5.Create();

        try
        {
            byte[] data;
            if (stream == null)
            {
                data = Array.Empty<byte>();
                data = md5.ComputeHash(data);
            }
            else
            {
                // A seekable stream is rewound so the whole content is hashed. A non-seekable
                // stream is hashed from its current position. The stream is left
                // positioned at its end.
                if (stream.CanSeek && stream.Position > 0)
                    stream.Position = 0;
                data = md5.ComputeHash(stream);
            }
            var noLower = !lower;
            return data.ToHexString(null, noLower);
        }
        finally
        {
            using (Lock.Scope l = md5CacheLock.EnterScope())
            {
                if (md5Cache == null)
                {
                    md5Cache = md5;
                    md5 = null;
                }
            }
            md5?.Dispose();
        }
    }

    // ---------------- Extensions ---------------------
    public static int TryParseInt(this string s, int defa = 0)
    {
        // Null or unparsable text gives defa; int.TryParse uses the current culture.
        if (s == null)
            return defa;
        if (int.TryParse(s, out int ret))
            return ret;
        return defa;
    }
    public static long TryParseLong(this string s, long defa = 0)
    {
        // Null or unparsable text gives defa, parsed in the current culture.
        if (s == null)
            return defa;
        if (long.TryParse(s, out long ret))
            return ret;
        return defa;
    }
    /// <summary>
    /// Commas become dots before parsing with the invariant culture, so 3,5 and 3.5 both give 3.5,
    /// while 1,234.5 turns into 1.234.5 and yields defa.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static double TryParseDouble(this string? s, double defa = 0)
    {
        if (s == null)
            return defa;
        if (double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ret))
            return ret;
        return defa;
    }
    /// <summary>
    /// Returns the recognised value, or defa for empty or unknown text.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryParseBool(this string s, bool defa = false)
    {
        if (s.TryParseBool(out bool ret))
            return ret;
        return defa;
    }
    public static bool TryParseBool(this string s, out bool ret)
    {
        // Recognises true, on, yes and 1, and false, off, no and 0, ignoring case. The return
        // value says whether s was recognised; ret is false when it was not.
        ret = false;
        if (s.IsEmpty())
        {
            return false;
        }
        else if (s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("1", StringComparison.OrdinalIgnoreCase))
        {
            ret = true;
            return true;
        }
        else if (s.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            ret = false;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Enum.TryParse also accepts numeric text, including values that name no member.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool TryParseEnum<T> (this string s, bool ignoreCase, out T ret) where T : struct
    {
         return Enum.TryParse<T>(s, ignoreCase, out ret);
    }

    /// <summary>
    /// Null text returns defa directly; ignoreCase is off by default.
    /// </summary>
    public static T TryParseEnum<T> (this string s, T defa=default, bool ignoreCase=false) where T: struct
    {
        if (s == null)
            return defa;
        if (s.TryParseEnum<T>(ignoreCase, out T ret))
            return ret;
        return defa;
    }

    /// <summary>
    /// Skips the leading non-digit characters and parses the rest, so AB12 gives 12.
    /// </summary>
    public static int GetRowIndexFromCellReference(this string str)
    {
        string strNumbers = "";

        //extract letters
        foreach (char chr in str)
        {
            if (!char.IsNumber(chr))
            {
                strNumbers = strNumbers + chr;
            }
            else
            {
                break;
            }
        }

        int retval = 0;
        // Text without digits, or with anything after them as in A1B, fails to parse and gives 0.
        int.TryParse(str.Substring(strNumbers.Length), out retval);
        return retval;
    }

    /// <summary>
    /// Takes the text after the last backslash (forward slashes are not split on) and passes it
    /// through ReplaceInvalidFileNameChars with an empty replacement.
    /// </summary>
    public static String PathGetFileName(this string str)
    {
        int pos = PBRightPos(str, "\\");
        if (pos > 0)
            return PBMid(str, pos + 1).ReplaceInvalidFileNameChars();
        else
            return str.ReplaceInvalidFileNameChars();
    }

    /// <summary>
    /// The extension comes from the file name only, so a dot in a folder name is ignored. file.txt
    /// gives .txt, or txt with removeDot, and the result is trimmed.
    /// </summary>
    public static String PathGetExtension(this string str, bool removeDot = false)
    {
        if (string.IsNullOrEmpty(str))
            return "";
        string pgfn = PathGetFileName(str);
        int pos = PBRightPos(pgfn, ".");
        if (pos > 0)
        {
            if (removeDot)
                pos++;
            return PBTrim(PBMid(pgfn, pos));
        }
        else
            return "";
    }
    /// <summary>
    /// Uses an empty replacement.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static String ReplaceInvalidFileNameChars(this string str)
    {
        return ReplaceInvalidFileNameChars(str, "");
    }
    public static String ReplaceInvalidFileNameChars(this string str, string cim)
    {
        // Input without invalid characters is returned as the same instance. Otherwise the
        // replacement is cleaned first so it cannot bring an invalid character back, then
        // ReplaceChars runs over the full invalid set.
        if (str.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            if(cim!="")
                cim=ReplaceInvalidFileNameChars(cim, "");
            return ReplaceChars(str, false, new string(Path.GetInvalidFileNameChars()), cim);
        }
        else
            return str;
    }
    /// <summary>
    /// Uses an empty replacement.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static String ReplaceInvalidPathChars(this string str)
    {
        return ReplaceInvalidPathChars(str, "");
    }
    public static String ReplaceInvalidPathChars(this string str, string cim)
    {
        // Same scheme as the file-name variant, with invalid path characters.
        if (str.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            if(cim!="")
                cim=ReplaceInvalidPathChars(cim, "");
            return ReplaceChars(str, false, new string(Path.GetInvalidPathChars()), cim);
        }
        else
            return str;
    }

    /// <summary>
    /// Two null arrays count as equal and one null as unequal; otherwise the lengths and every
    /// element must match by code unit.
    /// </summary>
    public static bool CompareCharArray(char[] array1, char[] array2)
    {
        if (array1 == null && array2 == null)
            return true;
        if (array1 == null || array2 == null)
            return false;
        if (array1.Length != array2.Length)
            return false;
        int len = array1.Length;     // optimize: zjistime si pocet polozek jenom jednou
        for (int i = 0; i < len; i++)
        {
            if (array1[i] != array2[i])
                return false;
        }
        return true;
    }
    /// <summary>
    /// Ordinal == test against each value; a null s matches a null entry.
    /// </summary>
    public static bool In(this string s, params string[] values)
    {
        foreach (var v in values)
        {
            if (v == s)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Same test using the given StringComparison, through string.Equals.
    /// </summary>
    public static bool In(this string s, StringComparison comparison, params string[] values)
    {
        foreach (var v in values)
        {
            if (string.Equals(v, s, comparison))
                return true;
        }
        return false;
    }
    /// <summary>
    /// List counterpart of the ordinal test.
    /// </summary>
    public static bool In(this string s, List<string> values)
    {
        foreach (var v in values)
        {
            if (v == s)
                return true;
        }
        return false;
    }
    /// <summary>
    /// List counterpart of the StringComparison test.
    /// </summary>
    public static bool In(this string s, StringComparison comparison, List<string> values)
    {
        foreach (var v in values)
        {
            if (string.Equals(v, s, comparison))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Splits a join condition such as t.id=P.tid and t.k=P.k into column pairs. Conditions are
    /// split only on and in lower, upper or title case, and each is split at its first =, with
    /// spaces kept. Only the left side's prefix before its first dot is examined: if it is all
    /// upper case the left side is the parent, otherwise it is one of my columns. The example gives
    /// t.id, t.k and p.tid, p.k, all lower-cased.
    /// </summary>
    public static void ParseFWhere(string f_where, out string[] myColumns, out string[] parentColumns)
    {
        string[] swps = f_where.Split(new string[] { " and ", " AND ", " And " }, StringSplitOptions.RemoveEmptyEntries);
        int cnt = swps.Length;
        myColumns = new string[cnt];
        parentColumns = new string[cnt];
        for (int i = 0; i < cnt; i++)
        {
            string swp = swps[i];
            int ip = PBPos(swp, "=");
            string s1 = PBLeft(swp, ip - 1);
            string s2 = PBMid(swp, ip + 1);

            ip = PBPos(s1, ".");
            var prefix = PBLeft(s1, ip - 1);
            string s3, s4;
            if (prefix.Equals(PBUpper(prefix), StringComparison.Ordinal))
            {
                s4 = PBLower(s1);
                s3 = PBLower(s2);
            }
            else
            {
                s3 = PBLower(s1);
                s4 = PBLower(s2);
            }
            myColumns[i] = s3;
            parentColumns[i] = s4;
        }
    }
    #region StringItem

    /// <summary>
    /// Uses the character with code 4 as the separator.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static String GetStringItem(ref String s)
    {
        return GetStringItem(ref s, "\x0004");
    }
    public static String GetStringItem(ref String s, String odd)
    {
        // Returns the text before the first separator and removes it, together with the whole
        // separator, from s. Without a separator the whole text is returned and s becomes empty.
        // Example: a|b|c gives a and leaves b|c.
        int i = IndexOfOrdinal(s, odd);
        String ret;
        if (i >= 0)
        {
            ret = s.Substring(0, i);
            s = s.Substring(i + odd.Length);
        }
        else
        {
            ret = s;
            s = "";
        }
        return ret;
    }
    #endregion StringItem
}
