/*
 * Wraps a string through implicit conversion so it can be compared with a plain string using
 * ordinal code-unit order; e.g. ((StringOp)"B") < "a" is true because 'B' sorts before 'a'.
 */
using System;

namespace SyviRo.Utils;

public class StringOp
{
    private readonly string value;

    private StringOp(string v)
    {
        value = v;
    }

    public static implicit operator StringOp(string v) => new StringOp(v);

    public static bool operator >(StringOp s1, string s2) => StringComparer.Ordinal.Compare(s1.value, s2) > 0;
    public static bool operator <(StringOp s1, string s2) => StringComparer.Ordinal.Compare(s1.value, s2) < 0;
    public static bool operator >=(StringOp s1, string s2) => StringComparer.Ordinal.Compare(s1.value, s2) >= 0;
    public static bool operator <=(StringOp s1, string s2) => StringComparer.Ordinal.Compare(s1.value, s2) <= 0;
}
