/*
 * Builds filter condition text from a column name, an operator code and entered values, in two
 * dialects: SQL text from the SQL* methods and DW expression text from the DW* methods.
 * SQLEvaluateFilter and DWEvaluateFilter pick a string, date/time or numeric builder from the
 * column type. Each builder splits multi-value input on spaces, handles single values in a switch,
 * recurses for ranges, and wraps most '!' operators in "( not (...))". Relative dates travel as
 * ordinary DateTime values in years 8000–8022, or 8100–8122 with the end-of-day flag;
 * GetSpecialDateWithOffsetDate encodes them, GetSpecialDateAndOffsetFromDate decodes them, and the
 * date builders resolve them against a reference date. Lookup tables map FilterOperatorsEnum
 * values to list indexes and operator strings, and IsValidString checks entered text per mask
 * type.
 */
using SyviRo.Loader.CommunicationCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyviRo.Utils;

/// <summary>
/// Třída se statickými metodami pro platformově nezávislé operace s výrazy pro filtr.
/// </summary>
public static class FilterExpressionUtils
{
    /// <summary>
    /// Nastaveni textu pro oddelovac slov v search
    /// </summary>
    private const char search_separator = ' ';
    /// <summary>
    /// Nastaveni textu pro oddelovac od do  v search
    /// </summary>
    private const char oddo_separator = '-';

    /// <summary>
    /// The lookup runs again on every access, so each text method sees the current registration;
    /// whenever it yields null, the methods use their built-in Czech strings.
    /// </summary>
    private static ISpecialDateText? SpecialDateText => TaltatiaAppDomain.CurrentDomain.GetDataObject<ISpecialDateText>("SpecialDateText");

    /// <summary>
    /// Metoda vraci cestinu textu pro specialni datum
    /// </summary>
    public static string GetSpecialDateText(SpecialDate specialDate)
    {
        // A registered provider supplies every special-date label, and the switch below runs only
        // when there is none.
        if (SpecialDateText != null)
            return SpecialDateText.GetSpecialDateText(specialDate);

        switch (specialDate)
        {
            case SpecialDate.Date:
                return "Datum";
            case SpecialDate.Today:
                return "Dnešní den";
            case SpecialDate.FirstDayOfWeek:
                return "První den týdne";
            case SpecialDate.LastDayOfWeek:
                return "Poslední den týdne";
            case SpecialDate.FirstDayOfMonth:
                return "První den měsíce";
            case SpecialDate.LastDayOfMonth:
                return "Poslední den měsíce";
            case SpecialDate.FirstDayOfQuarter:
                return "První den kvartálu";
            case SpecialDate.LastDayOfQuarter:
                return "Poslední den kvartálu";
            case SpecialDate.FirstDayOfHalfyear:
                return "První den pololetí";
            case SpecialDate.LastDayOfHalfyear:
                return "Poslední den pololetí";
            case SpecialDate.FirstDayOfYear:
                return "První den roku";
            case SpecialDate.LastDayOfYear:
                return "Poslední den roku";
        }

        // Reached only for a SpecialDate value the switch doesn't list, such as an integer cast to
        // the enum.
        throw new ApplicationException("Unknown type of SpecialDate");
    }

    /// <summary>
    /// Splits a generated condition-column name into base column, row order and suffix. At most one
    /// suffix is stripped, the first from ConditionColumnSuffixes that ends the name; then the
    /// integer after the last "_xspx_" is read. Example: "price_xspx_3_operator" gives column
    /// "price", condRowOrder 3 and suffix "_operator". Returns false with column empty when the
    /// marker is missing, the marker starts the name, or no integer follows it. In that case suffix
    /// may already hold the stripped suffix.
    /// </summary>
    public static bool TryParseConditionColumnName(string columnName, out string column, out int condRowOrder, out string suffix)
    {
        column = "";
        condRowOrder = 0;
        suffix = "";

        if (string.IsNullOrEmpty(columnName))
            return false;

        string work = columnName;
        // Only the first matching suffix is removed; the loop breaks right after it.
        for (int i = 0; i < ConditionColumnSuffixes.Count; i++)
        {
            string suf = ConditionColumnSuffixes[i];
            if (work.EndsWith(suf, StringComparison.Ordinal))
            {
                suffix = suf;
                work = work.Substring(0, work.Length - suf.Length);
                break;
            }
        }

        int pos = work.LastIndexOf("_xspx_", StringComparison.Ordinal);
        // A marker at position 0 is rejected too, because the base column would be empty.
        if (pos <= 0)
            return false;

        string rowOrderPart = work.Substring(pos + "_xspx_".Length);
        // NumberStyles.Integer with the invariant culture accepts a leading sign and surrounding
        // spaces, so "_xspx_-2" gives -2; an empty or non-numeric tail returns false.
        if (rowOrderPart.Length == 0 || !int.TryParse(rowOrderPart, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out condRowOrder))
        {
            condRowOrder = 0;
            return false;
        }

        column = work.Substring(0, pos);
        return true;
    }

    /// <summary>
    /// Metoda vraci cestinu textu pro specialni datum filtru s offsetem
    /// </summary>
    public static string GetSpecialDateOffsetTypeText(SpecialDateOffsetType specialDateOffsetType)
    {
        // As in GetSpecialDateText, a registered provider replaces the built-in unit labels.
        if (SpecialDateText != null)
            return SpecialDateText.GetSpecialDateOffsetTypeText(specialDateOffsetType);

        switch (specialDateOffsetType)
        {
            case SpecialDateOffsetType.Days:
                return "Dny";
            case SpecialDateOffsetType.Weeks:
                return "Týdny";
            case SpecialDateOffsetType.Months:
                return "Měsíce";
            case SpecialDateOffsetType.Quarters:
                return "Kvartály";
            case SpecialDateOffsetType.Halfyears:
                return "Pololetí";
            case SpecialDateOffsetType.Years:
                return "Roky";
        }

        throw new ApplicationException("Unknown type of SpecialDateOffsetType");
    }

    /// <summary>
    /// Metoda vraci cestinu textu pro specialni datum filtru s offsetem
    /// </summary>
    public static string GetSpecialDateWithOffsetText(
        SpecialDate specialDate,
        SpecialDateOffsetType specialDateOffsetType,
        int specialDateOffset,
        bool isFilterToWithTime)
    {
        // Builds the label in steps. The base label comes first, then the sign as a separate " + "
        // or " - " token with the absolute offset. The lowercased unit follows only when the
        // offset is nonzero, and the end-of-day label comes last. Example with the built-in texts:
        // Today, Days, -3, true gives "Dnešní den - 3 (dny) (do konce dne)".
        string strSpecialDateWithOffset = GetSpecialDateText(specialDate);
        if (specialDateOffset > 0)
            strSpecialDateWithOffset = strSpecialDateWithOffset + " + " + specialDateOffset.ToString();
        else if (specialDateOffset < 0)
            strSpecialDateWithOffset = strSpecialDateWithOffset + " - " + Math.Abs(specialDateOffset).ToString();

        if (specialDateOffset != 0)
            strSpecialDateWithOffset = strSpecialDateWithOffset + " (" + GetSpecialDateOffsetTypeText(specialDateOffsetType).ToLowerInvariant() + ")";

        // The end-of-day part is added whether or not there is an offset.
        if (isFilterToWithTime)
            strSpecialDateWithOffset = strSpecialDateWithOffset + " (" + GetSpecialDateToDayEndText() + ")";

        return strSpecialDateWithOffset;
    }

    /// <summary>
    /// Metoda vraci cestinu textu pro 'do konce dne'
    /// </summary>
    public static string GetSpecialDateToDayEndText()
    {
        // The provider also supplies this label when one is registered.
        if (SpecialDateText != null)
            return SpecialDateText.GetToDayEndText();

        return "do konce dne";
    }

    /// <summary>
    /// Metoda vraci cestinu textu pro specialni datum filtru s offsetem
    /// </summary>
    public static string GetGeneralDateText(DateTime dt, string mask)
    {
        // Only encoded relative dates become labels. A plain date decodes to SpecialDate.Date and
        // is formatted with the caller's mask, so the returned text is either a date or a
        // description like "První den měsíce + 2 (měsíce)".
        GetSpecialDateAndOffsetFromDate(dt, out var specialDate, out var specialDateOffsetType, out var specialDateOffset, out var isFilterToWithTime);
        string generalDateString;
        if (specialDate == SpecialDate.Date)
            generalDateString = dt.PBStringFormat(mask);
        else
            generalDateString = GetSpecialDateWithOffsetText(
                specialDate,
                specialDateOffsetType,
                specialDateOffset,
                isFilterToWithTime);

        return generalDateString;
    }

    /// <summary>
    /// Metoda vraci datum platne k danemu specialni datu ponemu offsetu
    /// </summary>
    public static DateTime GetSpecialDateWithOffsetDate(
        SpecialDate specialDate,
        SpecialDateOffsetType specialDateOffsetType,
        int specialDateOffset,
        DateTime originalDate)
    {
        // Delegates with isFilterToWithTime false, so the result carries no end-of-day shift.
        return GetSpecialDateWithOffsetDate(specialDate, specialDateOffsetType, specialDateOffset, originalDate, false);
    }

    /// <summary>
    /// Metoda vraci datum platne k danemu specialni datu ponemu offsetu
    /// </summary>
    public static DateTime GetSpecialDateWithOffsetDate(
        SpecialDate specialDate,
        SpecialDateOffsetType specialDateOffsetType,
        int specialDateOffset,
        DateTime originalDate,
        bool isFilterToWithTime)
    {
        // Encodes a relative date as an ordinary DateTime. The SpecialDate picks a base year two
        // apart (Today 8000, FirstDayOfWeek 8002, up to LastDayOfYear 8020). The offset type and
        // offset then add days or minutes, and the end-of-day flag adds 100 years.
        // GetSpecialDateAndOffsetFromDate undoes each step in reverse, so any constant changed
        // here must change there too.
        DateTime specialDateTime = originalDate;
        switch (specialDate)
        {
            case SpecialDate.Date:
                // A plain date comes back unchanged; the offset and the end-of-day flag are
                // ignored for it.
                return originalDate;
            case SpecialDate.Today:
                specialDateTime = new DateTime(8000, 1, 1);
                break;
            case SpecialDate.FirstDayOfWeek:
                specialDateTime = new DateTime(8002, 1, 1);
                break;
            case SpecialDate.LastDayOfWeek:
                specialDateTime = new DateTime(8004, 1, 1);
                break;
            case SpecialDate.FirstDayOfMonth:
                specialDateTime = new DateTime(8006, 1, 1);
                break;
            case SpecialDate.LastDayOfMonth:
                specialDateTime = new DateTime(8008, 1, 1);
                break;
            case SpecialDate.FirstDayOfQuarter:
                specialDateTime = new DateTime(8010, 1, 1);
                break;
            case SpecialDate.LastDayOfQuarter:
                specialDateTime = new DateTime(8012, 1, 1);
                break;
            case SpecialDate.FirstDayOfHalfyear:
                specialDateTime = new DateTime(8014, 1, 1);
                break;
            case SpecialDate.LastDayOfHalfyear:
                specialDateTime = new DateTime(8016, 1, 1);
                break;
            case SpecialDate.FirstDayOfYear:
                specialDateTime = new DateTime(8018, 1, 1);
                break;
            case SpecialDate.LastDayOfYear:
                specialDateTime = new DateTime(8020, 1, 1);
                break;
        }
        // Day offsets are stored as the day count itself: +5 puts the date 5 days after the base,
        // while -5 puts it 100 + 5 = 105 days after. The decoder reads up to 100 days as positive
        // and more as negative, so positive day offsets round-trip only up to 100.
        if (specialDateOffsetType == SpecialDateOffsetType.Days)
        {
            if (specialDateOffset > 0)
                specialDateTime = specialDateTime.AddDays(specialDateOffset);
            else if (specialDateOffset < 0)
                specialDateTime = specialDateTime.AddDays(100 + Math.Abs(specialDateOffset));
        }
        else
        {
            // Other units first move the date a fixed 301 to 305 days (Weeks 301 through Years
            // 305) to mark the unit. The offset is then stored as minutes into that day with the
            // same +100 rule for negatives. Example: Today, Months, -2 gives base year 8000 plus
            // 302 days plus 102 minutes, a time of 01:42.
            switch (specialDateOffsetType)
            {
                case SpecialDateOffsetType.Weeks:
                    specialDateTime = specialDateTime.AddDays(301);
                    break;
                case SpecialDateOffsetType.Months:
                    specialDateTime = specialDateTime.AddDays(302);
                    break;
                case SpecialDateOffsetType.Quarters:
                    specialDateTime = specialDateTime.AddDays(303);
                    break;
                case SpecialDateOffsetType.Halfyears:
                    specialDateTime = specialDateTime.AddDays(304);
                    break;
                case SpecialDateOffsetType.Years:
                    specialDateTime = specialDateTime.AddDays(305);
                    break;
            }
            // Offset minutes must stay within the day, because the decoder reads the unit from
            // whole days and the offset from the time of day.
            if (specialDateOffset > 0)
                specialDateTime = specialDateTime.AddMinutes(specialDateOffset);
            else if (specialDateOffset < 0)
                specialDateTime = specialDateTime.AddMinutes(100 + Math.Abs(specialDateOffset));
        }
        // Moving 8000–8020 bases into 8100–8120 marks the end-of-day flag; the decoder checks for
        // it first and removes it.
        if (isFilterToWithTime)
            specialDateTime = specialDateTime.AddYears(100);
        return specialDateTime;
    }

    /// <summary>
    /// Metoda vraci specialni datum a offset z daneho datumu
    /// </summary>
    public static void GetSpecialDateAndOffsetFromDate(
        DateTime date,
        out SpecialDate specialDate)
    {
        // Keeps only the SpecialDate; offset type, offset and end-of-day flag are discarded.
        GetSpecialDateAndOffsetFromDate(date, out specialDate, out _, out _, out _);
    }

    /// <summary>
    /// Metoda vraci specialni datum a offset z daneho datumu
    /// </summary>
    public static void GetSpecialDateAndOffsetFromDate(
        this DateTime date,
        out SpecialDate specialDate,
        out SpecialDateOffsetType specialDateOffsetType,
        out int specialDateOffset)
    {
        // Usable as an extension on DateTime; only the end-of-day flag is discarded.
        GetSpecialDateAndOffsetFromDate(date, out specialDate, out specialDateOffsetType, out specialDateOffset, out _);
    }

    /// <summary>
    /// Metoda vraci specialni datum, offset a zda je cast do konce dne, z daneho datumu
    /// </summary>
    public static void GetSpecialDateAndOffsetFromDate(
        DateTime date,
        out SpecialDate specialDate,
        out SpecialDateOffsetType specialDateOffsetType,
        out int specialDateOffset,
        out bool isFilterToWithTime)
    {
        // Filled by the branch below with the base of the matched window; the day and minute
        // differences from it give the offset.
        DateTime shortDatePart;
        specialDate = SpecialDate.Date;
        specialDateOffsetType = SpecialDateOffsetType.Days;

        // compareDate keeps the undecoded value. It is used only when the year after any shift is
        // 8022, which matches no window, so specialDate stays Date.
        DateTime compareDate = date;
        // Years 8100–8122 carry the end-of-day flag, and subtracting 100 years restores the
        // encoded base range before decoding.
        if (date.Year >= 8100 && date.Year <= 8122)
        {
            date = date.AddYears(-100);
            isFilterToWithTime = true;
        }
        else
        {
            isFilterToWithTime = false;
        }

        // Each SpecialDate owns a two-year window from its base year, so the encoder's added days
        // land inside it as long as they stay below two years.
        if (date.Year >= 8000 && date.Year <= 8022)
        {
            if (date.Year >= 8000 && date.Year < 8002)
            {
                specialDate = SpecialDate.Today;
                shortDatePart = new DateTime(8000, 1, 1);
            }
            else if (date.Year >= 8002 && date.Year < 8004)
            {
                specialDate = SpecialDate.FirstDayOfWeek;
                shortDatePart = new DateTime(8002, 1, 1);
            }
            else if (date.Year >= 8004 && date.Year < 8006)
            {
                specialDate = SpecialDate.LastDayOfWeek;
                shortDatePart = new DateTime(8004, 1, 1);
            }
            else if (date.Year >= 8006 && date.Year < 8008)
            {
                specialDate = SpecialDate.FirstDayOfMonth;
                shortDatePart = new DateTime(8006, 1, 1);
            }
            else if (date.Year >= 8008 && date.Year < 8010)
            {
                specialDate = SpecialDate.LastDayOfMonth;
                shortDatePart = new DateTime(8008, 1, 1);
            }
            else if (date.Year >= 8010 && date.Year < 8012)
            {
                specialDate = SpecialDate.FirstDayOfQuarter;
                shortDatePart = new DateTime(8010, 1, 1);
            }
            else if (date.Year >= 8012 && date.Year < 8014)
            {
                specialDate = SpecialDate.LastDayOfQuarter;
                shortDatePart = new DateTime(8012, 1, 1);
            }
            else if (date.Year >= 8014 && date.Year < 8016)
            {
                specialDate = SpecialDate.FirstDayOfHalfyear;
                shortDatePart = new DateTime(8014, 1, 1);
            }
            else if (date.Year >= 8016 && date.Year < 8018)
            {
                specialDate = SpecialDate.LastDayOfHalfyear;
                shortDatePart = new DateTime(8016, 1, 1);
            }
            else if (date.Year >= 8018 && date.Year < 8020)
            {
                specialDate = SpecialDate.FirstDayOfYear;
                shortDatePart = new DateTime(8018, 1, 1);
            }
            else if (date.Year >= 8020 && date.Year < 8022)
            {
                specialDate = SpecialDate.LastDayOfYear;
                shortDatePart = new DateTime(8020, 1, 1);
            }
            else
            {
                shortDatePart = compareDate;
            }
            // Whole days since the base pick the unit: 301 to 305 select a non-day unit, and any
            // other count is a day offset. Example: the date 10 days after the 8006 base decodes
            // as FirstDayOfMonth, Days, +10.
            int daysForSpecialDateOffset = (int)(date - shortDatePart).TotalDays;
            if (daysForSpecialDateOffset == 301)
                specialDateOffsetType = SpecialDateOffsetType.Weeks;
            else if (daysForSpecialDateOffset == 302)
                specialDateOffsetType = SpecialDateOffsetType.Months;
            else if (daysForSpecialDateOffset == 303)
                specialDateOffsetType = SpecialDateOffsetType.Quarters;
            else if (daysForSpecialDateOffset == 304)
                specialDateOffsetType = SpecialDateOffsetType.Halfyears;
            else if (daysForSpecialDateOffset == 305)
                specialDateOffsetType = SpecialDateOffsetType.Years;
            else
                specialDateOffsetType = SpecialDateOffsetType.Days;
            // Counts up to 100 are positive offsets. Above 100 the encoder added 100 to the
            // absolute value, so 105 decodes as -(105 - 100) = -5. Non-day units apply the same
            // rule to the minutes past midnight, e.g. 102 minutes gives -2.
            if (specialDateOffsetType == SpecialDateOffsetType.Days)
                specialDateOffset = daysForSpecialDateOffset <= 100 ? daysForSpecialDateOffset : 0 - (daysForSpecialDateOffset - 100);
            else
            {
                int daysForSpecialDateOffsetTime = (int)(date - date.Date).TotalMinutes;
                specialDateOffset = daysForSpecialDateOffsetTime <= 100 ? daysForSpecialDateOffsetTime : 0 - (daysForSpecialDateOffsetTime - 100);
            }
        }
        else
        {
            // A date outside the encoded ranges is plain, with no offset and no end-of-day flag.
            specialDate = SpecialDate.Date;
            specialDateOffset = 0;
            isFilterToWithTime = false;
        }
    }

    /// <summary>
    /// Metoda vyhodnoceni sql filtru
    /// </summary>
    public static string SQLEvaluateFilter(string ColType, string ColumnName, string Operator,
        string Value, string Value2, DateTime referentDate, string? mask = null)
    {
        string value;
        // The builder is chosen by substrings of the type: anything containing "char" or "text" is
        // a string, then "date" or "time", and everything else is numeric. So "varchar" goes to
        // strings and "datetime" to dates; the string check wins when a type contains both.
        if (ColType.PBPos("char") > 0 || ColType.PBPos("text") > 0)
            value = SQLEvaluateStrValue(ColumnName, Operator, Value, Value2, ColType);
        else if (ColType.PBPos("date") > 0 || ColType.PBPos("time") > 0)
            value = SQLEvaluateDateTimeValue(ColumnName, Operator, Value, Value2, referentDate, mask, ColType);
        else
            value = SQLEvaluateNumValue(ColumnName, Operator, Value, Value2, mask, ColType);

        return value;
    }

    /// <summary>
    /// Metoda vyhodnoceni dw filtru
    /// </summary>
    public static string DWEvaluateFilter(string ColType, string ColumnName, string Operator,
        string Value, string Value2, bool CaseSensIgnore, DateTime referentDate, string? mask = null, string? relativeExprRefDt = null)
    {
        string value;
        // mask reaches only the date/time and not the numeric builder, CaseSensIgnore only the
        // string builder, and relativeExprRefDt only the date/time builder.
        if (ColType.PBPos("char") > 0 || ColType.PBPos("text") > 0)
            value = DWEvaluateStrValue(ColumnName, Operator, Value, Value2, CaseSensIgnore);
        else if (ColType.PBPos("date") > 0 || ColType.PBPos("time") > 0)
            value = DWEvaluateDateTimeValue(ColumnName, Operator, Value, Value2, referentDate, mask, relativeExprRefDt);
        else
            value = DWEvaluateNumValue(ColumnName, Operator, Value, Value2);

        return value;
    }

    /// <summary>
    /// Metoda vyhodnoceni sql operatoru pro control HEBE
    /// </summary>
    public static string SQLEvaluateStrValue(string ColumnName, string Operator, string Value, string? Value2, string? ColType = null)
    {
        // unicode is set when either value fails IsValidChars1250, and it is passed to
        // SqlCodeInjectionStringTest for every quoted literal built below.
        bool unicode = (!string.IsNullOrEmpty(Value) && !Value.IsValidChars1250()) || (!string.IsNullOrEmpty(Value2) && !Value2.IsValidChars1250());
        string result = "";
        string res1 = Value ?? "";

        // casem maji i jednoznakove sloupce v tomto jazyce problemy v SQL dotazech
        int charCnt = ColType?.PBPos("char(", StringComparison.OrdinalIgnoreCase) ?? -1;
        // charCnt is the declared length found after "char(" in the type, which also matches
        // "varchar(". It is 0 when the type has no "char(", and equality then always uses like.
        charCnt = charCnt > 0 ? ((ColType?.PBMid(charCnt + 5, (ColType.PBLen() - charCnt) - 5)).PBToInt()) : 0;

        // Multi-value operators: CR, LF and tab become spaces so pasted lists split into terms,
        // and RemoveEmptyEntries drops the gaps between repeated spaces.
        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            res1 = res1.Replace('\r', ' ');
            res1 = res1.Replace('\n', ' ');
            res1 = res1.Replace('\t', ' ');
            // ss counts the terms written, so a value made only of separators can be replaced by a
            // match-all condition below.
            List<string> semic = res1.Split(search_separator, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            int ss = 0;
            if (Operator == "()" || Operator == "!()")
            {
                result = ColumnName + " in (";
                foreach (string Value4 in semic)
                {
                    if (!string.IsNullOrEmpty(Value4.PBTrim()))
                    {
                        // A lone "~" stands for the empty string inside the IN list; every term is
                        // trimmed, quoted and passed through the injection test.
                        result = result + ((Value4 == "~") ? string.Empty : Value4.PBTrim()).ToStringSql().SqlCodeInjectionStringTest(unicode) + ",";
                        ss++;

                    }
                }
                result = result.RemoveFromEnd(",") + ") ";
            }
            else
            {
                // * joins terms with or (any term matches), and & with and (every term must
                // match).
                string Operator3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
                result = "(";
                foreach (string Value3 in semic)
                {
                    if (!string.IsNullOrEmpty(Value3.PBTrim()))
                    {
                        // On a char(n) column, a term of exactly n characters without %, _, [ or
                        // {procento} is compared with =. Any other term becomes a like with
                        // {procento} markers on both sides.
                        if (charCnt > 0 && Value3.PBTrim().PBLen() == charCnt && Value3.PBPos("{procento}") <= 0 && !Value3.ContainsChar('%') && !Value3.ContainsChar('_') && !Value3.ContainsChar('['))
                            result = result + ColumnName + "=" + Value3.PBTrim().ToStringSql().SqlCodeInjectionStringTest(unicode) + " " + Operator3 + " ";
                        else
                            result = result + ColumnName + " like " + ("{procento}" + Value3.PBTrim() + "{procento}").ToStringSql().SqlCodeInjectionStringTest(unicode) + " " + Operator3 + " ";
                        ss++;
                    }
                }
                // Cuts the trailing " or " or " and " (operator length plus two spaces) before
                // closing the parenthesis.
                result = result.PBLeft((result.Length - (Operator3.Length + 2))) + ")";
            }
            // When no term was written, the condition matches every row.
            if (ss == 0)
            {
                result = " (1 = 1) ";
            }
        }
        else
        {
            switch (Operator)
            {
                case "=":
                case "!=":
                    // = and != are prefix matches; the negation for != is added at the end of the
                    // method.
                    result = GetSQLStringEqualityFilterString(ColumnName, unicode, res1, charCnt);
                    break;
                case "==":
                case "!==":
                    // == is an exact comparison, where an empty value or "~" means the empty
                    // string.
                    if (string.IsNullOrEmpty(res1) || res1 == "~")
                        result = ColumnName + "=''";
                    else
                        result = ColumnName + "=" + res1.ToStringSql().SqlCodeInjectionStringTest(unicode);
                    break;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    // The operator text is concatenated directly, and the value is quoted by
                    // ToStringSql.
                    result = ColumnName + Operator + res1.ToStringSql().SqlCodeInjectionStringTest(unicode);
                    break;
                case "-":
                case "!-":
                    // A "from-to" typed into Value alone is split first. The range is >= Value and
                    // (<= Value2 or prefix-equal to Value2), so every string starting with the
                    // upper bound also falls inside the range.
                    prepareValue2(ref Value, ref Value2);
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        string textsVal1 = SQLEvaluateStrValue(ColumnName, ">=", Value, null, ColType);
                        string textsVal2 = SQLEvaluateStrValue(ColumnName, "<=", Value2, null, ColType);
                        string textsVal3 = SQLEvaluateStrValue(ColumnName, "=", Value2, null, ColType);
                        result = "(" + textsVal1 + " and (" + textsVal2 + " or " + textsVal3 + "))";
                    }
                    else
                    {
                        // With no upper bound, only the lower bound applies.
                        return SQLEvaluateStrValue(ColumnName, ">=", Value, null, ColType);
                    }
                    break;
                case "?=":
                    // ?= with an empty value adds no restriction; otherwise it works like =.
                    if (res1.IsEmpty())
                        result = " (1 = 1) ";
                    else
                        result = GetSQLStringEqualityFilterString(ColumnName, unicode, res1, charCnt);
                    break;
            }
        }

        // Negated operators reuse the positive branch and are wrapped here; e.g. "!*" with "a b"
        // yields ( not ((col like ... or col like ...))).
        if (Operator.StartsWithOrdinal('!'))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// Builds the equality condition. An empty value or "~" matches only the empty string. A value
    /// that fills a char(n) column exactly and has no wildcard characters is compared with =.
    /// Anything else becomes a prefix like on value + {procento}. Example with charCnt 3: "abc"
    /// gives =, while "ab" gives a like.
    /// </summary>
    private static string GetSQLStringEqualityFilterString(string ColumnName, bool unicode, string wrkVal, int charCnt)
    {
        string result;
        if (string.IsNullOrEmpty(wrkVal) || wrkVal == "~")
            result = ColumnName + "=''";
        else if (charCnt > 0 && wrkVal.PBLen() == charCnt && wrkVal.PBPos("{procento}") <= 0 && !wrkVal.ContainsChar('%') && !wrkVal.ContainsChar('_') && !wrkVal.ContainsChar('['))
            result = ColumnName + "=" + (wrkVal).ToStringSql().SqlCodeInjectionStringTest(unicode);
        else
            result = ColumnName + " like " + (wrkVal + "{procento}").ToStringSql().SqlCodeInjectionStringTest(unicode);

        return result;
    }

    /// <summary>
    /// Metoda vyhodnoceni dw operatoru pro control HEBE
    /// </summary>
    public static string DWEvaluateStrValue(string ColumnName, string Operator, string Value, string? Value2, bool CaseSensIgnore)
    {
        string result = "";
        string rawValue = Value;
        // Apostrophes are doubled once here for DW string literals. rawValue keeps the unescaped
        // text for the range recursion, which escapes each bound in its own call.
        Value = Value.Replace("'", "''");
        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            // Only CRLF pairs and tabs become spaces, and Split keeps empty entries; the trim
            // checks skip those blank terms.
            Value = Value.Replace("\r\n", " ");
            Value = Value.Replace("\t", " ");
            List<string> semic = Value.Split(search_separator).ToList<string>();
            int ss = 0;
            if (Operator == "()" || Operator == "!()")
            {
                // With CaseSensIgnore, the column is wrapped in Lower() and every term is
                // lowercased with invariant rules, so both sides compare in lowercase.
                if (CaseSensIgnore)
                    result = "Lower(" + ColumnName + ") in (";
                else
                    result = ColumnName + " in (";

                foreach (string Value4 in semic)
                {
                    if (Value4.PBTrim() != "")
                    {
                        if (CaseSensIgnore) // CaseSensIgnore
                            result = result + ("'" + ((Value4 == "~") ? string.Empty : Value4.PBTrim().ToLowerInvariant()) + "'").SqlCodeInjectionStringTest() + ",";
                        else
                            result = result + ("'" + ((Value4 == "~") ? string.Empty : Value4.PBTrim()) + "'").SqlCodeInjectionStringTest() + ",";
                        ss++;
                    }
                }

                result = result.RemoveFromEnd(",") + ") ";
            }
            else
            {
                string Operator3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
                result = "(";
                foreach (string Value3 in semic)
                {
                    if (Value3.PBTrim() != "")
                    {
                        // Terms go straight into '%...%' literals, already escaped by the
                        // apostrophe doubling above.
                        if (CaseSensIgnore) // CaseSensIgnore
                            result = result + "lower(" + ColumnName + ") like '%" + Value3.PBTrim().ToLowerInvariant() + "%' " + Operator3 + " ";
                        else
                            result = result + ColumnName + " like '%" + Value3.PBTrim() + "%' " + Operator3 + " ";
                        ss++;
                    }
                }
                // Drops the trailing joiner plus its two spaces before closing the parenthesis.
                result = result.PBLeft((result.Length - (Operator3.Length + 2))) + ")";
            }
            if (ss == 0)
            {
                result = " (1 = 1) ";
            }
        }
        else
        {
            switch (Operator)
            {
                case "=":
                case "!=":
                    result = GetDWStringEqualityFilterString(ColumnName, CaseSensIgnore, Value);
                    break;
                case "==":
                case "!==":
                    // == compares the column after righttrim. An empty value or "~" matches null
                    // or empty values instead.
                    if (string.IsNullOrEmpty(Value) || Value == "~")
                        result = "(isnull(" + ColumnName + ") or " + ColumnName + "='')";
                    else if (CaseSensIgnore) // CaseSensIgnore
                        result = "righttrim(lower(" + ColumnName + "))='" + Value.ToLowerInvariant() + "'";
                    else
                        result = "righttrim(" + ColumnName + ")='" + Value + "'";
                    break;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    // Operator.Trim() is applied before concatenation. The comparison runs against
                    // the righttrimmed column, lowercased on both sides when CaseSensIgnore is
                    // set.
                    if (CaseSensIgnore) // CaseSensIgnore
                        result = "righttrim(lower(" + ColumnName + "))" + Operator.Trim() + "'" + Value.ToLowerInvariant() + "'";
                    else
                        result = "righttrim(" + ColumnName + ")" + Operator.Trim() + "'" + Value + "'";
                    break;
                case "-":
                case "!-":
                    // Both bounds come from rawValue, so the recursive calls double apostrophes
                    // exactly once. The upper bound again matches either <= or a prefix match.
                    prepareValue2(ref rawValue, ref Value2);
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        string textsVal1 = DWEvaluateStrValue(ColumnName, ">=", rawValue, null, CaseSensIgnore);
                        string textsVal2 = DWEvaluateStrValue(ColumnName, "<=", Value2, null, CaseSensIgnore);
                        string textsVal3 = DWEvaluateStrValue(ColumnName, "=", Value2, null, CaseSensIgnore);

                        result = "(" + textsVal1 + " and (" + textsVal2 + " or " + textsVal3 + "))";
                    }
                    else
                    {
                        return DWEvaluateStrValue(ColumnName, ">=", rawValue, null, CaseSensIgnore);
                    }
                    break;
                case "?=":
                    if (Value.IsEmpty())
                        result = " (1 = 1) ";
                    else
                        result = GetDWStringEqualityFilterString(ColumnName, CaseSensIgnore, Value);
                    break;
            }
        }

        if (Operator.StartsWithOrdinal('!'))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// DW prefix match. An empty value or "~" matches null or empty. Otherwise the condition is
    /// like 'value%', lowercased on both sides with CaseSensIgnore. wrkVal must already have its
    /// apostrophes doubled.
    /// </summary>
    private static string GetDWStringEqualityFilterString(string ColumnName, bool CaseSensIgnore, string wrkVal)
    {
        string result;
        if (string.IsNullOrEmpty(wrkVal) || wrkVal == "~")
            result = "(isnull(" + ColumnName + ") or " + ColumnName + "='')";
        else if (CaseSensIgnore) // CaseSensIgnore
            result = "lower(" + ColumnName + ") like '" + wrkVal.ToLowerInvariant() + "%'";
        else
            result = ColumnName + " like '" + wrkVal + "%'";

        return result;
    }

    /// <summary>
    /// Metoda vyhodnoceni sql operatoru pro cislene
    /// </summary>
    public static string SQLEvaluateNumValue(string ColumnName, string Operator,
        string Value, string Value2, string? mask = null, string? ColType = null)
    {
        string result = "";
        string wrkVal;
        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            // Empty entries are removed, so repeated spaces don't create blank terms.
            string[] values = Value.Split(search_separator, StringSplitOptions.RemoveEmptyEntries);
            int ss = 0;
            if (Operator == "()" || Operator == "!()") // in
            {
                // Only terms that decimal.TryParse accepts under the current culture enter the IN
                // list, and others are dropped. If none parse, ss stays 0 and the condition
                // becomes (1 = 1).
                result = ColumnName + " in (";
                foreach (string Value4 in values)
                {
                    string Value5 = Value4.PBTrim();
                    if (Value5 != "")
                    {
                        if (decimal.TryParse(Value5, out decimal numValue))
                        {
                            result = result + numValue.ToStringSql() + ",";
                            ss++;
                        }
                    }
                }
                result = result.RemoveFromEnd(",") + ") ";
            }
            else
            {
                string Operator3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
                // * and & search the number as text. When the mask yields a positive decimal count
                // n from its part after ".", the column is first converted to decimal(28, n), so
                // the text shows that many decimal places.
                if (!string.IsNullOrEmpty(mask))
                {
                    int messCnt = mask.TextAfterText(".").ReplaceChars("not 0#", "").Length;
                    if (messCnt > 0)
                        ColumnName = $"convert(decimal(28, {messCnt})/*BY*/, {ColumnName})";
                }
                else if (!string.IsNullOrEmpty(ColType))
                {
                    // Without a mask, the scale comes from the type's parenthesised part after the
                    // comma. A missing or zero scale leaves the column unconverted.
                    int typeDec = (ColType.TextAfterText(",", ColType.TextAfterText("(")).RemoveFromEnd(")")).PBToInt();
                    if (typeDec > 0)
                        ColumnName = $"convert(decimal(28, {typeDec})/*BY*/, {ColumnName})";
                }
                result = "(";
                foreach (string Value3 in values)
                {
                    if (Value3.PBTrim() != "")
                    {
                        // Points in the converted column text become commas, so a term typed with
                        // a comma, like "3,5", can match 3.5.
                        result = result + "replace(convert(varchar(255), " + ColumnName + "), '.', ',') like " + ("{procento}" + Value3.PBTrim() + "{procento}").ToStringSql().SqlCodeInjectionStringTest() + " " + Operator3 + " ";
                        ss++;
                    }
                }
                result = result.PBLeft((result.Length - (Operator3.Length + 2))) + ")";
            }
            if (ss == 0)
            {
                result = " (1 = 1) ";
            }
        }
        else
        {
            // prepareNumeric accepts either decimal separator and gives "0" for anything it can't
            // parse.
            wrkVal = prepareNumeric(Value);
            switch (Operator)
            {
                case "=":
                case "!=":
                // For numbers, = and == are the same exact comparison.
                case "==":
                case "!==":
                    result = GetNumericEqualityFilterString(ColumnName, wrkVal);
                    break;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    // Operator and number are concatenated directly; wrkVal always uses a point as
                    // the decimal separator.
                    result = ColumnName + Operator + wrkVal;
                    break;
                case "-":
                case "!-":
                    prepareValue2(ref Value, ref Value2);
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        // A "10-20" typed into Value is split first, and the result is an and of
                        // >= 10 and <= 20, inclusive at both ends.
                        string textsVal1 = SQLEvaluateNumValue(ColumnName, ">=", Value, null, mask, ColType);
                        string textVal2 = SQLEvaluateNumValue(ColumnName, "<=", Value2, null, mask, ColType);
                        result = "(" + textsVal1 + " and " + textVal2 + ")";
                    }
                    else
                    {
                        return SQLEvaluateNumValue(ColumnName, ">=", Value, null, mask, ColType);
                    }
                    break;

                case "?=":
                    // ?= adds no restriction for an empty or zero value. A decimal such as "1.5"
                    // fails int.TryParse and filters normally.
                    if (wrkVal.IsEmpty() || (int.TryParse(wrkVal, out int num) && num == 0))
                        result = " (1 = 1) ";
                    else
                        result = GetNumericEqualityFilterString(ColumnName, wrkVal);
                    break;
            }
        }

        if (Operator.StartsWithOrdinal('!'))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// Metoda vyhodnoceni dw operatoru pro cislene
    /// </summary>
    public static string DWEvaluateNumValue(string ColumnName, string Operator, string Value, string Value2,
        string? mask = null)
    {
        string wrkVal;
        string result = "";

        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            // Split keeps empty entries here; the trim checks skip blank terms.
            List<string> semic = Value.Split(search_separator).ToList<string>();
            int ss = 0;
            if (Operator == "()" || Operator == "!()")
            {
                result = ColumnName + " in (";
                foreach (string Value4 in semic)
                {
                    if (Value4.PBTrim() != "")
                    {
                        // Terms go into the IN list through prepareNumeric unquoted. An unparsable
                        // term becomes 0, whereas the SQL builder drops it.
                        wrkVal = prepareNumeric(Value4);
                        result = result + wrkVal.PBTrim() + ",";
                        ss++;
                    }
                }
                result = result.RemoveFromEnd(",") + ") ";
            }
            else
            {
                // * joins the like conditions with or, and & with and.
                string Operator3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
                result = "(";
                foreach (string Value3 in semic)
                {
                    if (Value3.PBTrim() != "")
                    {
                        // The column is turned into text with String(), using the mask when given.
                        // Each term, with its apostrophes doubled, is matched as '%term%'.
                        string likeValue = Value3.PBTrim().Replace("'", "''");
                        if (!string.IsNullOrEmpty(mask))
                        {
                            result = result + "(String(" + ColumnName + ",'" + mask + "') like '%" + likeValue + "%') " + Operator3 + " ";
                        }
                        else
                        {
                            result = result + "(String(" + ColumnName + ") like '%" + likeValue + "%') " + Operator3 + " ";
                        }
                        ss++;
                    }
                }
                // Removes the trailing joiner and its two spaces before closing the parenthesis.
                result = result.PBLeft((result.Length - (Operator3.Length + 2))) + ")";
            }
            if (ss == 0)
            {
                result = " (1 = 1) ";
            }
        }
        else
        {
            // Single values are normalised by prepareNumeric, which gives "0" for unparsable
            // input.
            wrkVal = prepareNumeric(Value);
            switch (Operator)
            {
                case "=":
                case "!=":
                case "==":
                case "!==":
                    result = GetNumericEqualityFilterString(ColumnName, wrkVal);
                    break;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    result = ColumnName + Operator + wrkVal;
                    break;
                case "-":
                case "!-":
                    prepareValue2(ref Value, ref Value2);
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        // Range bounds recurse without a mask, since only the * and & branch uses
                        // it.
                        string textsVal1 = DWEvaluateNumValue(ColumnName, ">=", Value, null, null);
                        string textVal2 = DWEvaluateNumValue(ColumnName, "<=", Value2, null, null);
                        result = "(" + textsVal1 + " and " + textVal2 + ")";
                    }
                    else
                    {
                        return DWEvaluateNumValue(ColumnName, ">=", Value, null, null);
                    }
                    break;
                case "?=":
                    // ?= adds no restriction when the value is empty or an integer zero.
                    if (wrkVal.IsEmpty() || (int.TryParse(wrkVal, out int num) && num == 0))
                        result = " (1 = 1) ";
                    else
                        result = GetNumericEqualityFilterString(ColumnName, wrkVal);
                    break;
            }
        }

        if (Operator.StartsWithOrdinal('!'))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// Zero is written in parentheses as (col=0); any other value yields col=value.
    /// </summary>
    private static string GetNumericEqualityFilterString(string ColumnName, string wrkVal)
    {
        string result;

        if (wrkVal == "0")
        {
            result = "(" + ColumnName + "=" + wrkVal + ")";
        }
        else
        {
            result = ColumnName + "=" + wrkVal;
        }
        return result;
    }

    /// <summary>
    /// Metoda vyhodnoceni sql operatoru pro datum a cas
    /// </summary>
    public static string SQLEvaluateDateTimeValue(
        string ColumnName, string Operator,
        string Value, string? Value2,
        DateTime referentDate,
        string? mask = null, string? ColType = null)
    {
        string result;

        // The mask is normalised by MaskTransform before the h and y checks below look at it.
        if (mask is not null)
        {
            mask = MaskTransform.TransformDateTimeMask(mask);
        }

        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            result = SQLEvaluateDateTimeEnumerationOperators(ColumnName, Operator, Value, referentDate, mask, ColType);
        }
        else
        {
            // dmask starts as the caller's mask. When Value holds a relative date,
            // evaluateCurrentDateTimeValue replaces it with "dd.MM.yyyy", so the resolved value
            // counts as date-only.
            string dmask = mask!;

            // A relative date comes back as a quoted SQL literal of the resolved date;
            // RemoveApostr then strips the quotes.
            Value = evaluateCurrentDateTimeValue(Value, referentDate, ref dmask, out _, out DateTime SpecialDt1);
            
            if (!string.IsNullOrEmpty(Value))
                Value = RemoveApostr(Value);
            // prepareDateTime turns empty input and EmptyDate into the initial value, which ?=
            // below treats as no restriction.
            string wrkVal = prepareDateTime(Value);

            // vyřešení časové části masky
            bool timeMask = !string.IsNullOrEmpty(dmask) && dmask.ContainsIgnoreCase("h");
            // onlyTimeMask marks a mask with hours but no year. For such fields the value moves
            // onto DateTimeExtensions.TimeEditDate, keeping only its time of day, or onto
            // EmptyDate when no time was entered.
            bool onlyTimeMask = timeMask && !dmask.ContainsIgnoreCase("y");
            DateTime dtVal = wrkVal.ToDateTime();
            // A value with any nonzero time of day is compared to the exact instant; otherwise the
            // whole day is used.
            bool hasTime = dtVal.TimeOfDay != TimeSpan.Zero;
            if (onlyTimeMask)
            {
                if (hasTime)
                    dtVal = DateTimeExtensions.TimeEditDate + dtVal.TimeOfDay;
                else
                    dtVal = DateTimeExtensions.EmptyDate;
            }

            // Prepared literals: the day, the following day, and the full timestamp with
            // milliseconds. wrkNonDateStr is the EmptyDate day, which time-only comparisons
            // include or exclude explicitly.
            string wrkDateStr = dtVal.Date.ToString("yyyy-MM-dd");
            string wrkNextDayStr = dtVal.Date.AddDays(1).ToString("yyyy-MM-dd");
            string wrkTimeStr = $"'{wrkDateStr} {dtVal.ToString("HH:mm:ss.fff")}'";
            string wrkNonDateStr = $"'{DateTimeExtensions.EmptyDate.ToString("yyyy-MM-dd")}'";
            wrkDateStr = "'" + wrkDateStr + "'";
            wrkNextDayStr = "'" + wrkNextDayStr + "'";
            
            // wrkVal becomes the day literal for date-only input and the timestamp literal
            // otherwise.
            if (!hasTime)
                wrkVal = wrkDateStr;
            else
                wrkVal = wrkTimeStr;

            switch (Operator)
            {
                case "=":
                case "==":
                    // A date-only value becomes the half-open range col>=day and col<next day,
                    // which covers every time on that day.
                    result = GetDateTimeEqualityFilterString(ColumnName, wrkVal, timeMask, hasTime, wrkDateStr, wrkNextDayStr);
                    break;
                case "!=":
                case "!==":
                    // != matches rows outside the whole day for date-only input. These branches
                    // already express the negation, so the final wrap skips != and !==.
                    if (hasTime || timeMask)   // cas
                        result = ColumnName + "!=" + wrkVal;
                    else
                        result = $"({ColumnName}<{wrkDateStr} or {ColumnName}>={wrkNextDayStr})";
                    break;
                // With a time-only mask and no entered time, < matches nothing, <= matches only
                // the empty marker, > matches everything else, and >= matches all. With an entered
                // time, rows holding just the empty marker count as earliest: < and <= include
                // them, > and >= exclude them.
                case "<":  // mensi nez
                    if (onlyTimeMask && !hasTime)
                        result = "1=0";
                    else if (onlyTimeMask)
                        result = $"({ColumnName}<{wrkVal} or {ColumnName}={wrkNonDateStr})";
                    else if (hasTime || timeMask)   // cas
                        result = ColumnName + "<" + wrkVal;
                    else
                        result = ColumnName + "<" + wrkDateStr;
                    break;
                // A plain date bound counts its whole day: <= day becomes < next day. With an hour
                // mask the bound stays the day itself.
                case "<=":   // mensi nez nebo rovno
                    if (onlyTimeMask && !hasTime)
                        result = ColumnName + "=" + wrkDateStr;
                    else if (onlyTimeMask)
                        result = $"({ColumnName}<={wrkVal} or {ColumnName}={wrkNonDateStr})";
                    else if (hasTime)    // time
                        result = ColumnName + "<=" + wrkVal;
                    else if (timeMask)   // time mask
                        result = ColumnName + "<=" + wrkDateStr;
                    else
                        result = ColumnName + "<" + wrkNextDayStr;
                    break;
                // A plain date makes > day become >= next day, so no time on that day matches.
                case ">":  // vetsi nez
                    if (onlyTimeMask && !hasTime)
                        result = ColumnName + "<>" + wrkDateStr;
                    else if (onlyTimeMask)
                        result = $"{ColumnName}>{wrkVal} and {ColumnName}<>{wrkNonDateStr}";
                    else if (hasTime)    // time
                        result = ColumnName + ">" + wrkVal;
                    else if (timeMask)   // time mask
                        result = ColumnName + ">" + wrkDateStr;
                    else
                        result = ColumnName + ">=" + wrkNextDayStr;
                    break;
                // >= day starts at midnight of the day, which already covers all of it.
                case ">=":  // vetsi nez nebo rovno
                    if (onlyTimeMask && !hasTime)
                        result = "1=1";
                    else if (onlyTimeMask)
                        result = $"{ColumnName}>={wrkVal} and {ColumnName}<>{wrkNonDateStr}";
                    else if (hasTime || timeMask)   // cas
                        result = ColumnName + ">=" + wrkVal;
                    else
                        result = ColumnName + ">=" + wrkDateStr;
                    break;
                case "-":  // od do
                case "!-":
                    // Unlike the string and numeric builders, no prepareValue2 split happens here,
                    // so both bounds must arrive separately.
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        string dmask1 = mask!;
                        // The upper bound resolves into its own mask dmask1. A relative lower
                        // bound may have changed dmask to "dd.MM.yyyy" while the upper bound keeps
                        // the caller's mask.
                        Value2 = evaluateCurrentDateTimeValue(Value2, referentDate, ref dmask1, out DateTime SpecialDt2, out _);

                        if (!string.IsNullOrEmpty(Value2))
                            Value2 = RemoveApostr(Value2);

                        // Each bound recurses with >= and <=. For plain dates, day A to day B
                        // becomes col>=A and col<B+1, so the whole last day is included.
                        string textsVal1 = SQLEvaluateDateTimeValue(ColumnName, ">=", Value, null, referentDate, dmask!, ColType);
                        string textsVal2 = SQLEvaluateDateTimeValue(ColumnName, "<=", Value2, null, referentDate, dmask1, ColType);

                        // An upper bound at or before year 1901 counts as missing, and then only
                        // the lower bound applies.
                        if (Value2.ToDateTime().Year > 1901)
                            if (onlyTimeMask && (StringOp)Value > Value2)  // asi se zde nikdy nevstoupi do podminky ale ponechavam to tak
                                result = $"(({textsVal1}) or ({textsVal2}))";  // od do pres noc
                            else
                                result = $"({textsVal1} and {textsVal2})";
                        else
                            result = textsVal1;
                    }
                    else
                    {
                        return SQLEvaluateDateTimeValue(ColumnName, ">=", Value, null, referentDate, dmask!, ColType);
                    }
                    break;
                case "?=":
                    // ?= adds no restriction when the value is empty or equals the initial 1901
                    // value that prepareDateTime puts in for empty input.
                    if (wrkVal.IsEmpty() || (DateTime.TryParse(wrkVal.Replace("'",""), out DateTime specialDate) && specialDate == DateTime.Parse("1901-01-01")))
                        result = " (1 = 1) ";
                    else
                        result = GetDateTimeEqualityFilterString(ColumnName, wrkVal, timeMask, hasTime, wrkDateStr, wrkNextDayStr);
                    break;
                default:
                    // Any operator outside the known list throws NotImplementedException rather
                    // than returning an empty condition.
                    throw new NotImplementedException(Operator);
            }
        }

        // != and !== already build the negated condition, so only the other '!' operators are
        // wrapped here.
        if (Operator.StartsWithOrdinal('!') && !Operator.EqualsOrdinal("!=") && !Operator.EqualsOrdinal("!=="))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// Handles *, &amp;, () and their negations for dates. Terms are regrouped first, and () ORs a
    /// full == condition for each grouped term, so relative dates and masks apply per term. * and
    /// &amp; instead convert the column to text with convert styles 104 and 108, join the two with
    /// a space and match each term with like. An empty term list matches every row.
    /// </summary>
    private static string SQLEvaluateDateTimeEnumerationOperators(
        string ColumnName, string Operator, string Value,
        DateTime referentDate, string? mask, string? ColType)
    {
        string result;

        string[] values = Value.Split(search_separator, StringSplitOptions.RemoveEmptyEntries);
        var list = new List<string>();
        var isLastDate = false;
        // Apostrophes are removed from each term. A time term right after a date term is joined to
        // it as one timestamp; any other term stays on its own.
        for (var i = 0; i < values.Length; i++)
        {
            var val = values[i].Replace("'", "").PBTrim();
            if (string.IsNullOrEmpty(val))
            {
                // nic nedelame s prazdnou hodnotou
            }
            else if (val.IsDateString())
            {
                list.Add(val);
                isLastDate = true;
            }
            else if (val.IsTimeString())
            {
                // isLastDate is cleared after joining, so a second time term in a row starts its
                // own entry.
                if (isLastDate)
                    list[list.Count - 1] += " " + val;
                else
                    list.Add(val);
                isLastDate = false;
            }
            else
            {
                list.Add(val);
                isLastDate = false;
            }
        }

        values = list.ToArray();

        int ss = 0;
        if (Operator == "()" || Operator == "!()") // in
        {
            result = "";
            foreach (string singleValue in values)
            {
                // Each term goes through the full == path, including relative-date resolution and
                // the day-range rule for date-only values.
                string singleResult = SQLEvaluateDateTimeValue(ColumnName, "==", singleValue, null, referentDate, mask, ColType);
                result = result + "(" + singleResult + ") or ";
                ss++;
            }
            // Removes the trailing " or " and wraps all alternatives in one parenthesis.
            result = "(" + result.RemoveFromEnd(" or ") + ")";
        }
        else
        {
            // * joins the like conditions with or, and & with and.
            string op3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
            result = "(";
            foreach (string singleValue in values)
            {
                //like musi byt ve formatu rr'.'MM'.'rrrr nez to bude fungovat
                result = result + $"(convert(varchar(10), {ColumnName}, 104) + ' ' + convert(varchar(8), {ColumnName}, 108)) like " + ("{procento}" + singleValue.PBTrim() + "{procento}").ToStringSql().SqlCodeInjectionStringTest() + " " + op3 + " ";
                // Each term counts even when it has no date form, because it is matched only as
                // text.
                ss++;
            }
            result = result.PBLeft((result.Length - (op3.Length + 2))) + ")";
        }
        // With no usable terms, the whole condition matches every row.
        if (ss == 0)
        {
            result = " (1 = 1) ";
        }

        return result;
    }

    /// <summary>
    /// Shared by the SQL and DW builders; the caller supplies the dialect-specific literals. A time
    /// part or an hour mask gives an exact comparison; otherwise the condition covers the day as
    /// &gt;= day and &lt; next day.
    /// </summary>
    private static string GetDateTimeEqualityFilterString(string ColumnName, string wrkVal, bool timeMask, bool hasTime, string wrkDateStr, string wrkNextDayStr)
    {
        string result;
        if (hasTime || timeMask)   // cas
            result = ColumnName + "=" + wrkVal;
        else
            result = $"({ColumnName}>={wrkDateStr} and {ColumnName}<{wrkNextDayStr})";

        return result;
    }

    ///<summary>Nahradí specialni datum v retezci textovou hodnotou odpovidajici dnesnimu datu</summary>
    private static string? evaluateCurrentDateTimeValue(string? value, DateTime referentDate, ref string? mask, out DateTime dt, out DateTime nonRelativeDt)
    {
        // A null value passes through as null, with both dates set to DateTime.MinValue.
        if (value == null)
        {
            dt = DateTime.MinValue;
            nonRelativeDt = DateTime.MinValue;
            return null;
        }

        // Quotes are trimmed before conversion, so a quoted encoded date is still recognised.
        dt = value.Trim('\'').ToDateTime();
        GetSpecialDateAndOffsetFromDate(dt, out var specialDateEnum, out var offsetType, out var offset);

        if (specialDateEnum != SpecialDate.Date)
        {
            // DateTime.MinValue means no reference date was given, and the current time is used
            // instead.
            if (referentDate == DateTime.MinValue)
            {
                referentDate = DateTime.Now;
            }

            // The relative date is resolved with GetSpecialDate and returned as a quoted SQL
            // literal. This overload drops the end-of-day flag, whereas
            // EvaluateCurrentDateTimeValue applies it.
            nonRelativeDt = referentDate.GetSpecialDate(specialDateEnum, offsetType, offset);
            mask = "dd.MM.yyyy";
            return nonRelativeDt.ToSqlDateTimeString().Trim().ToStringSql();
        }
        else
        {
            // For a plain date both out values are equal, so callers detect a resolved relative
            // date when dt and nonRelativeDt differ.
            nonRelativeDt = dt;
            return value; // nech se tis pouzije puvodni value, a nebude ztracen cas
        }
    }

    /// <summary>
    /// Resolves an encoded relative date against referentDate, or against the current time when it
    /// is MinValue. With the end-of-day flag, the result moves one tick before the following day.
    /// Plain dates come back unchanged.
    /// </summary>
    public static DateTime EvaluateCurrentDateTimeValue(DateTime value, DateTime referentDate)
    {
        GetSpecialDateAndOffsetFromDate(value, out var specialDateEnum, out var offsetType, out var offset, out var toDateTimeEnd);

        if (specialDateEnum != SpecialDate.Date)
        {
            if (referentDate == DateTime.MinValue)
            {
                referentDate = DateTime.Now;
            }

            var specialDate = referentDate;
            specialDate = specialDate.GetSpecialDate(specialDateEnum, offsetType, offset);
            // Adding a day and subtracting one tick gives the last instant of the day the resolved
            // date falls on, provided GetSpecialDate returns midnight.
            if (toDateTimeEnd)
            {
                specialDate = specialDate.AddDays(1).AddTicks(-1);
            }
            return specialDate;
        }
        else return value; // nech se tis pouzije puvodni value, a nebude ztracen cas
    }

    /// <summary>
    /// Metoda vyhodnoceni dw operatoru pro datum a cas
    /// </summary>
    public static string DWEvaluateDateTimeValue(string ColumnName, string Operator, string Value, string? Value2,
        DateTime referentDate, string? mask = null, string? relativeExprRefDt = null)
    {
        string result;

        // The mask is normalised by MaskTransform before the h and y checks.
        if (mask is not null)
        {
            mask = MaskTransform.TransformDateTimeMask(mask);
        }

        if (Operator == "*" || Operator == "!*" || Operator == "&" || Operator == "!&" || Operator == "()" || Operator == "!()")
        {
            result = DWEvaluateDateTimeEnumerationOperators(ColumnName, Operator, Value, referentDate, mask, relativeExprRefDt);
        }
        else
        {
            var dmask = mask!;

            // SpecialDt1 receives the decoded input and SpecialDt2 the resolved date. They differ
            // only when Value held an encoded relative date.
            Value = evaluateCurrentDateTimeValue(Value, referentDate, ref dmask, out var SpecialDt1, out var SpecialDt2);
            if (!string.IsNullOrEmpty(Value))
                Value = RemoveApostr(Value);
            string wrkVal = prepareDateTime(Value);

            // vyřešení časové části masky
            bool timeMask = !string.IsNullOrEmpty(dmask) && dmask.ContainsIgnoreCase("h");
            bool onlyTimeMask = timeMask && !dmask.ContainsIgnoreCase("y");
            DateTime dtVal = wrkVal.ToDateTime();
            bool hasTime = dtVal.TimeOfDay != TimeSpan.Zero;
            if (onlyTimeMask)
            {
                if (hasTime)
                    dtVal = DateTimeExtensions.TimeEditDate + dtVal.TimeOfDay;
                else
                    dtVal = DateTimeExtensions.EmptyDate;
            }
            var wrkDateStr = dtVal.Date.ToString("yyyy-MM-dd");
            string wrkNextDayStr = dtVal.Date.AddDays(1).ToString("yyyy-MM-dd");
            // DW literals are built as DateTime(Date(...),Time(...)) expressions instead of quoted
            // strings; the day and next-day literals use midnight.
            string wrkTimeStr = $"DateTime(Date('{wrkDateStr}'),Time('{dtVal.ToString("HH:mm:ss.fff")}'))";
            string wrkNonDateStr = $"DateTime(Date('{DateTimeExtensions.EmptyDate.ToString("yyyy-MM-dd")}'),Time('00:00:00:000'))";
            wrkDateStr = $"DateTime(Date('{wrkDateStr}'),Time('00:00:00:000'))";
            wrkNextDayStr = $"DateTime(Date('{wrkNextDayStr}'),Time('00:00:00:000'))";
            if (!hasTime)
                wrkVal = wrkDateStr;
            else
                wrkVal = wrkTimeStr;

            // With a relativeExprRefDt expression and a relative input, the condition keeps the
            // encoded date and has FromSpecialDate resolve it against that expression when it is
            // evaluated, instead of using the date resolved here. DateAdd builds the next day from
            // it.
            if (!string.IsNullOrEmpty(relativeExprRefDt) && SpecialDt1 != SpecialDt2)
            {
                Value = SpecialDt1.ToSqlDateTimeString().Trim();
                wrkDateStr = $"FromSpecialDate(DateTime({Value.ToStringDw(true)}), {relativeExprRefDt})";
                wrkNextDayStr = "DateAdd('day', 1, " + wrkDateStr + ")";
                wrkVal = wrkDateStr;
            }

            // Same branches as the SQL builder; only the literal syntax differs.
            switch (Operator)
            {
                case "=":
                case "==":
                    result = GetDateTimeEqualityFilterString(ColumnName, wrkVal, timeMask, hasTime, wrkDateStr, wrkNextDayStr);
                    break;
                case "!=":
                case "!==":
                    if (hasTime || timeMask)   // cas
                        result = ColumnName + "!=" + wrkVal;
                    else
                        result = $"({ColumnName}<{wrkDateStr} or {ColumnName}>={wrkNextDayStr})";
                    break;
                case "<":  // mensi nez
                    if (onlyTimeMask && !hasTime)
                        result = "1=0";
                    else if (onlyTimeMask)
                        result = $"({ColumnName}<{wrkVal} or {ColumnName}={wrkNonDateStr})";
                    else if (hasTime || timeMask)   // cas
                        result = ColumnName + "<" + wrkVal;
                    else
                        result = ColumnName + "<" + wrkDateStr;
                    break;
                case "<=":   // mensi nez nebo rovno
                    if (onlyTimeMask && !hasTime)
                        result = ColumnName + "=" + wrkDateStr;
                    else if (onlyTimeMask)
                        result = $"({ColumnName}<={wrkVal} or {ColumnName}={wrkNonDateStr})";
                    else if (hasTime)    // time
                        result = ColumnName + "<=" + wrkVal;
                    else if (timeMask)   // time mask
                        result = ColumnName + "<=" + wrkDateStr;
                    else
                        result = ColumnName + "<" + wrkNextDayStr;
                    break;
                case ">":  // vetsi nez
                    if (onlyTimeMask && !hasTime)
                        result = ColumnName + "<>" + wrkDateStr;
                    else if (onlyTimeMask)
                        result = $"{ColumnName}>{wrkVal} and {ColumnName}<>{wrkNonDateStr}";
                    else if (hasTime)    // time
                        result = ColumnName + ">" + wrkVal;
                    else if (timeMask)   // time mask
                        result = ColumnName + ">" + wrkDateStr;
                    else
                        result = ColumnName + ">=" + wrkNextDayStr;
                    break;
                case ">=":  // vetsi nez nebo rovno
                    if (onlyTimeMask && !hasTime)
                        result = "1=1";
                    else if (onlyTimeMask)
                        result = $"{ColumnName}>={wrkVal} and {ColumnName}<>{wrkNonDateStr}";
                    else if (hasTime || timeMask)   // cas
                        result = ColumnName + ">=" + wrkVal;
                    else
                        result = ColumnName + ">=" + wrkDateStr;
                    break;
                case "-":  // od do
                case "!-":
                    if (!string.IsNullOrEmpty(Value2))
                    {
                        string dmask1 = mask!;
                        // The out arguments are swapped here: SpecialDt2 gets the encoded upper
                        // bound and SpecialDt1 its resolved date. With relativeExprRefDt set, the
                        // upper bound becomes the encoded literal again, so the recursive call
                        // resolves it through FromSpecialDate.
                        Value2 = evaluateCurrentDateTimeValue(Value2, referentDate, ref dmask1, out SpecialDt2, out SpecialDt1);
                        if (!string.IsNullOrEmpty(relativeExprRefDt) && SpecialDt1 != SpecialDt2)
                            Value2 = SpecialDt2.ToSqlDateTimeString().Trim().ToStringDw(true);

                        if (!string.IsNullOrEmpty(Value2))
                            Value2 = RemoveApostr(Value2);

                        // Each bound recurses with its own mask and the same relativeExprRefDt,
                        // just as in the SQL range.
                        string textsVal1 = DWEvaluateDateTimeValue(ColumnName, ">=", Value, null, referentDate, dmask!, relativeExprRefDt);
                        string textsVal2 = DWEvaluateDateTimeValue(ColumnName, "<=", Value2, null, referentDate, dmask1, relativeExprRefDt);

                        // An upper bound at or before year 1901 counts as missing, and only the
                        // lower bound applies.
                        if (Value2.ToDateTime().Year > 1901)
                            if (onlyTimeMask && (StringOp)Value > Value2)  // stejne by do toho nemelo vstoupit
                                result = $"(({textsVal1}) or ({textsVal2}))";  // od do pres noc!
                            else
                                result = $"({textsVal1} and {textsVal2})";
                        else
                            result = textsVal1;
                    }
                    else
                    {
                        return DWEvaluateDateTimeValue(ColumnName, ">=", Value, null, referentDate, dmask!, relativeExprRefDt);
                    }
                    break;
                case "?=":
                    // ?= adds no restriction for an empty value or the initial 1901 value.
                    if (wrkVal.IsEmpty() || (DateTime.TryParse(wrkVal.Replace("'", ""), out DateTime specialDate) && specialDate == DateTime.Parse("1901-01-01")))
                        result = " (1 = 1) ";
                    else
                        result = GetDateTimeEqualityFilterString(ColumnName, wrkVal, timeMask, hasTime, wrkDateStr, wrkNextDayStr);
                    break;
                default:
                    throw new NotImplementedException(Operator);
            }
        }

        // As in the SQL builder, != and !== are left unwrapped because they already negate.
        if (Operator.StartsWithOrdinal('!') && !Operator.EqualsOrdinal("!=") && !Operator.EqualsOrdinal("!=="))
        {
            result = "( not (" + result + "))";
        }

        return result;
    }

    /// <summary>
    /// DW counterpart of the SQL enumeration builder, with the same regrouping of date and time
    /// terms. () ORs a == condition for each term. * and &amp; format the column with String(),
    /// using the mask or a default day-and-time pattern, and match each term with like '%term%'.
    /// </summary>
    private static string DWEvaluateDateTimeEnumerationOperators(
        string ColumnName, string Operator, string Value,
        DateTime referentDate, string? mask, string? relativeExprRefDt)
    {
        string result;

        string[] values = Value.Split(search_separator, StringSplitOptions.RemoveEmptyEntries);
        var list = new List<string>();
        var isLastDate = false;
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i].Replace("'", "").PBTrim();
            if (string.IsNullOrEmpty(value))
            {
                // nic nedelame s prazdnou hodnotou
            }
            else if (value.IsDateString())
            {
                list.Add(value);
                isLastDate = true;
            }
            else if (value.IsTimeString())
            {
                // A time term directly after a date term is appended to it, so "date time" is
                // filtered as a single value.
                if (isLastDate)
                    list[list.Count - 1] += " " + value;
                else
                    list.Add(value);
                isLastDate = false;
            }
            else
            {
                list.Add(value);
                isLastDate = false;
            }
        }

        values = list.ToArray();

        int ss = 0;
        // An empty term list skips the loop, and ss == 0 below turns the condition into match-all.
        if (Operator == "()" || Operator == "!()") // in
        {
            result = "";
            foreach (string singleValue in values)
            {
                string singleResult = DWEvaluateDateTimeValue(ColumnName, "==", singleValue, null, referentDate, mask, relativeExprRefDt);
                result = result + "(" + singleResult + ") or ";
                ss++;
            }
            result = "(" + result.RemoveFromEnd(" or ") + ")";
        }
        else
        {
            // * joins with or, and & with and; the trailing joiner is cut after the loop.
            string op3 = (Operator == "&" || Operator == "!&") ? "and" : "or";
            result = "(";
            foreach (string singleValue in values)
            {
                //like musi byt ve formatu rr'.'MM'.'rrrr nez to bude fungovat
                if (!string.IsNullOrEmpty(mask))
                    result += $"String({ColumnName},'{mask}') like '%{singleValue}%' {op3} ";
                else
                    result += $"String({ColumnName},'dd.MM.yyyy HH:mm:ss') like '%{singleValue}%' {op3} ";

                ss++;
            }
            result = result.PBLeft((result.Length - (op3.Length + 2))) + ")";
        }
        if (ss == 0)
        {
            result = " (1 = 1) ";
        }

        return result;
    }

    /// <summary>
    /// Metoda indexace operaci
    /// </summary>
    public static int IndexOfOperation(FilterOperatorsEnum operation)
    {
        // Indexes follow the positions in OperatorListAdvancedFilter: Zacina is 0 ("="), Vycet 14
        // ("()") and ZacinaNeboPrazdne 16 ("?="). LevaZavorka and PravaZavorka return 0 and 1 as
        // in IndexOfParenthesis, and any other value returns 2.
        return operation switch
        {
            FilterOperatorsEnum.Zacina => 0,
            FilterOperatorsEnum.NegaceZacina => 1,
            FilterOperatorsEnum.ShodujeSe => 2,
            FilterOperatorsEnum.NegaceShodujeSe => 3,
            FilterOperatorsEnum.Mensi => 4,
            FilterOperatorsEnum.MensiNeboRovno => 5,
            FilterOperatorsEnum.Vetsi => 6,
            FilterOperatorsEnum.VetsiNeboRovno => 7,
            FilterOperatorsEnum.AsponJeden => 8,
            FilterOperatorsEnum.NegaceAsponJeden => 9,
            FilterOperatorsEnum.Vsechny => 10,
            FilterOperatorsEnum.NegaceVsechny => 11,
            FilterOperatorsEnum.RozsahOdDo => 12,
            FilterOperatorsEnum.NegaceRozsahOdDo => 13,
            FilterOperatorsEnum.Vycet => 14,
            FilterOperatorsEnum.NegaceVycet => 15,
            FilterOperatorsEnum.ZacinaNeboPrazdne => 16,
            FilterOperatorsEnum.LevaZavorka => 0,
            FilterOperatorsEnum.PravaZavorka => 1,
            _ => 2,
        };
    }

    /// <summary>
    /// Metoda indexace operaci
    /// </summary>
    public static FilterOperatorsEnum OperationOfIndex(int index)
    {
        // Inverse of IndexOfOperation for 0 to 16. Any other index falls back to Zacina, so
        // parenthesis and logical values never come out of this mapping.
        return index switch
        {
            0 => FilterOperatorsEnum.Zacina,
            1 => FilterOperatorsEnum.NegaceZacina,
            2 => FilterOperatorsEnum.ShodujeSe,
            3 => FilterOperatorsEnum.NegaceShodujeSe,
            4 => FilterOperatorsEnum.Mensi,
            5 => FilterOperatorsEnum.MensiNeboRovno,
            6 => FilterOperatorsEnum.Vetsi,
            7 => FilterOperatorsEnum.VetsiNeboRovno,
            8 => FilterOperatorsEnum.AsponJeden,
            9 => FilterOperatorsEnum.NegaceAsponJeden,
            10 => FilterOperatorsEnum.Vsechny,
            11 => FilterOperatorsEnum.NegaceVsechny,
            12 => FilterOperatorsEnum.RozsahOdDo,
            13 => FilterOperatorsEnum.NegaceRozsahOdDo,
            14 => FilterOperatorsEnum.Vycet,
            15 => FilterOperatorsEnum.NegaceVycet,
            16 => FilterOperatorsEnum.ZacinaNeboPrazdne,
            _ => FilterOperatorsEnum.Zacina,
        };
    }

    /// <summary>
    /// Metoda indexace zavorky
    /// </summary>
    public static int IndexOfParenthesis(FilterOperatorsEnum operation)
    {
        // Index into a two-entry list; any other value maps to 0.
        return operation switch
        {
            FilterOperatorsEnum.LevaZavorka => 0,
            FilterOperatorsEnum.PravaZavorka => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Metoda indexace zavorky
    /// </summary>
    public static FilterOperatorsEnum ParenthesisOfIndex(int index)
    {
        // Inverse of IndexOfParenthesis; an unknown index gives LevaZavorka.
        return index switch
        {
            0 => FilterOperatorsEnum.LevaZavorka,
            1 => FilterOperatorsEnum.PravaZavorka,
            _ => FilterOperatorsEnum.LevaZavorka,
        };
    }

    /// <summary>
    /// Metoda indexace logickeho operatoru
    /// </summary>
    public static int IndexOfLogical(FilterOperatorsEnum operation)
    {
        // Index for the logical joiners; any other value maps to 0, the AZaroven slot.
        return operation switch
        {
            FilterOperatorsEnum.AZaroven => 0,
            FilterOperatorsEnum.Nebo => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Metoda indexace logickeho operatoru
    /// </summary>
    public static FilterOperatorsEnum LogicalOfIndex(int index)
    {
        // Inverse of IndexOfLogical; an unknown index gives AZaroven.
        return index switch
        {
            0 => FilterOperatorsEnum.AZaroven,
            1 => FilterOperatorsEnum.Nebo,
            _ => FilterOperatorsEnum.AZaroven,
        };
    }

    /// <summary>
    /// Metoda vraci hodnotu operace v textu
    /// </summary>
    public static string StringOfOperation(FilterOperatorsEnum operation)
    {
        // Maps through the index into OperatorListAdvancedFilter. A value outside the comparison
        // operators, such as AZaroven, falls to index 2 and gives "==".
        int i = IndexOfOperation(operation);
        return OperatorListAdvancedFilter[i];
    }

    /// <summary>
    /// Metoda vraci hodnotu operace v textu
    /// </summary>
    public static FilterOperatorsEnum OperationOfString(string operation)
    {
        // Linear search over the operator strings; the first equal entry wins.
        int wrkVal = -1;

        for (int i = 0; i < FilterExpressionUtils.OperatorListAdvancedFilter.Count; i++)
        {
            if (FilterExpressionUtils.OperatorListAdvancedFilter[i] == operation)
            {
                wrkVal = i;
                break;
            }
        }

        // A string that isn't in the list maps to Zacina, the same result as "=".
        if (wrkVal > -1)
        {
            return OperationOfIndex(wrkVal);
        }
        else
            return FilterOperatorsEnum.Zacina;

    }

    /// <summary>
    /// Operator codes the evaluators switch on. Their order fixes the indexes used by
    /// IndexOfOperation and OperationOfIndex.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<string> OperatorList = new[]
    {
        "=", "!=", "==", "!==", "<", "<=", ">", ">=", "*", "!*", "&", "!&", "-", "!-", "()", "!()"
    };

    /// <summary>
    /// The advanced list adds "?=" at index 16, matching ZacinaNeboPrazdne.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<string> OperatorListAdvancedFilter = OperatorList.Append("?=").ToArray();

    /// <summary>
    /// Every SpecialDate handled by the text and encoding switches, with Date first.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<SpecialDate> SpecialDateList = new[]
    {
        SpecialDate.Date,
        SpecialDate.Today,
        SpecialDate.FirstDayOfWeek,
        SpecialDate.LastDayOfWeek,
        SpecialDate.FirstDayOfMonth,
        SpecialDate.LastDayOfMonth,
        SpecialDate.FirstDayOfQuarter,
        SpecialDate.LastDayOfQuarter,
        SpecialDate.FirstDayOfHalfyear,
        SpecialDate.LastDayOfHalfyear,
        SpecialDate.FirstDayOfYear,
        SpecialDate.LastDayOfYear
    };

    /// <summary>
    /// Every offset unit handled by the text and encoding switches, with Days first.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<SpecialDateOffsetType> SpecialDateOffsetTypeList = new[]
    {
        SpecialDateOffsetType.Days,
        SpecialDateOffsetType.Weeks,
        SpecialDateOffsetType.Months,
        SpecialDateOffsetType.Quarters,
        SpecialDateOffsetType.Halfyears,
        SpecialDateOffsetType.Years
    };

    /// <summary>
    /// Suffixes appended to a column name for its per-condition helper columns.
    /// TryParseConditionColumnName strips the ones listed in ConditionColumnSuffixes.
    /// </summary>
    public const string MaskIgnoredColumnSuffix = "_mask_ignored";
    public const string ToColumnSuffix = "_to_column";
    public const string OperatorColumnSuffix = "_operator";

    /// <summary>
    /// These two also appear in ConditionColumnSuffixes.
    /// </summary>
    public const string SmallVisibleSuffix = "_small_visible";
    public const string OperatorLogicalColumnSuffix = "_operator_logical";

    /// <summary>
    /// _parenthesis and _column_header are stripped by TryParseConditionColumnName; _sum is not in
    /// that list.
    /// </summary>
    public const string ParenthesisColumnSuffix = "_parenthesis";
    public const string ColumnHeaderColumnSuffix = "_column_header";
    public const string SumColumnSuffix = "_sum";

    /// <summary>
    /// Trims whitespace, then strips an apostrophe at either end. This turns quoted literals from
    /// evaluateCurrentDateTimeValue back into plain date text.
    /// </summary>
    public static string RemoveApostr(string Value)
    {
        Value = Value.Trim();
        if (Value.StartsWithOrdinal('\''))
            Value = Value.RemoveFromBegin("'");
        if (Value.EndsWithOrdinal('\''))
            Value = Value.RemoveFromEnd("'");
        return Value;
    }

    /// <summary>
    /// Normalises a single date value. Empty input and EmptyDate become the initial value, and a
    /// date before year 1900 becomes the 1902 value. Any other text is returned unchanged, keeping
    /// its time part.
    /// </summary>
    private static string prepareDateTime(string Value)
    {
        if (string.IsNullOrEmpty(Value))
        {
            Value = "1901-01-01"; // initial date
        }
        else if (Value.ToDateTime() == DateTimeExtensions.EmptyDate)
        {
            Value = "1901-01-01"; // initial date
        }
        else
        {
            // A value with a space is treated as date and time, and only the part before the space
            // is checked against year 1900.
            if (Value.ContainsChar(' '))
            { // Datetime
                if ((StringOp)Value.PBLeft(Value.PBRightPos(" ")).ToDateTime().PBStringFormat("YYYY-MM-DD") < "1900-01-01")
                {
                    Value = "1902-01-01"; // initial date
                }
            }
            else
            { // Date
                if ((StringOp)Value.ToDateTime().PBStringFormat("YYYY-MM-DD") < "1900-01-01")
                {
                    Value = "1902-01-01"; // initial date
                }
            }
        }

        return Value;

    }

    /// <summary>
    /// Makes a numeric literal that always uses a point.
    /// </summary>
    private static string prepareNumeric(string Value)
    {
        string converted1 = Value.ReplaceAll(",", ".");
        string converted2 = Value.ReplaceAll(".", ",");
        decimal valueNum;

        // The value is first parsed with commas turned into points under the current culture. A
        // zero or failed result triggers a second try with points turned into commas, so "3,5" and
        // "3.5" both reach 3.5 in either kind of culture.
        _ = decimal.TryParse(converted1.Trim(), out valueNum);
        if (valueNum == decimal.Zero)
            _ = decimal.TryParse(converted2.Trim(), out valueNum);

        // Zero and unparsable input both give "0"; any other number is formatted by ToStringSql
        // with commas turned back into points.
        if (valueNum == decimal.Zero)
            return "0";
        else
            return valueNum.ToStringSql().ReplaceAll(",", ".");

    }

    /// <summary>
    /// Splits a "from-to" held in Value when Value2 is empty. The separator is searched after the
    /// first character and the positions are shifted to match, so "10-20" gives 10 and 20, and
    /// "-5-10" gives -5 and 10.
    /// </summary>
    private static void prepareValue2(ref string Value, ref string? Value2)
    {
        // When Value2 is already set, or Value has no separator after its first character, both
        // values stay unchanged.
        if (string.IsNullOrEmpty(Value2) && Value.PBMid(2).Contains(oddo_separator))
        {
            Value2 = Value.PBMid(Value.PBMid(2).PBPos(oddo_separator.ToString()) + 2).PBTrim();
            Value = Value.PBLeft(Value.PBMid(2).PBPos(oddo_separator.ToString())).PBTrim();
        }
    }

    /// <summary>
    /// Checked in this order by TryParseConditionColumnName, and only the first suffix that ends
    /// the name is removed.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<string> ConditionColumnSuffixes = new[] {
        FilterExpressionUtils.OperatorLogicalColumnSuffix,        // "_operator_logical"
        FilterExpressionUtils.ColumnHeaderColumnSuffix,           // "_column_header"
        FilterExpressionUtils.MaskIgnoredColumnSuffix,            // "_mask_ignored"
        FilterExpressionUtils.SmallVisibleSuffix,                 // "_small_visible"
        FilterExpressionUtils.ParenthesisColumnSuffix,            // "_parenthesis"
        FilterExpressionUtils.ToColumnSuffix,                     // "_to_column"
        FilterExpressionUtils.OperatorColumnSuffix                // "_operator"
    };


    /// <summary>
    /// Metoda vraci, zda je column masku ignorovat pro danou operaci
    /// </summary>
    public static bool IsColumnMaskIgnored(FilterOperatorsEnum oper)
    {
        // True for the multi-value operators (AsponJeden, Vsechny, Vycet and their negations),
        // whose values are matched as text terms. Range and single-value operators keep the mask.
        if (oper == FilterOperatorsEnum.AsponJeden || oper == FilterOperatorsEnum.Vsechny || oper == FilterOperatorsEnum.Vycet ||
            oper == FilterOperatorsEnum.NegaceAsponJeden || oper == FilterOperatorsEnum.NegaceVsechny || oper == FilterOperatorsEnum.NegaceVycet)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Metoda vraci, zda je column masku ignorovat pro danou operaci
    /// </summary>
    public static bool IsColumnMaskIgnored(int operationIndex)
    {
        // Converts through OperationOfIndex, so an out-of-range index is checked as Zacina and
        // returns false.
        return IsColumnMaskIgnored(OperationOfIndex(operationIndex));
    }

    /// <summary>
    /// Metoda vraci, zda text odpovida podmince
    /// </summary>
    public static bool IsValidString(string text, TaltatiaMaskType maskType, string mask, FilterOperatorsEnum op, bool isNullable)
    {
        // Nullable fields accept empty text for every mask type. A non-nullable number field goes
        // on to IsNumber with empty text.
        if (isNullable && string.IsNullOrEmpty(text))
        {
            return true;
        }

        // Text and Bool masks accept any text through the final return.
        switch (maskType)
        {
            case TaltatiaMaskType.Text:
                break;

            case TaltatiaMaskType.Number:
            case TaltatiaMaskType.Integer:
                // Leading and trailing spaces are removed before any number check.
                text = text.Trim();
                switch (op)
                {
                    // These operators match numbers as text terms, so any input is accepted.
                    case FilterOperatorsEnum.AsponJeden:
                    case FilterOperatorsEnum.NegaceAsponJeden:
                    case FilterOperatorsEnum.Vsechny:
                    case FilterOperatorsEnum.NegaceVsechny:
                        return true;

                    // The range is split the same way as in prepareValue2, so validation and
                    // condition building find the same separator. Both parts must be numbers;
                    // without a separator the whole text must be a number.
                    case FilterOperatorsEnum.RozsahOdDo:
                    case FilterOperatorsEnum.NegaceRozsahOdDo:
                        if (text.PBMid(2).Contains(oddo_separator))
                        {
                            string Value2 = text.PBMid(text.PBMid(2).PBPos(oddo_separator.ToString()) + 2).PBTrim();
                            string Value = text.PBLeft(text.PBMid(2).PBPos(oddo_separator.ToString())).PBTrim();
                            return Value2.IsNumber() && Value.IsNumber();
                        }
                        else
                        {
                            return text.IsNumber();
                        }

                    // A list is split only when a space follows the first character, and then each
                    // term must be a number.
                    case FilterOperatorsEnum.Vycet:
                    case FilterOperatorsEnum.NegaceVycet:
                        if (text.PBMid(2).ContainsChar(search_separator))
                        {
                            string[] values = text.Split(search_separator, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string value in values)
                            {
                                if (!value.IsNumber())
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                        else
                        {
                            return text.IsNumber();
                        }

                    default:
                        return text.IsNumber();
                }

            // Date values are checked with the caller's mask through IsDateTime.
            case TaltatiaMaskType.DateTime:
                // A DateTime field accepts empty text even when it isn't nullable.
                if (string.IsNullOrEmpty(text))
                {
                    return true;
                }

                switch (op)
                {
                    case FilterOperatorsEnum.AsponJeden:
                    case FilterOperatorsEnum.NegaceAsponJeden:
                    case FilterOperatorsEnum.Vsechny:
                    case FilterOperatorsEnum.NegaceVsechny:
                        return true;

                    case FilterOperatorsEnum.RozsahOdDo:
                    case FilterOperatorsEnum.NegaceRozsahOdDo:
                        if (text.PBMid(2).Contains(oddo_separator))
                        {
                            string Value2 = text.PBMid(text.PBMid(2).PBPos(oddo_separator.ToString()) + 2).PBTrim();
                            string Value = text.PBLeft(text.PBMid(2).PBPos(oddo_separator.ToString())).PBTrim();
                            return Value2.IsDateTime(mask) && Value.IsDateTime(mask);
                        }
                        else
                        {
                            return text.IsDateTime(mask);
                        }

                    case FilterOperatorsEnum.Vycet:
                    case FilterOperatorsEnum.NegaceVycet:
                        // Enumerated dates are split on spaces and on the range separator, so each
                        // date or time term is validated against the mask on its own.
                        string[] values = text.Split(new[] { search_separator, oddo_separator }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string value in values)
                        {
                            if (!value.IsDateTime(mask))
                            {
                                return false;
                            }
                        }

                        return true;

                    default:
                        return text.IsDateTime(mask);
                }

            // Bool input isn't validated here.
            case TaltatiaMaskType.Bool:
                break;
        }
        // Text, Bool and any mask type not listed end here as valid.
        return true;
    }
}
