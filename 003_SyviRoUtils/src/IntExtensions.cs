/*
 * Static int and long helpers: nonzero minimum and maximum over arguments, Max, Min and Sum over
 * sequences that give a default instead of throwing when empty, conversions to characters, dates,
 * Roman text, SQL and JSON literals and readable byte sizes, plus RGB unpacking and bit reversal.
 * Apart from PBRandom, whose shared Random sits behind a Lock, no method writes shared state.
 * Several methods hand parsing or formatting to helpers in sibling classes and turn a failure into
 * an empty result. ToIntInvariant and ToLongInvariant instead rethrow with the offending value in
 * the message. The boxed fields give callers reusable object instances for common integers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyviRo.Utils;

public static class IntExtensions
{
    /// <summary>
    /// Boxed integers kept as shared object instances, so code that needs these values as object
    /// can reuse one box instead of boxing again.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object Zero = 0;
    [TaltatiaStaticConstantOK]
    public static readonly object One = 1;
    [TaltatiaStaticConstantOK]
    public static readonly object MinusOne = -1;

    /// <summary>
    /// Index i holds the boxed value i + 2, so Int2to100[0] is 2 and Int2to100[98] is 100.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object[] Int2to100 = Enumerable.Range(2, 99).Select(i => (object)i).ToArray();
    /// <summary>
    /// Index i holds the boxed value 990 + i, covering 990 to 1000 in 11 slots.
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly object[] Int990to1000 = Enumerable.Range(990, 11).Select(i => (object)i).ToArray();
    [TaltatiaStaticConstantOK]
    public static readonly object Int2000 = 2000;
    [TaltatiaStaticConstantOK]
    public static readonly object Int3000 = 3000;
    [TaltatiaStaticConstantOK]
    public static readonly object Int4000 = 4000;

    /// <summary>
    /// Treats zero as missing. It returns num1 when num2 is 0, or when num1 is positive and either
    /// smaller than num2 or num2 is negative; otherwise it returns num2. For example (0, 5) gives
    /// 5, (3, -1) gives 3, (-2, 4) gives 4 and (0, 0) gives 0.
    /// </summary>
    public static int NonZeroMinimum(this int num1, int num2)
    {
        if (((num1 < num2 || num2 < 0) && (num1 > 0)) || (num2 == 0)) return num1;

        return num2;
    }

    public static int NonZeroMinimum(this int num1, int num2, params int[] nums)
    {
        // Running minimum that starts at 0. While it is 0, the next value replaces it
        // unconditionally; after that only a positive, smaller value does. For (0, 5, 3) it goes
        // 0, 5, 3. A negative value taken while it is 0 stays, since no later value can be both
        // positive and smaller.
        int min = 0;

        if (((num1 < min) && (num1 > 0)) || (min == 0)) min = num1;
        if (((num2 < min) && (num2 > 0)) || (min == 0)) min = num2;

        for (int i = 0; i < nums.Length; i++)
        {
            if (((nums[i] < min) && (nums[i] > 0)) || (min == 0)) min = nums[i];
        }

        return min;
    }

    public static int Maximum(this int num1, int num2)
    {
        if (num1 > num2) return num1;

        return num2;
    }

    public static int Maximum(this int num1, int num2, params int[] nums)
    {
        // Starts from the larger of the first two, so an empty nums returns that pair's maximum.
        int max = num1 > num2 ? num1 : num2;

        for (int i = 0; i < nums.Length; i++)
        {
            if (nums[i] > max) max = nums[i];
        }

        return max;
    }

    /// <summary>
    /// Random is not safe for concurrent use, so each PBRandom call holds this lock while it draws
    /// from the shared generator.
    /// </summary>
    [TaltatiaStaticConstantOK]
    private static readonly Lock rndObjectLock = new();
    [TaltatiaStaticConstantOK]
    private static readonly Random rndObject = new();
    public static int PBRandom(this int maxValue)
    {
        using var _ = rndObjectLock.EnterScope();
        // The upper bound of Next is exclusive, so the result runs from 1 to maxValue inclusive.
        // With maxValue 0 the range collapses and Next returns 1.
        return rndObject.Next(1, maxValue + 1);
    }

    /// <summary>
    /// Returns the first argument that has a value, checking val before vals in order. It returns
    /// null when none do, including when vals is empty.
    /// </summary>
    public static int? Coalesce(int? val, params int?[] vals)
    {
        if (val.HasValue) return val;

        for (int i = 0; i < vals.Length; i++)
        {
            if (vals[i].HasValue) return vals[i];
        }

        return null;
    }

    public static int Empty(int? val) => val ?? 0;

    /// <summary>
    /// Maps 1 to 8, 11, 12 and 14 to 31 straight to the control character with that code. Every
    /// other value from 0 to 255, including 0, 9, 10 and 13, is decoded as one byte through
    /// Encoding1250. Values outside 0 to 255 become the fixed byte 63, decoded the same way.
    /// </summary>
    public static string PBCharStr(this int num) =>
        num switch
        {
            < 0 or > 255 => EncodingExtensions.Encoding1250.GetString([63]),
            1 => "\x01",
            2 => "\x02",
            3 => "\x03",
            4 => "\x04",
            5 => "\x05",
            6 => "\x06",
            7 => "\x07",
            8 => "\x08",
            11 => "\x0B",
            12 => "\x0C",
            14 => "\x0E",
            15 => "\x0F",
            16 => "\x10",
            17 => "\x11",
            18 => "\x12",
            19 => "\x13",
            20 => "\x14",
            21 => "\x15",
            22 => "\x16",
            23 => "\x17",
            24 => "\x18",
            25 => "\x19",
            26 => "\x1A",
            27 => "\x1B",
            28 => "\x1C",
            29 => "\x1D",
            30 => "\x1E",
            31 => "\x1F",
            _ => EncodingExtensions.Encoding1250.GetString([(byte)num])
        };

    /// <summary>
    /// Turns the first element of data into one character by a direct char cast, without the
    /// code-page decoding the int overload uses. A blob whose PBBlobLen is not positive gives an
    /// empty string.
    /// </summary>
    public static string PBCharStr(PBBlob num)
    {
        if (num.PBBlobLen > 0)
        {
            var intVal = num.data[0];
            return new String((char)intVal, 1);
        }
        return "";
    }


    /// <summary>
    /// Plain cast with no range check; in an unchecked context, values outside 0 to 65535 keep only
    /// their low 16 bits.
    /// </summary>
    public static char PBChar(this int num) => (char)num;

    public static string ToRoman(this int num)
    {
        // Any failure from the converter yields an empty string. ThreadAbortException is caught
        // and rethrown first so the general catch does not swallow a thread abort.
        try
        {
            return ConverterBase.Roman.ToString(num);
        }
        catch (ThreadAbortException) { throw; }
        catch { return ""; }
    }

    public static DateTime ToDateTime(this int r, int m, int d)
    {
        try
        {
            // The day is checked by hand against the month length. An invalid month or year makes
            // DaysInMonth throw, and the catch turns that into EmptyDate too, so day 29 of
            // February in a non-leap year or month 13 both give EmptyDate, not an exception.
            if ((d < 1) || (d > DateTime.DaysInMonth(r, m))) return DateTimeExtensions.EmptyDate;
            return new DateTime(r, m, d);

        }
        catch (ThreadAbortException) { throw; }
        catch { return DateTimeExtensions.EmptyDate; }
    }

    public static int PBLongFormat(string o) => StringExtensions.PBToInt(o);

    /// <summary>
    /// Rounds halves away from zero before converting to int: 2.5 gives 3 and -2.5 gives -3, rather
    /// than the round-half-to-even that Math.Round uses by default.
    /// </summary>
    public static int PBLongFormat(double o) => (int)Math.Round(o, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Same rounding, applied to the PBDecimal's double value.
    /// </summary>
    public static int PBLongFormat(PBDecimal o) => (int)Math.Round(o.Double(), MidpointRounding.AwayFromZero);

    public static int PBLongFormat(int o) => o;

    /// <summary>
    /// Formats with the current culture, then passes the text to the string overload of
    /// ToDirective.
    /// </summary>
    public static string ToDirective(this int n, string dir) => n.ToString().ToDirective(dir);


    public static int MaxOrDefault(this IEnumerable<int> enumerable)
    {
        // The first flag lets the first element win even when it is negative, so { -5, -2 } gives
        // -2 rather than the starting 0; only an empty sequence returns 0.
        int result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (first || result < num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int? MaxOrDefault(this IEnumerable<int?> enumerable)
    {
        // Nulls are skipped. Once a value is taken, both sides of < have values, so the lifted
        // comparison acts like the int one. An empty or all-null sequence returns null.
        int? result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (num.HasValue && (first || result < num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int> selector)
    {
        int result = default;
        bool first = true;
        // The selector runs once per element during this single enumeration; the rest follows the
        // int overload.
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (first || result < num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int? MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int?> selector)
    {
        int? result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            // Null selector results are ignored, and no value at all gives null.
            if (num.HasValue && (first || result < num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int MinOrDefault(this IEnumerable<int> enumerable)
    {
        // Mirror of MaxOrDefault with > in place of <: { 3, -1 } gives -1, and an empty sequence
        // gives 0.
        int result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (first || result > num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int? MinOrDefault(this IEnumerable<int?> enumerable)
    {
        int? result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            // Skips nulls, so { null, 4, 2 } gives 2, and an all-null or empty sequence gives
            // null.
            if (num.HasValue && (first || result > num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int> selector)
    {
        int result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            // Same minimum rule applied to each selector result.
            if (first || result > num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int? MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int?> selector)
    {
        int? result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (num.HasValue && (first || result > num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static int SumOrDefault(this IEnumerable<int> enumerable)
    {
        // An empty sequence gives 0; in an unchecked context an int overflow wraps around instead
        // of throwing.
        int result = default;
        foreach (var num in enumerable)
        {
            result += num;
        }
        return result;
    }

    public static int? SumOrDefault(this IEnumerable<int?> enumerable)
    {
        int? result = default;
        foreach (var num in enumerable)
        {
            if (num.HasValue)
            {
                // The result stays null until the first non-null value, so { null, 2, null, 3 }
                // gives 5 while { null, null } stays null instead of 0.
                if (!result.HasValue) result = num;
                else result += num;
            }
        }
        return result;
    }
    public static int SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int> selector)
    {
        int result = default;
        // Selector results are summed the same way as the int overload.
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            result += num;
        }
        return result;
    }

    public static int? SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, int?> selector)
    {
        int? result = default;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (num.HasValue)
            {
                // Null selector results are skipped; all null gives null.
                if (!result.HasValue) result = num;
                else result += num;
            }
        }
        return result;
    }

    /// <summary>
    /// The long overloads repeat the int logic with 64-bit values; the same empty and null rules
    /// apply.
    /// </summary>
    public static long MaxOrDefault(this IEnumerable<long> enumerable)
    {
        long result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (first || result < num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long? MaxOrDefault(this IEnumerable<long?> enumerable)
    {
        long? result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (num.HasValue && (first || result < num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long> selector)
    {
        long result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (first || result < num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long? MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long?> selector)
    {
        long? result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (num.HasValue && (first || result < num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long MinOrDefault(this IEnumerable<long> enumerable)
    {
        long result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (first || result > num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long? MinOrDefault(this IEnumerable<long?> enumerable)
    {
        long? result = default;
        bool first = true;
        foreach (var num in enumerable)
        {
            if (num.HasValue && (first || result > num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long> selector)
    {
        long result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (first || result > num)
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long? MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long?> selector)
    {
        long? result = default;
        bool first = true;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (num.HasValue && (first || result > num))
            {
                first = false;
                result = num;
            }
        }
        return result;
    }

    public static long SumOrDefault(this IEnumerable<long> enumerable)
    {
        // Summing as long leaves far more room before overflow than the int overloads.
        long result = default;
        foreach (var num in enumerable)
        {
            result += num;
        }
        return result;
    }

    public static long? SumOrDefault(this IEnumerable<long?> enumerable)
    {
        long? result = default;
        foreach (var num in enumerable)
        {
            if (num.HasValue)
            {
                if (!result.HasValue) result = num;
                else result += num;
            }
        }
        return result;
    }

    public static long SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long> selector)
    {
        long result = default;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            result += num;
        }
        return result;
    }

    public static long? SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, long?> selector)
    {
        long? result = default;
        foreach (var num in enumerable.Select(o => selector(o)))
        {
            if (num.HasValue)
            {
                if (!result.HasValue) result = num;
                else result += num;
            }
        }
        return result;
    }

    /// <summary>
    /// Linear scan; an empty values array returns false.
    /// </summary>
    public static bool In(this int number, params int[] values)
    {
        foreach (var val in values)
        {
            if (val == number) return true;
        }
        return false;
    }

    public static string ByteCountToReadableSize(this int bytesCount)
    {
        // Zero is handled first because the logarithm of 0 is negative infinity and would give no
        // usable unit index.
        if (bytesCount == 0)
            return "0 " + TaltatiaConstants.ByteSizeUnits[0];

        // The size is computed from the magnitude, and the sign is put back when the text is
        // built.
        long bytes = Math.Abs(bytesCount);
        // place is the whole power of 1024 below the value and also indexes the unit name. For
        // 1536, log base 1024 is about 1.06, so place is 1; 1536 / 1024 rounds to 1.5, giving "1.5
        // " plus ByteSizeUnits[1].
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        // Invariant culture keeps the decimal separator as '.' whatever the current culture.
        return (Math.Sign(bytesCount) * num).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + TaltatiaConstants.ByteSizeUnits[place];
    }

    public static string ByteCountToReadableSize(this long bytesCount)
    {
        if (bytesCount == 0)
            return "0 " + TaltatiaConstants.ByteSizeUnits[0];

        long bytes = Math.Abs(bytesCount);
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        // Same steps as the int overload, for long counts.
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        return (Math.Sign(bytesCount) * num).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + TaltatiaConstants.ByteSizeUnits[place];
    }

    // color manipulation routines ---------------------------------------------
    public static string ToRgbExpression(this int colorNum)
    {
        // Writes the channels as decimal numbers: 0x0080FF gives rgb(255,128,0).
        ToRgbValues(colorNum, out var r, out var g, out var b);
        return $"rgb({r},{g},{b})";
    }

    public static string ToRgbHexaExpression(this int colorNum)
    {
        // Each channel becomes two uppercase hex digits in red, green, blue order, which is the
        // reverse of the int's byte order: 0x0080FF gives #FF8000.
        ToRgbValues(colorNum, out var r, out var g, out var b);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Red is read from the lowest byte, green from the next and blue from the third; the top byte
    /// is ignored. Masking before shifting keeps each channel within 0 to 255, even for negative
    /// input.
    /// </summary>
    public static void ToRgbValues(this int colorNum, out int r, out int g, out int b)
    {
        r = colorNum & 0xFF;
        g = (colorNum & 0xFF00) >> 8;
        b = (colorNum & 0xFF0000) >> 16;
    }

    /// <summary>
    /// Invariant formatting keeps culture-specific characters out of the digits, and a null
    /// nullable becomes the bare literal null.
    /// </summary>
    public static string ToStringSql(this byte? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringSql(this byte i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringSql(this int? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringSql(this int i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringSql(this long? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringSql(this long i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);

    /// <summary>
    /// Same text as the ToStringSql overloads: invariant digits and a bare null.
    /// </summary>
    public static string ToStringJson(this byte? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringJson(this byte i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringJson(this int? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringJson(this int i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringJson(this long? i) => i is null ? "null" : i.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    public static string ToStringJson(this long i) => i.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);


    /// <summary>
    /// A null input returns 0. DateTime is refused up front with ApplicationException. Other values
    /// use their own ToInt32 with the invariant culture, so a double goes through Convert's
    /// rounding to the nearest even number (2.5 gives 2, unlike PBLongFormat). Overflow and format
    /// failures are rethrown with the value and target type in the message and the original as
    /// inner exception; any other exception passes through unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static int ToIntInvariant(this IConvertible convertible)
    {
        if (convertible is null) return 0;
        const string strInt32 = "Int32";

        if (convertible is DateTime)
            throw new ApplicationException($"{nameof(ToIntInvariant)}: cannot convert {convertible.GetType()} (value: {convertible}) to {strInt32}");
        try
        {
            return convertible.ToInt32(CultureInfo.InvariantCulture);
        }
        catch (OverflowException e)
        {
            throw new OverflowException($"{nameof(ToIntInvariant)}: value [{convertible}] is out of {strInt32} range", e);
        }
        catch (FormatException e)
        {
            throw new FormatException($"{nameof(ToIntInvariant)}: value [{convertible}] ({convertible.GetType()}) is not a valid {strInt32}", e);
        }
    }

    /// <summary>
    /// Unlike ToIntInvariant, there is no DateTime check and only FormatException is rewrapped. An
    /// OverflowException, or the InvalidCastException that a DateTime's ToInt64 raises, reaches the
    /// caller unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static long ToLongInvariant(this IConvertible convertible)
    {
        if (convertible is null) return 0;
        const string strInt64 = "Int64";

        try
        {
            return convertible.ToInt64(CultureInfo.InvariantCulture);
        }
        catch (FormatException e)
        {
            throw new FormatException($"{nameof(ToLongInvariant)}: value [{convertible}] ({convertible.GetType()}) is not a valid {strInt64}", e);
        }

    }

    /// <summary>
    /// Reverses all 32 bits by swapping ever larger groups: neighbouring bits, then pairs, nibbles,
    /// bytes and finally the two halves. Working on uint makes &gt;&gt; a logical shift, so no sign
    /// bits are copied in. For example, 1 becomes 0x80000000, returned as int.MinValue.
    /// </summary>
    public static int ReverseBits(this int value)
    {
        var num = (uint)value;
        num = ((num >> 1) & 0x55555555) | ((num & 0x55555555) << 1);
        num = ((num >> 2) & 0x33333333) | ((num & 0x33333333) << 2);
        num = ((num >> 4) & 0x0F0F0F0F) | ((num & 0x0F0F0F0F) << 4);
        num = ((num >> 8) & 0x00FF00FF) | ((num & 0x00FF00FF) << 8);
        num = (num >> 16) | (num << 16);
        return (int)num;
    }

    /// <summary>
    /// Same swap steps with 64-bit masks, plus one more round that swaps the 32-bit halves.
    /// </summary>
    public static long ReverseBitsLong(this long value)
    {
        var num = (ulong)value;
        num = ((num >> 1) & 0x5555555555555555) | ((num & 0x5555555555555555) << 1);
        num = ((num >> 2) & 0x3333333333333333) | ((num & 0x3333333333333333) << 2);
        num = ((num >> 4) & 0x0F0F0F0F0F0F0F0F) | ((num & 0x0F0F0F0F0F0F0F0F) << 4);
        num = ((num >> 8) & 0x00FF00FF00FF00FF) | ((num & 0x00FF00FF00FF00FF) << 8);
        num = ((num >> 16) & 0x0000FFFF0000FFFF) | ((num & 0x0000FFFF0000FFFF) << 16);
        num = (num >> 32) | (num << 32);
        return (long)num;
    }

    /// <summary>
    /// Reverses only the low 31 bits and leaves bit 31 where it is.
    /// </summary>
    public static int ReverseBitsPreserveSign(this int value)
    {
        var num = (uint)value;
        // to preserve sign, save the highest bit and work with the rest
        var sign = num & 0x80000000u;
        num &= ~sign;

        num = ((num >> 1) & 0x55555555) | ((num & 0x55555555) << 1);
        num = ((num >> 2) & 0x33333333) | ((num & 0x33333333) << 2);
        num = ((num >> 4) & 0x0F0F0F0F) | ((num & 0x0F0F0F0F) << 4);
        num = ((num >> 8) & 0x00FF00FF) | ((num & 0x00FF00FF) << 8);
        num = (num >> 16) | (num << 16);
        // After the full 32-bit reversal, the cleared sign bit sits in bit 0 and the 31 payload
        // bits in bits 31 to 1; shifting right by one lines them up again. So 1 becomes 0x40000000
        // (1073741824), and -1 stays -1.
        num >>= 1;
        num |= sign;
        return (int)num;
    }
}
