/*
 * Shared ascending and descending comparers for strings, compared ordinally, and several value
 * types. The ascending ones return framework instances. Each descending one wraps its ascending
 * counterpart in DescendingComparer, is built on first access and is cached in its static field
 * for later calls.
 */
using System;
using System.Collections.Generic;

namespace SyviRo.Utils
{
  public static class Comparers
  {
    [TaltatiaStaticConstantOK]
    static IComparer<string> stringDescendingOrdinal;
    [TaltatiaStaticConstantOK]
    static IComparer<byte> byteDescending;
    [TaltatiaStaticConstantOK]
    static IComparer<int> intDescending;
    [TaltatiaStaticConstantOK]
    static IComparer<long> longDescending;
    [TaltatiaStaticConstantOK]
    static IComparer<decimal> decimalDescending;
    [TaltatiaStaticConstantOK]
    static IComparer<double> doubleDescending;
    [TaltatiaStaticConstantOK]
    static IComparer<DateTime> dateTimeDescending;

    /// <summary>
    /// Comparer&lt;byte&gt; takes one type argument, so it is the framework's
    /// System.Collections.Generic comparer, not this namespace's two-argument Comparer.
    /// </summary>
    public static IComparer<string> StringAscendingOrdinal => StringComparer.Ordinal;
    public static IComparer<byte> ByteAscending => Comparer<byte>.Default;
    public static IComparer<int> IntAscending => Comparer<int>.Default;
    public static IComparer<long> LongAscending => Comparer<long>.Default;
    public static IComparer<decimal> DecimalAscending => Comparer<decimal>.Default;
    public static IComparer<double> DoubleAscending => Comparer<double>.Default;
    public static IComparer<DateTime> DateTimeAscending => Comparer<DateTime>.Default;

    /// <summary>
    /// The ?? assignment builds the wrapper once; later reads return the cached instance.
    /// </summary>
    public static IComparer<string> StringDescendingOrdinal => stringDescendingOrdinal
        ?? (stringDescendingOrdinal = new DescendingComparer<string>(StringComparer.Ordinal));
    public static IComparer<byte> ByteDescending => byteDescending ?? (byteDescending = new DescendingComparer<byte>(Comparer<byte>.Default));
    /// <summary>
    /// Example: IntDescending.Compare(1, 2) returns Comparer&lt;int&gt;.Default.Compare(2, 1),
    /// which is positive, so 1 sorts after 2.
    /// </summary>
    public static IComparer<int> IntDescending => intDescending ?? (intDescending = new DescendingComparer<int>(Comparer<int>.Default));
    public static IComparer<long> LongDescending => longDescending ?? (longDescending = new DescendingComparer<long>(Comparer<long>.Default));
    public static IComparer<decimal> DecimalDescending => decimalDescending ?? (decimalDescending = new DescendingComparer<decimal>(Comparer<decimal>.Default));
    /// <summary>
    /// The default double comparer orders NaN below all numbers, so the descending comparer places
    /// NaN last.
    /// </summary>
    public static IComparer<double> DoubleDescending => doubleDescending ?? (doubleDescending = new DescendingComparer<double>(Comparer<double>.Default));
    public static IComparer<DateTime> DateTimeDescending => dateTimeDescending ?? (dateTimeDescending = new DescendingComparer<DateTime>(Comparer<DateTime>.Default));
  }
}
