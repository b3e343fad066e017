/*
 * Formats and rounds double values: midpoint-away-from-zero rounding, an hours:minutes suffix for
 * a value read as minutes, and culture-invariant text for SQL literals and general output, with a
 * literal null for a missing nullable value.
 */
using System;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils;

public static class DoubleExtensions
{
    /// <summary>
    /// AwayFromZero turns 2.5 into 3 and -2.5 into -3, where Math.Round's default would give 2 and
    /// -2.
    /// </summary>
    public static double Round(this double d, int decimals = 0) => Math.Round(d, decimals, MidpointRounding.AwayFromZero);
    
    public static string ToStringEx(this double d, string format, int numspace = 3)
    {
        if (string.IsNullOrEmpty(format))
            return d.ToString();
        if (format == "DOUBLETIME")
        {
            if (numspace < 0) numspace = 0;
            // d is treated as a minute count and rounded before conversion. With the default three
            // spaces, 125.4 becomes 2:05 and prints "125.4   (2:05)". For -125 the truncated hours
            // keep the sign and Abs drops the minutes' sign, giving "(-2:05)".
            TimeSpan ts = TimeSpan.FromMinutes(Round(d,0));
            return d.ToString() + new string(' ', numspace) + "(" + Math.Truncate(ts.TotalHours).ToString() + ":" + Math.Abs(ts.Minutes).ToString("D2") + ")";
        }
        return d.ToString(format);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringSql(this double? n)
    {
        if (!n.HasValue)
            return "null";
        return n.Value.ToString(CultureInfo.InvariantCulture);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringSql(this double n) => n.ToString(CultureInfo.InvariantCulture);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringInvariant(this double dbl) => dbl.ToString(CultureInfo.InvariantCulture);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringInvariant(this float fl) => fl.ToString(CultureInfo.InvariantCulture);
}
