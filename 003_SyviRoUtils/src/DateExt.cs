/*
 * Date and time helpers built around fixed format strings, sentinel dates and one parsing culture.
 * Formatting methods turn DateTime into SQL or user strings, and the parsers turn strings back,
 * falling back to EmptyDate or NullDate on empty input. The calendar helpers number weeks,
 * quarters and half-years, find Easter Monday and check whether an Add* call stays inside a range.
 * DateTimePrecise pairs a Stopwatch with the system clock to give finer readings than
 * DateTime.Now. MaskTransform maps display masks to .NET DateTime and TimeSpan format strings.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SyviRo.Utils
{
  /// <summary>
  /// Adds utility methods for <see cref="DateTime" /> class.
  /// </summary>
  public static class DateTimeExtensions
  {
    /// <summary>
    /// This is SQL server format for dates.
    /// </summary>
    public const string SqlDateFormat = "yyyy-MM-dd";

    /// <summary>
    /// This is SQL server format for times.
    /// </summary>
    public const string SqlTimeFormat = "HH:mm:ss.fff";

    /// <summary>
    /// This is SQL server format for date and time (milliseconds separated by dot).
    /// </summary>
    public const string SqlDateTimeFormat = $"{SqlDateFormat} {SqlTimeFormat}";

    /// <summary>
    /// This is SQL server format for date and time (milliseconds separated by colon).
    /// </summary>
    public const string SqlDateTimeFormatExt = "yyyy-MM-dd HH:mm:ss:fff";

    /// <summary>
    /// This is user date format (wuth periods as sperator) e.g. 31.12.2005.
    /// </summary>
    public const string UserDateFormat = "dd.MM.yyyy";

    /// <summary>
    /// This is user date-time format (wuth periods as sperator) e.g. 31.12.2005 23:59:59.
    /// </summary>
    public const string UserDateTimeFormat = UserDateFormat + " " + UserTimeFormat;

    /// <summary>
    /// This if user time format e.g. 23:59:59.
    /// </summary>
    public const string UserTimeFormat = "HH:mm:ss";

    /// <summary>
    /// This ia a format for <see cref="ToString"></see> method of <see cref="TimeSpan" /> class.
    /// </summary>
    public const string TimeSpanFormatWithSeconds = "ddd\\.hh\\:mm\\:ss";

    /// <summary>
    /// This ia a format for <see cref="ToString"></see> method of <see cref="TimeSpan" /> class
    /// wich includes also milliseconds.
    /// </summary>
    public const string TimeSpanFormatWithMilliSeconds = "ddd\\.hh\\:mm\\:ss\\.fff";

    public const string TimeEditYear = "1900";
    /// <summary>
    /// Milliseconds follow a colon here, in the same layout as SqlDateTimeFormatExt rather than
    /// SqlDateTimeFormat.
    /// </summary>
    public const string MaxTimeString = "23:59:59:997";
    public const string ZeroTimeString = "00:00:00:000";

    /// <summary>
    /// This date is set as return value of <see cref="StringToDateTime"></see> method when date set to
    /// empty string or is not correctly formated or it is <see cref="NullDate"></see>.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly DateTime EmptyDate = new(1901, 1, 1);

    /// <summary>
    /// Boxes EmptyDate once at type initialization, so every reader gets the same boxed object
    /// instead of a new box for each use.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object EmptyDateObject = EmptyDate;

    /// <summary>
    /// This date is equal to 12/31/1900.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly DateTime NullDate = new(1900, 12, 31);

    /// <summary>
    /// Same single boxing as EmptyDateObject, applied to NullDate.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object NullDateObject = NullDate;

    /// <summary>
    /// This date is equal to 1/1/1900.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly DateTime TimeEditDate = new(1900, 1, 1);

    /// <summary>
    /// This date is equal 1/1/9999.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly DateTime MaxDate = new(9999, 1, 1);

    /// <summary>
    /// Same single boxing, applied to MaxDate.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object MaxDateObject = MaxDate;

    /// <summary>
    /// Marked as UTC, unlike the other sentinel dates, which are created with an unspecified kind.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// ParseDateTime, both TryParseDateTime overloads and ToDateTimeInvariant parse with this
    /// culture. None of them uses the invariant culture.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly CultureInfo DateTimeCultureInfo = TaltatiaConstants.CzechCultureInfoInfo;

    /// <summary>
    /// Converts this <see cref="DateTime" /> instance
    /// to SQL server date representation.
    /// </summary>
    /// <param name="dat">Instance of <see cref="DateTime" /> class.</param>
    /// <returns>SQL server date representation of <see cref="DateTime" /> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToSqlDateString(this DateTime dat)
    {
      // The invariant culture keeps the separators fixed, e.g. 31 Dec 2005 gives 2005-12-31 on any
      // machine.
      return dat.ToString(SqlDateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts this <see cref="DateTime" /> instance
    /// to SQL server time representation.
    /// </summary>
    /// <param name="dat">Instance of <see cref="DateTime" /> class.</param>
    /// <returns>SQL server time representation of <see cref="DateTime" /> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToSqlTimeString(this DateTime dat)
    {
      return dat.ToString(SqlTimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts this <see cref="DateTime" /> instance
    /// to SQL server date and time representation.
    /// </summary>
    /// <param name="dat">Instance of the <see cref="DateTime" /> class.</param>
    /// <returns>SQL server date and time representation of the <see cref="DateTime" /> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToSqlDateTimeString(this DateTime dat)
    {
      // Gives e.g. 2005-12-31 23:59:59.123. Ticks below one millisecond are dropped.
      return dat.ToString(SqlDateTimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts this <see cref="DateTime" /> instance
    /// to user date-time representation.
    /// </summary>
    /// <param name="dat">Instance of <see cref="DateTime" /> class.</param>
    /// <returns>User date-time representation of <see cref="DateTime" /> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToUserDateTimeString(this DateTime dat)
    {
      // No culture is passed, so the current thread culture applies. In custom formats ':' stands
      // for the culture's time separator, while '.' is copied as written.
      return dat.ToString(UserDateTimeFormat);
    }
    /// <summary>
    /// Converts this <see cref="DateTime"></see> instance 
    /// to user date representaion.
    /// </summary>
    /// <param name="dat">Instance of <see cref="DateTime"></see> class.</param>
    /// <returns>User date representation of <see cref="DateTime"/> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToUserDateString(this DateTime dat)
    {
      return dat.ToString(UserDateFormat);
    }
    /// <summary>
    /// Converts this <see cref="DateTime"></see> instance 
    /// to user time representaion.
    /// </summary>
    /// <param name="dat">Instance of <see cref="DateTime"></see> class.</param>
    /// <returns>User time representation of <see cref="DateTime"/> instance.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToUserTimeString(this DateTime dat)
    {
      return dat.ToString(UserTimeFormat);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime ToDateTime(this DateTime d, DateTime t)
    {
      // Keeps the calendar day of d and takes the clock time from t, e.g. d 2005-12-31 08:00 and t
      // 1900-01-01 14:30 give 2005-12-31 14:30.
      DateTime currentDate = d.Date;
      return currentDate.AddTicks(t.TimeOfDay.Ticks);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static int DayNumber(this DateTime dt)
    {
      // DayOfWeek counts from Sunday = 0, so the result runs from Sunday = 1 and Monday = 2 up to
      // Saturday = 7. Week_ relies on this numbering.
      return (int)dt.DayOfWeek + 1;
    }

    public static int DaysAfter(this DateTime dt1, DateTime dt2)
    {
      // Rebuilding from Year, Month and Day drops the time of day, so only calendar days are
      // counted.
      var d1 = new DateTime(dt1.Year, dt1.Month, dt1.Day);
      var d2 = new DateTime(dt2.Year, dt2.Month, dt2.Day);
      var datediff = d2 - d1;
      // Positive when dt2 is later, e.g. dt1 2005-12-31 23:00 and dt2 2006-01-01 01:00 give 1,
      // although only two hours apart.
      return datediff.Days;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static int SecondsAfter(DateTime dt1, DateTime dt2)
    {
      // Compares only the clock fields and ignores the date and milliseconds, e.g. 23:59:50 and
      // 00:00:10 on the next day give -82800 - 3540 - 40 = -86380.
      return ((3600 * (dt2.Hour - dt1.Hour)) + (60 * (dt2.Minute - dt1.Minute)) + (dt2.Second - dt1.Second));
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime ToSqlDateTime(this DateTime dt)
    {
      // Round-trips through SqlDateTimeFormat text, so the result can carry no more than
      // millisecond precision.
      return StringExtensions.ToDateTime(ToSqlDateTimeString(dt));
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime GetTime(this DateTime dt)
    {
      // Moves the clock time onto EmptyDate, e.g. 14:30 on any day becomes 1901-01-01 14:30.
      return EmptyDate + dt.TimeOfDay;
    }

    public static DateTime ParseDateTime(this string s)
    {
      // Null or empty text gives EmptyDate. Non-empty text that does not parse lets DateTime.Parse
      // throw FormatException.
      if (string.IsNullOrEmpty(s)) return EmptyDate;
      // When PBPos(3, ":") reports a position above zero, the single character there is replaced
      // by a dot before parsing. Zero or less leaves the text unchanged.
      var dotsPos = s.PBPos(3, ":");
      if (dotsPos > 0)
        s = s.PBReplace(dotsPos, 1, ".");
      return DateTime.Parse(s, DateTimeCultureInfo);
    }

    public static DateTime TryParseDateTime(this string s, DateTime? defa = null)
    {
      // Both empty input and a failed parse return defa when it is given, and EmptyDate otherwise.
      if (string.IsNullOrEmpty(s))
        return defa ?? EmptyDate;

      if (TryParseDateTime(s, out var dt))
        return dt;
      return defa ?? EmptyDate;
    }

    public static bool TryParseDateTime(this string s, out DateTime dt)
    {
      // Empty input counts as success and yields EmptyDate. This differs from a failed parse,
      // which returns false.
      dt = EmptyDate;
      if (string.IsNullOrEmpty(s))
        return true;
      var dotsPos = s.PBPos(3, ":");
      if (dotsPos > 0)
        s = s.PBReplace(dotsPos, 1, ".");
      // On failure DateTime.TryParse sets dt to DateTime.MinValue, overwriting the EmptyDate set
      // above.
      return DateTime.TryParse(s, DateTimeCultureInfo, System.Globalization.DateTimeStyles.None, out dt);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime ToDateTimeInvariant(this IConvertible convertible)
    {
      // A null value gives NullDate, not EmptyDate as in the string parsers.
      if (convertible == null)
        return NullDate;

      try
      {
        // Only FormatException is rewrapped, with the value and its type added to the message.
        // Other exceptions thrown by ToDateTime pass through unchanged.
        return convertible.ToDateTime(DateTimeCultureInfo);
      }
      catch (FormatException ex)
      {
        throw new FormatException($"{nameof(ToDateTimeInvariant)}: value [{convertible}] ({convertible.GetType()}) is not a valid {nameof(DateTime)}", ex);
      }
    }

    /// <summary>
    /// Returns date plus '#months'
    /// </summary>
    /// <param name="sdat"></param>
    /// <param name="xpoc"></param>
    /// <returns></returns>
    public static string? Dateadd_month(string sdat, decimal? xpoc)
    {
      // počet měsíců 
      if (xpoc == null)
        return null;

      // The day of the month is kept so the same day can be placed into the target month.
      var d = sdat.ToDateTime();
      var day = d.Day;
      var pm = 0;
      var py = 0;
      try
      {
        // O kolik měsíců dozadu
        pm = Convert.ToInt32(d.Month + xpoc) - 1;
      }
      catch (ThreadAbortException)
      {
        throw;
      }
      catch
      {
        // Any conversion failure, such as a month count outside the int range, gives null rather
        // than an exception.
        return null;
      }
      // O kolik roků se pohnul
      py = (int)(d.Year + pm / 12d);
      pm = DecimalExtensions.PBMod(pm, 12) + 1;
      // Covers a remainder that keeps the sign of a negative pm and maps it back into 1..12.
      if (pm <= 0)
      {
        // prvni bylo 1 - takze nutne zmenit na rok-1
        pm = pm + 12;
      }
      // zamena dni
      d = py.ToDateTime(pm, day);
      var p1901 = 1900.ToDateTime(2, 31);
      // Rebuilds the date with the day lowered by one, at most four times, for as long as the
      // result equals what 1900.ToDateTime(2, 31) yields.
      for (var i = 1; i <= 4; i++)
      {
        if (d != p1901)
        {
          break;
        }
        day--;
        d = py.ToDateTime(pm, day);
      }
      return d.PBStringFormat("YYYY-MM-DD");
    }

    /// <summary>
    ///  Copy Weeknumber.pas//Weeknumber
    /// </summary>
    /// <param name="datum"></param>
    /// <returns></returns>
    public static int Week(this string datum)
    {
      // Empty input gives -1 instead of a week number.
      if (string.IsNullOrEmpty(datum))
        return -1;
      // Only the text before the first space is parsed, so a trailing time part is ignored.
      if (datum.Contains(' '))
        datum = datum.TextBeforeText(" ");
      // určení čísla dne v roce
      var d = datum.ToDateTime();
      var start = new DateTime(d.Year, 1, 1);
      var tmp = (int)(d - start).TotalDays;
      // tmp is now the 1-based day of the year.
      tmp = tmp + 1;
      // upravení na týden
      var i = (int)d.DayOfWeek;
      if (i == 0)
        i = 7;
      // Weekdays are renumbered Monday = 1 .. Sunday = 7. The subtraction moves tmp forward to the
      // Sunday that ends d's week.
      tmp = tmp - i + 7;
      // nastavení dne
      var j = (int)start.DayOfWeek;
      if (j == 0)
        j = 7;
      switch (start.DayOfWeek)
      {
        // pokud je první den úterý.. čtvrtek.. pak je týden o jedna víc
        case DayOfWeek.Monday:
        case DayOfWeek.Tuesday:
        case DayOfWeek.Wednesday:
        case DayOfWeek.Thursday:
          // For Years starting Monday to Thursday, the partial first week counts as week 1, e.g.
          // 2015 starts on Thursday (j = 4), and 2015-01-05 gives 5 - 1 + 7 + 3 = 14, which is
          // week 2.
          tmp += (j - 1);
          break;
        // naopak když je sobota, pátek, neděle pak je týden  odečten
        case DayOfWeek.Sunday:
        case DayOfWeek.Friday:
        case DayOfWeek.Saturday:
          // For years starting Friday to Sunday, the days before the first Monday fall in week 0,
          // e.g. 2016-01-01 (Friday, j = 5) gives 1 - 5 + 7 - 3 = 0.
          tmp -= (7 - j + 1);
          break;
      }
      return tmp / 7;
    }

    /// <summary>
    /// Vraci datum v podobe datumoveho sql stringu pro dany tyden a rok
    /// </summary> 
    public static string Week_(string week, string year)
    {
      if (!int.TryParse(week, out var iweek))
        iweek = 0;
      // A week outside 2..52, or text that is not a number, returns January 1 of the given year.
      if ((iweek <= 1) | (iweek > 52))
        return year + "-" + "01" + "-" + "01";
      var dt = DayNumber(StringExtensions.ToDateTime(year + "-01-01")) - 1;
      if (dt < 0)
        return year + "-" + "01" + "-" + "01";
      // dt now runs Monday = 1 .. Sunday = 7 for January 1.
      if (dt == 0)
        dt = 7;
      try
      {
        // Steps to the Monday of the requested week, e.g. 2015 (January 1 a Thursday, dt = 4),
        // week 2 gives 14 - 7 - 4 + 1 = 4 days, which is 2015-01-05. Any failure here returns an
        // empty string.
        return ToSqlDateString(new DateTime(int.Parse(year), 1, 1).AddDays(iweek * 7 - 7 - dt + 1));
      }
      catch (ThreadAbortException)
      {
        throw;
      }
      catch
      {
        return "";
      }
    }

    public static int GetWeekOfYear(this DateTime dt, WeekNumberingType showWeeks)
    {
      // Years up to 1901 and from 9999 give 0, which covers the NullDate, EmptyDate and MaxDate
      // sentinels.
      if ((dt.Year <= 1901) || !(dt.Year < 9999))
        return 0;
      switch (showWeeks)
      {
        case WeekNumberingType.No:
          return 0;
        case WeekNumberingType.FirstFourDayWeek:
          var weekOfYear = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
          // Early-January days that the calendar numbers 52 or 53 belong to the previous year's
          // last week and are shown as 0.
          return (weekOfYear >= 52) && (dt.Month == 1) ? 0 : weekOfYear;
        case WeekNumberingType.FirstDay:
          return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
        case WeekNumberingType.FirstFullWeek:
          var weekOfYear2 = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFullWeek, DayOfWeek.Monday);
          return (weekOfYear2 >= 52) && (dt.Month == 1) ? 0 : weekOfYear2;
        case WeekNumberingType.NotFullInLastYear:
          var weekOfYear3 = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
          var nextDate = new DateTime(dt.Year + 1, 1, 1);
          // A week numbered 53 becomes week 1 when the next January 1 falls Monday to Thursday,
          // because under the four-day rule that week belongs to the next year.
          return (weekOfYear3 == 53) && ((nextDate.DayOfWeek == DayOfWeek.Monday) || (nextDate.DayOfWeek == DayOfWeek.Tuesday) || (nextDate.DayOfWeek == DayOfWeek.Wednesday) || (nextDate.DayOfWeek == DayOfWeek.Thursday)) ? 1 : weekOfYear3;
        default:
          // Any WeekNumberingType value not handled above throws.
          throw new ApplicationException("Invalid value of WeekNumberingType");
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringSql(this DateTime? d)
    {
      // Null becomes the unquoted SQL keyword null.
      return !d.HasValue ? "null" : d.Value.ToStringSql();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringSql(this DateTime d)
    {
      // Midnight values are written as a quoted date only, e.g. '2005-12-31'. Other values include
      // milliseconds, e.g. '2005-12-31 23:59:59.000'.
      return d.TimeOfDay == TimeSpan.Zero ? ('\'' + d.ToSqlDateString() + '\'') : ('\'' + d.ToSqlDateTimeString() + '\'');
    }

    /// <summary>
    /// subjectDate is not used. Only year matters. The integer steps compute Easter Sunday in the
    /// Gregorian calendar, and the +2 in o shifts the result to the following Monday.
    /// </summary>
    public static DateTime EasterMonday(this DateTime subjectDate, int year)
    {
      var a = year % 19;
      var c = year / 100;
      var k = year % 100;
      var h = c / 4;
      var i = c % 4;
      var l = (c + 8) / 25;
      var m = (c - l + 1) / 3;
      var e = ((19 * a) + c - h - m + 15) % 30;
      var f = k / 4;
      var g = k % 4;
      var p = ((32 + (2 * i)) + (2 * f) - e - g) % 7;
      var j = (a + (11 * e) + (22 * p)) / 451;
      var n = ((e + p) - (7 * j) + 114) / 31;
      var o = (((e + p) - (7 * j) + 114) % 31) + 2;
      // Rolls a day past March into April, e.g. 2024 gives n = 3 and o = 30 + 2 = 32, so Easter
      // Monday is April 1.
      if ((n == 3) && (o > 31))
      {
        n = 4;
        o = 1;
      }

      return new DateTime(year, n, o);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime EasterMonday(this DateTime subjectDate)
    {
      // Uses the year of subjectDate.
      return subjectDate.EasterMonday(subjectDate.Year);
    }

    public static bool IsSameDateAs(this DateTime subjectDate, DateTime dateToCompare)
    {
      // Compares calendar fields only, so the time of day and DateTimeKind are ignored.
      var sameDay = subjectDate.Day == dateToCompare.Day;
      var sameMonth = subjectDate.Month == dateToCompare.Month;
      var sameYear = subjectDate.Year == dateToCompare.Year;
      return sameDay && sameMonth && sameYear;
    }
    public static bool IsSameMonthAs(this DateTime subjectDate, DateTime dateToCompare)
    {
      var sameMonth = subjectDate.Month == dateToCompare.Month;
      var sameYear = subjectDate.Year == dateToCompare.Year;
      return sameMonth && sameYear;
    }

    public static DateTime GetFirstDayOfWeek(this DateTime date)
    {
      // The time is dropped first, so the result is always midnight.
      date = date.Date;
      // Steps back zero to six days to Monday, e.g. Wednesday 2015-01-07 gives Monday 2015-01-05.
      for (; date.DayOfWeek != DayOfWeek.Monday; date = date.AddDays(-1))
      {
      }
      return date;
    }

    public static DateTime GetLastDayOfWeek(this DateTime date)
    {
      date = date.Date;
      // Steps forward zero to six days to Sunday, e.g. Wednesday 2015-01-07 gives Sunday
      // 2015-01-11.
      for (; date.DayOfWeek != DayOfWeek.Sunday; date = date.AddDays(1))
      {
      }
      return date;
    }

    public static int GetQuarterName(this DateTime date)
    {
      // Months 1-3 give 1, 4-6 give 2, 7-9 give 3 and 10-12 give 4.
      if (date.Month <= 3)
        return 1;
      if (date.Month <= 6)
        return 2;
      return date.Month > 9 ? 4 : 3;
    }

    public static int GetHalfyearName(this DateTime date)
    {
      // Months 1-6 give 1 and months 7-12 give 2.
      return date.Month > 6 ? 2 : 1;
    }

    public static bool CanAddYears(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // A positive value passes when dt is no later than maxValue minus value. Zero or a negative
      // value passes when dt is no earlier than minValue plus its size. For example, dt 2005-12-31
      // plus 3 years against max 9999-01-01 checks 9996-01-01 >= dt.
      if (value > 0)
      {
        return maxValue.AddYears(-value) >= dt;
      }

      return minValue.AddYears(-value) <= dt;
    }

    public static bool CanAddMonths(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to months.
      if (value > 0)
      {
        return maxValue.AddMonths(-value) >= dt;
      }

      return minValue.AddMonths(-value) <= dt;
    }

    public static bool CanAddDays(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to days.
      if (value > 0)
      {
        return maxValue.AddDays(-value) >= dt;
      }

      return minValue.AddDays(-value) <= dt;
    }

    public static bool CanAddHours(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to hours.
      if (value > 0)
      {
        return maxValue.AddHours(-value) >= dt;
      }

      return minValue.AddHours(-value) <= dt;
    }

    public static bool CanAddMinutes(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to minutes.
      if (value > 0)
      {
        return maxValue.AddMinutes(-value) >= dt;
      }

      return minValue.AddMinutes(-value) <= dt;
    }

    public static bool CanAddSeconds(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to seconds.
      if (value > 0)
      {
        return maxValue.AddSeconds(-value) >= dt;
      }

      return minValue.AddSeconds(-value) <= dt;
    }

    public static bool CanAddMilliseconds(this DateTime dt, int value, DateTime minValue, DateTime maxValue)
    {
      // Same rule as CanAddYears, applied to milliseconds.
      if (value > 0)
      {
        return maxValue.AddMilliseconds(-value) >= dt;
      }

      return minValue.AddMilliseconds(-value) <= dt;
    }

    public static string FormatMiliseconds(long ms)
    {
      // The hh field holds only the hours part, so whole days are not shown, e.g. 90061001 ms (1
      // day 1 h 1 min 1.001 s) gives 01:01:01.001.
      return TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\.fff");
    }

    /// <summary>
    /// Repair DST: DST converts 2:52 to 3:52. We need inverse conversion.
    /// </summary>
    /// <param name="dt"></param>
    /// <returns></returns>
    public static DateTime RepairDaylightSavingTime(this DateTime dt)
    {
      // Takes one hour off only when the local time zone reports daylight saving time for dt.
      if (TimeZoneInfo.Local.IsDaylightSavingTime(dt))
        return dt.AddHours(-1);

      return dt;
    }
    /// <summary>
    /// Like Linq.Max but don't require IEnumerable of DateTime.
    /// </summary>
    public static DateTime MaxOrDefault(this System.Collections.Generic.IEnumerable<System.DateTime> enumerable)
    {
      // The first flag makes the first element win even if it equals MinValue. An empty sequence
      // returns DateTime.MinValue.
      var start = DateTime.MinValue;
      bool first = true;
      foreach (DateTime dateTime in enumerable)
      {
        if (first || start < dateTime)
        {
          first = false;
          start = dateTime;
        }
      }
      return start;
    }
    /// <summary>
    /// Like Linq.Min but don't require IEnumerable of DateTime.
    /// </summary>
    public static DateTime MinOrDefault(this System.Collections.Generic.IEnumerable<System.DateTime> enumerable)
    {
      // An empty sequence returns DateTime.MaxValue, not default(DateTime).
      var start = DateTime.MaxValue;
      bool first = true;
      foreach (DateTime dateTime in enumerable)
      {
        if (first || start > dateTime)
        {
          first = false;
          start = dateTime;
        }
      }
      return start;
    }
  }

  /// <summary>
  /// Gives readings finer than DateTime.Now by adding Stopwatch time to a DateTime.Now baseline,
  /// which it resets from the system clock at a fixed period.
  /// </summary>
  public class DateTimePrecise
  {
    /// <summary>
    /// Number of DateTime ticks (100 ns each) in one second.
    /// </summary>
    public const long DateTimeTicksInSeconds = 10000000;

    private readonly Stopwatch stopwatch = new();
    /// <summary>
    /// The resync period converted to Stopwatch ticks, e.g. the default 10 seconds gives 10 *
    /// Stopwatch.Frequency.
    /// </summary>
    private readonly long stopwatchTicksSynchronize;

    /// <summary>
    /// The DateTime.Now ticks captured when the stopwatch last started. Stopwatch time is added on
    /// top of this.
    /// </summary>
    private long startTicks;

    public DateTimePrecise() : this(10)
    {
    }

    public DateTimePrecise(long synchronizePeriodSeconds)
    {
      stopwatchTicksSynchronize = synchronizePeriodSeconds * Stopwatch.Frequency;

      startTicks = DateTime.Now.Ticks;
      stopwatch.Start();
    }

    public DateTime UnsafeNow
    {
      get
      {
        // The getter can reset startTicks and restart the stopwatch, so reading it changes the
        // object's state.
        var elapsed = stopwatch.ElapsedTicks;

        // Avoid precision errors
        if (elapsed >= stopwatchTicksSynchronize)
        {
          startTicks = DateTime.Now.Ticks;
          stopwatch.Restart();
          elapsed = 0;
        }

        // Converts Stopwatch ticks into DateTime ticks, e.g. with a frequency of 10,000,000 one
        // Stopwatch tick is one DateTime tick.
        return new DateTime(startTicks + elapsed * DateTimeTicksInSeconds / Stopwatch.Frequency);
      }
    }

    public DateTime Now
    {
      get
      {
        var preciseDateTime = UnsafeNow;

        // Takes the whole seconds from DateTime.Now and the fraction from UnsafeNow, e.g.
        // 12:00:05.3 and 12:00:04.9876543 give 12:00:05.9876543.
        return new DateTime(DateTime.Now.Ticks / DateTimeTicksInSeconds * DateTimeTicksInSeconds +
                            preciseDateTime.Ticks % DateTimeTicksInSeconds);
      }
    }
  }

  public static class MaskTransform
  {
    public static string TransformDateTimeMask(string originalMask)
    {
      // The lowered mask is used only for matching. The fallback at the end works on the original
      // text.
      var maskLCase = originalMask.ToLowerInvariant();

      // mmmm must be collapsed before mmm, because replacing mmm inside mmmm first would leave mmm
      // behind.
      maskLCase = maskLCase.Replace("mmmm", "mm");
      maskLCase = maskLCase.Replace("mmm", "mm");

      if (maskLCase == "[date]")
        return "dd.MM.yyyy";

      if (maskLCase == "[time]")
        return "HH:mm:ss";
      if (maskLCase == "[general]")
        return "dd.MM.yyyy";
      if (maskLCase == "[shortdate]")
        return "dd.MM.yyyy";
      if (maskLCase == "[shortdate] [time]")
        return ("dd.MM.yyyy HH:mm:ss");
      if (maskLCase == "[date] [time]")
        return "dd.MM.yyyy HH:mm:ss";
      if (maskLCase == "[datetime]")
        return "dd.MM.yyyy HH:mm:ss";

      if (maskLCase == "dd.mm.yyyy")
        return "dd.MM.yyyy";
      if (maskLCase == "dd.mmm.yyyy")
        return "dd.MM.yyyy";
      if (maskLCase == "dd.mmmm.yyyy")
        return "dd.MM.yyyy";
      if (maskLCase == "dd.mm.yyyy hh:mm")
        return "dd.MM.yyyy HH:mm";
      if (maskLCase == "dd.mm.yyyy hh:mm:ss")
        return "dd.MM.yyyy HH:mm:ss";
      if (maskLCase == "dd.mm.yyyy hh:mm:ss.fff")
        return "dd.MM.yyyy HH:mm:ss.fff";

      if (maskLCase == "hh:mm")
        return "HH:mm";
      if (maskLCase == "hh:mm:ss")
        return "HH:mm:ss";
      if (maskLCase == "hh:mm:ss.fff")
        return "HH:mm:ss.fff";

      // An empty mask gets the full date-time format.
      if (maskLCase == "")
        return "dd.MM.yyyy HH:mm:ss";

      // Unmatched masks keep their case apart from Y and D, e.g. DD.MMMM.YYYY becomes
      // dd.MMMM.yyyy.
      originalMask = originalMask.Replace("Y", "y");
      originalMask = originalMask.Replace("D", "d");
      return originalMask;
    }

    public static string TransformTimeSpanMask(string? originalMask)
    {
      // Null is treated as empty. Every result includes a leading day count with escaped
      // separators, as custom TimeSpan formats require.
      var maskLCase = (originalMask ?? "").ToLowerInvariant();

      if (maskLCase == "[time]")
        return @"d\.hh\:mm\:ss";

      if (maskLCase == "hh:mm")
        return @"d\.hh\:mm";
      if (maskLCase == "hh:mm:ss")
        return @"d\.hh\:mm\:ss";
      if (maskLCase == "hh:mm:ss.fff")
        return @"d\.hh\:mm\:ss\.fff";

      // Any unmatched mask gets the days-hours-minutes-seconds format.
      return @"d\.hh\:mm\:ss";
    }

    public static bool IsTimeOnlyMask(string? mask)
    {
      if (string.IsNullOrEmpty(mask))
        return false;
      var maskLCase = mask.ToLowerInvariant();
      // Bracketed masks count as time-only only if they contain [time] and none of the date or
      // general tokens, e.g. [time] gives true and [date] [time] gives false.
      if (maskLCase.Contains('['))
        return (maskLCase.Contains("[time]") && !maskLCase.Contains("date") && !maskLCase.Contains("datetime") && !maskLCase.Contains("general"));
      else
        return maskLCase.Contains('h') && !maskLCase.Contains('y') && !maskLCase.Contains('d');
    }
  }
}
