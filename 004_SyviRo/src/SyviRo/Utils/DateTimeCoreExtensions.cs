/*
 * Extension methods that move a date to a calendar boundary (start or end of a week, month,
 * quarter, half-year or year) and shift a date by whole calendar units. The three-argument
 * GetSpecialDate first picks the boundary with the two-argument overload and then shifts it with
 * Add. For month-based shifts from an end-of-period boundary, it then moves the result to the last
 * day of its month.
 */
namespace SyviRo.Utils
{
    public static class DateTimeCoreExtensions
    {
        #region Specjalne daty
        /// <summary>
        /// Funkcja ustawia argument daty na wartość, określoną parametrem specialDate
        /// </summary>
        /// <param name="specialDate">Wybór pożądanej (dowolnej) daty</param>
        /// <returns>Odpowiednia data</returns>
        /// <example><c>DateTime</c>data("2001-02-03").GetSpecialDate(<c>SpecialDate</c>.LastDayOfMonth)
        /// zwróci datę "2001-02-28"</example>
        public static DateTime GetSpecialDate(this DateTime today, SpecialDate specialDate)
        {
            // Boundaries built with new DateTime carry midnight as their time of day. Date, Today
            // and any unlisted value return the input unchanged, time included. The week cases are
            // handed to GetFirstDayOfWeek and GetLastDayOfWeek.
            switch (specialDate)
            {
                case SpecialDate.Date:                  return today;
                case SpecialDate.Today:                 return today;
                case SpecialDate.FirstDayOfWeek:        return today.GetFirstDayOfWeek();
                case SpecialDate.LastDayOfWeek:         return today.GetLastDayOfWeek();
                case SpecialDate.FirstDayOfMonth:       return new DateTime(today.Year, today.Month, 1);
                case SpecialDate.LastDayOfMonth:        return new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
                // The value from GetQuarterName maps to its first month as (q - 1) * 3 + 1, so 2
                // gives month 4. The end case below uses + 3, so 2 gives month 6, with the day
                // count taken from DaysInMonth.
                case SpecialDate.FirstDayOfQuarter: {   int qName = today.GetQuarterName();
                                                        int fMonth = (qName - 1) * 3 + 1;
                                                        return new DateTime(today.Year, fMonth, 1);}
                case SpecialDate.LastDayOfQuarter: {    int qName = today.GetQuarterName();
                                                        int lMonth = (qName - 1) * 3 + 3;
                                                        return new DateTime(today.Year, lMonth, DateTime.DaysInMonth(today.Year, lMonth));}
                // Half-years follow the same pattern with a step of six: a value of 1 gives months
                // 1 and 6, and 2 gives months 7 and 12.
                case SpecialDate.FirstDayOfHalfyear: {  int hyName = today.GetHalfyearName();
                                                        int fMonth = (hyName - 1) * 6 + 1;
                                                        return new DateTime(today.Year, fMonth, 1);}
                case SpecialDate.LastDayOfHalfyear: {   int hyName = today.GetHalfyearName();
                                                        int lMonth = (hyName - 1) * 6 + 6;
                                                        return new DateTime(today.Year, lMonth, DateTime.DaysInMonth(today.Year, lMonth));}
                case SpecialDate.FirstDayOfYear:        return new DateTime(today.Year, 1, 1);
                case SpecialDate.LastDayOfYear:         return new DateTime(today.Year, 12, 31);
                default:                                return today;
            }
        }

        /// <summary>
        /// Funkcja dodaje do daty określony przyrost
        /// </summary>
        /// <param name="specialDateOffsetType">Typjednostki przyrostu</param>
        /// <param name="count">Liczba jednostek przyrostu</param>
        public static DateTime Add(this DateTime date, SpecialDateOffsetType specialDateOffsetType, int count)
        {
            DateTime result;
            // Weeks are counted as seven days, and quarters and half-years as three and six
            // months. Only the month-based and year cases inherit DateTime's clamping of a day
            // that the target month lacks: 31 January plus one month gives 28 February in a
            // non-leap year.
            switch (specialDateOffsetType) {
                case SpecialDateOffsetType.Days:        result = date.AddDays(count); break;
                case SpecialDateOffsetType.Weeks:       result = date.AddDays(count * 7); break;
                case SpecialDateOffsetType.Months:      result = date.AddMonths(count); break;
                case SpecialDateOffsetType.Quarters:    result = date.AddMonths(count * 3); break;
                case SpecialDateOffsetType.Halfyears:   result = date.AddMonths(count * 6); break;
                case SpecialDateOffsetType.Years:       result = date.AddYears(count); break;
                // An enum value not listed here is rejected with an exception, whereas the default
                // branch of GetSpecialDate returns the date unchanged.
                default: throw new ApplicationException("Unknown type of SpecialDateOffsetType");
            }
            return result;
        }

        /// <summary>
        /// Funkcja ustawia argument daty na wartość, określoną parametrami specialDate, specialDateOffsetType oraz specialDateOffset
        /// </summary>
        /// <param name="specialDate">Wybór pożądanej daty bazowej</param>
        /// <param name="specialDateOffsetType">Typ jednostki przyrostu</param>
        /// <param name="specialDateOffset">Wybór różnicy czasu (w liczbie jednostek o typie określonym przez specialDateOffsetType) względem daty bazowej</param>
        /// <example><c>DateTime</c>data("2001-02-03").GetSpecialDate(<c>SpecialDate</c>.FirstDayOfYear, <c>SpecialDateOffsetType</c>.Months, -3)
        /// zwróci datę "2000-10-01"</example>
        public static DateTime GetSpecialDate(this DateTime today, SpecialDate specialDate, SpecialDateOffsetType specialDateOffsetType, int specialDateOffset)
        {
            // The boundary is taken before the shift. So on 2001-02-03, LastDayOfMonth with Months
            // +1 gives 2001-02-28, which AddMonths turns into 2001-03-28. The block below then
            // moves that to 2001-03-31.
            DateTime result = GetSpecialDate(today, specialDate).Add(specialDateOffsetType, specialDateOffset);
            // Specjalny przypadek: data bazowa lastDay, przyrostowa w miesiącach / 3mce / półrocza / lata => result należy ustawić na lastDay
            if (specialDateOffset != 0 && (specialDate == SpecialDate.LastDayOfMonth ||
                                           specialDate == SpecialDate.LastDayOfQuarter ||
                                           specialDate == SpecialDate.LastDayOfHalfyear ||
                                           specialDate == SpecialDate.LastDayOfYear) &&
                                          (specialDateOffsetType == SpecialDateOffsetType.Months ||
                                          specialDateOffsetType == SpecialDateOffsetType.Quarters ||
                                          specialDateOffsetType == SpecialDateOffsetType.Halfyears ||
                                          specialDateOffsetType == SpecialDateOffsetType.Years)) {
                // This runs only for a nonzero offset in months, quarters, half-years or years
                // from a last-day boundary. Day and week shifts are left as computed. The day
                // count comes from the month the shift landed in, not from the boundary month.
                int lastDayOfMonth = DateTime.DaysInMonth(result.Year, result.Month);
                result = new DateTime(result.Year, result.Month, lastDayOfMonth);
            }
            return result;
        }
        #endregion
    }
}
