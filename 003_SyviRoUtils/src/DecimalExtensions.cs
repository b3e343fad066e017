/*
 * Extension helpers for decimal values: truncating and rounding to a digit count, with midpoint
 * values rounded away from zero, plus Min, Max and Sum over sequences that return a default
 * instead of throwing on empty input. Each aggregate comes in four forms: plain or nullable, each
 * with or without a selector. Nullable forms skip nulls. The file also formats decimals as
 * culture-invariant text for SQL and JSON, and converts IConvertible values to decimal.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace SyviRo.Utils;

public static class DecimalExtensions
{
  /// <summary>
  /// The result takes the sign of a, so -7 PBMod 3 gives -1. A b of zero throws
  /// DivideByZeroException.
  /// </summary>
  public static int PBMod(this int a, int b)
  {
    return a % b;
  }

  /// <summary>
  /// n is the count of decimal digits kept, and the value moves toward zero. With 3.14159 and n =
  /// 2, adj is 0.01, 314.159 truncates to 314, and the result is 3.14. A negative n clears integer
  /// digits: 1234.5 with n = -2 gives 1200.
  /// </summary>
  public static decimal Truncate(this decimal m, int n = 0)
  {
    if (n == 0)
      return decimal.Truncate(m);
    var adj = (decimal) Math.Pow(10, -1 * n);
    return adj * decimal.Truncate(m / adj);
  }

  /// <summary>
  /// Midpoints go away from zero, so 2.5 gives 3 and -2.5 gives -3, where the default banker's
  /// rounding would give 2 and -2.
  /// </summary>
  public static decimal Round(this decimal d)
  {
    return Math.Round(d, MidpointRounding.AwayFromZero);
  }

  public static decimal Round(this decimal d, int decimals)
  {
    // https://stackoverflow.com/questions/1565525/why-doesnt-math-round-accept-three-arguments-but-the-rounding-method-on-deci
    if (decimals < 0 || decimals > 28)
    {
      var adj = (decimal) Math.Pow(10, -1 * decimals);
      return adj * decimal.Round(d / adj, 0, MidpointRounding.AwayFromZero);
    }

    return Math.Round(d, decimals, MidpointRounding.AwayFromZero);
  }

  /// <summary>
  /// Stored as object, so each use hands out the same boxed decimal instead of boxing a new one.
  /// </summary>
  [TaltatiaStaticConstantOK]
  public static readonly object Zero = decimal.Zero;

  [TaltatiaStaticConstantOK]
  public static readonly object One = decimal.One;

  [TaltatiaStaticConstantOK]
  public static readonly object Two = new decimal(2);

  [TaltatiaStaticConstantOK]
  public static readonly object MinusOne = decimal.MinusOne;

  #region Max

  /// <summary>
  /// An empty sequence gives 0. The first flag makes the first element the starting max, so {-5,
  /// -3} gives -3 rather than 0.
  /// </summary>
  public static decimal MaxOrDefault(this IEnumerable<decimal> enumerable)
  {
    decimal max = default;
    bool first = true;
    foreach (decimal d in enumerable)
    {
      if (first || max < d)
      {
        first = false;
        max = d;
      }
    }

    return max;
  }

  /// <summary>
  /// Nulls are skipped, so the result is null only when the sequence is empty or all null. The
  /// first flag is needed because comparing with a null max is always false.
  /// </summary>
  public static decimal? MaxOrDefault(this IEnumerable<decimal?> enumerable)
  {
    decimal? max = null;
    bool first = true;
    foreach (decimal? d in enumerable)
    {
      if (d != null && (first || max < d))
      {
        first = false;
        max = d;
      }
    }

    return max;
  }

  /// <summary>
  /// The selector runs once per element, through Select.
  /// </summary>
  public static decimal MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal> selector)
  {
    decimal max = default;
    bool first = true;
    foreach (decimal d in enumerable.Select(o => selector(o)))
    {
      if (first || max < d)
      {
        first = false;
        max = d;
      }
    }

    return max;
  }

  public static decimal? MaxOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal?> selector)
  {
    decimal? max = null;
    bool first = true;
    foreach (decimal? d in enumerable.Select(o => selector(o)))
    {
      if (d != null && (first || max < d))
      {
        first = false;
        max = d;
      }
    }

    return max;
  }

  #endregion

  #region Min

  /// <summary>
  /// An empty sequence gives 0. As with Max, the first element seeds the running minimum, so {3, 5}
  /// gives 3 rather than 0.
  /// </summary>
  public static decimal MinOrDefault(this IEnumerable<decimal> enumerable)
  {
    decimal min = default;
    bool first = true;
    foreach (decimal d in enumerable)
    {
      if (first || min > d)
      {
        first = false;
        min = d;
      }
    }

    return min;
  }

  public static decimal? MinOrDefault(this IEnumerable<decimal?> enumerable)
  {
    decimal? min = null;
    bool first = true;
    foreach (decimal? d in enumerable)
    {
      if (d != null && (first || min > d))
      {
        first = false;
        min = d;
      }
    }

    return min;
  }

  public static decimal MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal> selector)
  {
    decimal min = default;
    bool first = true;
    foreach (decimal d in enumerable.Select(o => selector(o)))
    {
      if (first || min > d)
      {
        first = false;
        min = d;
      }
    }

    return min;
  }

  public static decimal? MinOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal?> selector)
  {
    decimal? min = null;
    bool first = true;
    foreach (decimal? d in enumerable.Select(o => selector(o)))
    {
      if (d != null && (first || min > d))
      {
        first = false;
        min = d;
      }
    }

    return min;
  }

  #endregion

  #region Sum

  /// <summary>
  /// An empty sequence gives 0. A total beyond the decimal range throws OverflowException.
  /// </summary>
  public static decimal SumOrDefault(this IEnumerable<decimal> enumerable)
  {
    decimal sum = default;
    foreach (decimal c in enumerable)
    {
      sum += c;
    }

    return sum;
  }

  /// <summary>
  /// Nulls are ignored, so {null, 2, 3} gives 5. The result stays null only if no non-null value
  /// appears.
  /// </summary>
  public static decimal? SumOrDefault(this IEnumerable<decimal?> enumerable)
  {
    decimal? sum = null;
    foreach (decimal? c in enumerable)
    {
      if (c != null)
      {
        if (sum == null)
          sum = c;
        else
          sum += c;
      }
    }

    return sum;
  }

  public static decimal SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal> selector)
  {
    decimal sum = default;
    foreach (decimal c in enumerable.Select(o => selector(o)))
    {
      sum += c;
    }

    return sum;
  }

  public static decimal? SumOrDefault<T>(this IEnumerable<T> enumerable, Func<T, decimal?> selector)
  {
    decimal? sum = null;
    foreach (decimal? c in enumerable.Select(o => selector(o)))
    {
      if (c != null)
      {
        if (sum == null)
          sum = c;
        else
          sum += c;
      }
    }

    return sum;
  }

  #endregion

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
  public static string ToStringSql(this decimal? n) => n is null ? "null" : ToStringInvariant(n.Value);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
  public static string ToStringSql(this decimal n) => ToStringInvariant(n);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
  public static string ToStringJson(this decimal? n) => n is null ? "null" : ToStringInvariant(n.Value);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
  public static string ToStringJson(this decimal n) => ToStringInvariant(n);

  /// <summary>
  /// A null input gives 0, and strings go to ParseDecimal.
  /// </summary>
  public static decimal ToDecimalInvariant(this IConvertible convertible)
  {
    if (convertible is null)
      return decimal.Zero;

    if (convertible is string str)
      return str.ParseDecimal();

    try
    {
      return convertible.ToDecimal(System.Globalization.CultureInfo.InvariantCulture);
    }
    catch (FormatException ex)
    {
      // Only FormatException is rewrapped, adding the value and its type and keeping the original
      // as the inner exception. Other conversion exceptions pass through unchanged.
      throw new FormatException($"{nameof(ToDecimalInvariant)}: value [{convertible}] ({convertible.GetType()}) is not a valid decimal", ex);
    }
  }

  /// <summary>
  /// Invariant formatting has no group separators and keeps the value's scale, so 1.50m becomes
  /// "1.50".
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
  public static string ToStringInvariant(this decimal dec) =>
    dec.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
