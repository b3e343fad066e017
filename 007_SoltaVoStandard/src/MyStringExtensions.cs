using System;


using System.Linq;




namespace SoltaVo.Standard

{
    /// <summary>
    /// Positions in the PB-prefixed helpers are 1-based, in the manner of Basic's Pos and Mid.
    /// </summary>
    public class MyStringExtensions
    {

        // (3) Right: ziska N posledních bytes

        // s=Right("abcd",2) --> s="cd"

        public static string Right(string param, int length)

        {

            //start at the index based on the lenght of the sting minus

            //the specified lenght and pass in the lenght of the sting

            //minus that overage

            return param.Substring(param.Length - length, length);

        }



        /// hodnota direktivy v parametri dir=xxxx;

        public static string GetDirective(string str, string dir, StringComparison comparsionType, string empty)

        {

            // A null or empty input returns string.Empty here, not the caller's empty value, which
            // is only returned later when the directive key is absent.
            if ((string.IsNullOrEmpty(str)))

                return string.Empty;

            // This presence check is always ordinal, so with a case-insensitive comparison the
            // name must still appear in its exact case somewhere in str, or the result is empty.
            if (!(str.Contains(dir)))

                return string.Empty;

            // PBPos is 1-based and returns 0 for "not found", so every zero test below means
            // "missing".
            int ixDir = PBPos(str, "#" + dir + "=", comparsionType);

            int ixBegin = PBPos(str, "#" + dir + "_BEGIN;", comparsionType);

            int ixEnd = 0;

            // Block form is #dir_BEGIN;value#dir_END; and is used only when both markers are
            // found.
            if (ixBegin != 0)

            {

                ixEnd = PBPos(str, "#" + dir + "_END;", comparsionType);

                if (ixEnd == 0)

                    ixBegin = 0; // chyba, nemohu najit konec

            }



            // When both forms exist, a block that starts at or before the #dir= form wins.
            if ((ixBegin <= ixDir) && (ixBegin != 0))

                ixDir = 0;



            int ixStart;

            if (ixDir == 0)

            {

                // For example, "#A_BEGIN;x;y#A_END;" gives ixBegin=1 and ixStart=1+1+1+7=10, so
                // the value "x;y" may contain semicolons.
                if (ixBegin != 0)

                    ixStart = ixBegin + "#".Length + dir.Length + "_BEGIN;".Length;

                else

                    return empty;

            }

            else

            {

                ixStart = ixDir + "#".Length + dir.Length + "=".Length;

                // For example, "#A=5;x" gives ixDir=1, ixStart=4 and ixEnd=5, so the length is 1
                // and the value is "5".
                ixEnd = PBPos(str, ";", ixDir + 1, comparsionType);

                // With no closing semicolon, the value runs to the end of the string.
                if (ixEnd <= 0)

                    ixEnd = str.Length + 1;

            }

            return PBMid(str, ixStart, (ixEnd - ixStart));

        }



        public static string GetDirective(string str, string dir) => GetDirective(str, dir, StringComparison.Ordinal, "");



        public static string GetDirective(string str, string dir, string empty) => GetDirective(str, dir, StringComparison.Ordinal, empty);



        public static string GetDirective(string str, string dir, StringComparison comparsionType) => GetDirective(str, dir, comparsionType, "");



        /// hodnota direktivy v xml parametr dir{xxxx}

        public static string GetXmlDirective(string sParameters, string sDirective)

        {

            string result = string.Empty;

            string dir = sDirective + "{";

            string dirEnd = "}";

            // The value ends at the first "}" after "dir{", so nested braces are not supported.
            if ((sParameters.Contains(dir)) && (!string.IsNullOrEmpty(sParameters)) && (!string.IsNullOrEmpty(sDirective))

              && (sParameters.Contains(dir)) && (sParameters.Contains(dirEnd)))

            {

                result = sParameters.Substring(sParameters.IndexOf(dir) + dir.Length,

                    sParameters.IndexOf(dirEnd, sParameters.IndexOf(dir) + dir.Length) - sParameters.IndexOf(dir) - dir.Length);

            }

            return result;

        }



        // (6) Pos: vrátí pozici rested øetìzu

        // s=Pos("dobrý den"," den") --> s=6

        public static int PBPos(string str, string what, StringComparison comparsionType)

        {

            // returns the first location of one string 

            // inside another string

            try

            {

                // IndexOf returns -1 for "not found", so this gives 0, the same value as for any
                // exception.
                return str.IndexOf(what, comparsionType) + 1;

            }

            catch

            {

                return 0;

            }

        }



        // (6b) Pos: vrátí pozici rested øetìzu od bodu od

        public static int PBPos(string str, string what, int from, StringComparison comparsionType)

        {

            // returns the first location of one string 

            // inside another string

            try

            {

                // Start positions below 1 are clamped to the first character.
                if (from <= 0) from = 1;

                return str.IndexOf(what, from - 1, comparsionType) + 1;

            }

            catch

            {

                return 0;

            }

        }



        // (8) Mid: vrátí èást øetìzu od urèité pozice

        public static string PBMid(string str, int from)

        {

            // returns all characters of a string from the specified character 

            // to the end of the string

            try

            {

                if (from <= 0) from = 1;

                return str.Substring(from - 1, str.Length - from + 1);

            }

            catch

            {

                return "";

            }

        }



        // (8b) Mid: vrátí èást øetìzu zadané délky od urèité pozice

        public static string PBMid(string str, int from, int len)

        {

            try

            {

                if (from <= 0) from = 1;

                // A length past the end is shortened to the rest of the string; for example,
                // PBMid("abcd",3,10) gives "cd".
                if (len > str.Length - from + 1) len = str.Length - from + 1;

                return str.Substring(from - 1, len);

            }

            catch

            {

                return "";

            }

        }



        // (9) ReplaceAll: nahradí výskyty øetìzce, nahrazuje celé èásti

        public static string ReplaceAll(string str, string co, string cim)

        {

            // replaces one part of a string by the another part

            // does also recursive replacing

            // returns the replaced string

            try

            {

                int ixdo = -1, ixdoDo = -1;



                str = str.Replace(co, cim);

                // Replacement repeats only while the first remaining occurrence moves forward, so
                // a cim that recreates co cannot loop forever; for example, co="aa" and cim="a"
                // turn "aaaa" into "aa" and then "a".
                while (true)

                {

                    ixdo = str.IndexOf(co, StringComparison.Ordinal);

                    if (ixdo < 0) break;

                    if (ixdo <= ixdoDo) break;

                    ixdoDo = ixdo;

                    str = str.Replace(co, cim);

                }

                return str;

            }

            catch

            {

                return "";

            }

        }



        // (11) Substitute: nahrazuje øetìzce v textu

        public static string Substitute(string str, string sub)

        {

            // Šablona je zadána jako <pùvodni øetìzec>|<nový øetìzec>

            // Každá dvojice øetìzcù je oddìlena znakem |   Teoreticky je

            // moné zadat i více dvojic øetìzcù. V takovém pøípadì musí

            // být kadá dvojice v uvedeném tvaru.

            try

            {

                string co = "";

                string cim = "";

                int ix = -1;

                // Items are consumed in pairs, co|cim|; a trailing item without a partner is
                // ignored, and pairs with an empty co are skipped.
                while (true)

                {

                    ix = sub.IndexOf("|");

                    if (ix < 0)

                    {

                        break;

                    }

                    co = sub.Substring(0, ix);

                    sub = sub.Substring(ix + 1);

                    ix = sub.IndexOf("|");

                    if (ix < 0)

                    {

                        break;

                    }

                    cim = sub.Substring(0, ix);

                    sub = sub.Substring(ix + 1);



                    // replace existing fields

                    if (co != "")

                    {

                        str = str.Replace(co, cim);

                    }

                }

                return str;

            }

            catch

            {

                return "";

            }

        }



        public static string GetSubstitute(string co, string sub)

        {

            // get the substitute

            // if exits directive co|text

            if (co == "") { return ""; }



            try

            {

                string result;



                // Wrapping the key in bars makes it match only a whole item; for example, with sub
                // "a|1|b|2|" and co "b" the result is "2".
                co = "|" + co + "|";

                sub = "|" + sub;



                // najdu pozici zadaneho param name

                int ix = sub.IndexOf(co);

                if (ix < 0) { return ""; }



                sub = sub.Substring(ix + co.Length);

                ix = sub.IndexOf("|");

                // The value must be followed by a bar, so a last value without a trailing "|"
                // yields "".
                if (ix < 0)

                { return ""; }



                result = sub.Substring(0, ix);



                return result;

            }

            catch

            { return ""; }

        }



        // (12) GetString: vrátí èást øetìzce vyøíznutého vymezenými textem, prázdný pokud nenajde

        public static string GetString(string str, string odkud, string kam) => GetString(str, odkud, kam, "");



        /// <summary>
        /// This uses the string overload of IndexOf, which compares using the current culture.
        /// </summary>
        public static string GetString(string str, string odkud, string kam, string empty)

        {

            // returns substring from str between (exluding) odkud a kam

            // or empty string if variajble is not present

            int ix = str.IndexOf(odkud);

            if (ix < 0) { return empty; }

            str = str.Substring(ix + odkud.Length);

            ix = str.IndexOf(kam);

            if (ix < 0) { return empty; }

            string result = str.Substring(0, ix);

            // An empty match between the markers is reported as the empty value, the same as when
            // a marker is not found.
            if (result == "") { return empty; }

            return result;

        }



        // (13) ReplaceFormat: doplní øetìzec v závorkách formátem

        // A:=PBReplaceFormat('Abbb#FORMATN(1234567.89)')   by mìlo dát

        // A = "Abbb1.234.567,89"

        public static string ReplaceFormat(string str)

        {

            // doplní øetìzec v závorkách formátem

            // A:=PBReplaceFormat('Abbb#FORMATN(1234567.89)')   by mìlo dát

            // A = "Abbb1.234.567,89"

            string result = "";

            // Parsing uses "." as the decimal separator regardless of culture, while ToString
            // below formats with the current culture's separators.
            System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

            nfi.NumberDecimalSeparator = ".";



            double d = 0;

            int ix;

            string val, format;



            while (true)

            {

                ix = str.IndexOf("#FORMATN(");

                if (ix < 0) { break; }

                result = result + str.Substring(0, ix);

                // 9 is the length of "#FORMATN(".
                str = str.Substring(ix + 9);

                ix = str.IndexOf(")");

                // With no closing ")", the loop stops; the marker text is dropped and the rest is
                // appended unchanged.
                if (ix < 0) { break; }

                val = str.Substring(0, ix);

                str = str.Substring(ix + 1);



                format = "###,###,###,##0.00";

                ix = val.IndexOf(",");

                // A comma after the first character separates a custom format string; a comma at
                // index 0 is not treated as one.
                if (ix > 0)

                {

                    format = val.Substring(ix + 1);

                    val = val.Substring(0, ix);

                }

                try

                {

                    // If the text does not parse, it is copied through unformatted.
                    d = Double.Parse(val, nfi);

                    val = d.ToString(format);

                }

                catch (Exception)

                {

                }



                result = result + val;



            }

            result = result + str;



            return result;

        }





        public static string StringItem(string s, int idx) => StringItem(s, idx, "\u0004");



        public static string StringItem(string s, int idx, string odd)

        {

            // The appended separator lets the last item be found like the others; idx is 1-based,
            // and idx <= 0 returns "".
            s = s + odd;

            int ix;

            for (int i = 1; i <= idx; i++)

            {

                ix = s.IndexOf(odd);

                if (ix < 0) { return ""; }



                if (i == idx)

                {

                    return s.Substring(0, ix);

                }

                // Math.Max keeps the scan advancing when the separator is empty.
                s = s.Substring(ix + Math.Max(odd.Length, 1));

            }



            return "";

        }



        public static string GetStringItem(ref string s) => GetStringItem(ref s, "\u0004");



        /// <summary>
        /// This returns the first item and removes it and its separator from s; when no separator
        /// is present, the whole string is returned and s becomes "".
        /// </summary>
        public static string GetStringItem(ref string s, string odd)

        {

            string result = "";

            int ix = s.IndexOf(odd);



            if (ix >= 0)

            {

                result = s.Substring(0, ix);

                s = s.Substring(ix + Math.Max(odd.Length, 1));

            }

            else

            {

                result = s;

                s = "";

            }

            return result;

        }



        /// <summary>
        /// This removes characters that Windows does not allow in file names.
        /// </summary>
        public static string ValidFileName(string s)

        {

            s = ReplaceAll(s, "\\", ""); // '\'

            s = ReplaceAll(s, "/", ""); // '/'

            s = ReplaceAll(s, "?", ""); // '?'

            s = ReplaceAll(s, ":", ""); // ':'

            s = ReplaceAll(s, "*", ""); // '*'

            s = ReplaceAll(s, "\"", ""); // '"'

            s = ReplaceAll(s, ">", ""); // '>'

            s = ReplaceAll(s, "<", ""); // '<'

            s = ReplaceAll(s, "|", ""); // '|'

            return s;

        }



    }

}
