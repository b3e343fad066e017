/*
 * Writes .NET values into a StringBuilder as SQL literal text and returns the same builder so that
 * calls can be chained. Each nullable overload writes its null marker and otherwise hands the
 * value to its non-nullable twin. Numeric, Guid, enum and date overloads format into a fixed stack
 * buffer with the invariant culture and fall back to a string-returning helper only when TryFormat
 * reports failure. Dates, Guids and strings are wrapped in single quotes; numbers, booleans and
 * enums are not.
 */
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SyviRo.Utils;

public static class StringBuilderExtensions
{
    /// <summary>
    /// Stack buffer size for decimal text; a decimal has at most 29 digits, so with a sign and a
    /// decimal point its "G" text fits well inside 64 chars.
    /// </summary>
    private const int MaxDecimalSqlChars = 64;
    /// <summary>
    /// Stack buffer size for float text in "G9", which includes digits, sign, point and exponent.
    /// </summary>
    private const int MaxFloatSqlChars = 64;
    /// <summary>
    /// Stack buffer size for double text in "G17"; at most 17 significant digits plus sign, point
    /// and exponent fit in 64.
    /// </summary>
    private const int MaxDoubleSqlChars = 64;
    /// <summary>
    /// A Guid in "D" format is 32 hex digits and 4 hyphens, exactly 36 chars, so this buffer has no
    /// spare room.
    /// </summary>
    private const int MaxGuidSqlChars = 36;
    /// <summary>
    /// Stack buffer size for an enum written as its decimal underlying value, including a possible
    /// minus sign.
    /// </summary>
    private const int MaxEnumSqlChars = 32;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, byte? i) => i is null ? sb.Append("null") : AppendSql(sb, i.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, byte i) => sb.Append(i);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, int? i) => i is null ? sb.Append("null") : AppendSql(sb, i.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, int i) => sb.Append(i);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, long? i) => i is null ? sb.Append("null") : AppendSql(sb, i.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, long i) => sb.Append(i);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, DateTime? d) => d is null ? sb.Append("null") : AppendSql(sb, d.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, DateTime d)
    {
        // A value at exactly midnight is written as date only, for example 'yyyy-MM-dd' (10
        // chars), and any other time gets the 23 char pattern with milliseconds.
        if (d.TimeOfDay == TimeSpan.Zero)
        {
            // Sized to the pattern length, because yyyy, MM and dd print 4, 2 and 2 digits for
            // every DateTime year from 1 to 9999.
            Span<char> buffer = stackalloc char["yyyy-MM-dd".Length];

            if (d.TryFormat(buffer, out int charsWritten, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                return sb.Append('\'')
                    .Append(buffer[..charsWritten])
                    .Append('\'');
            else
                return sb.Append('\'')
                    .Append(d.ToSqlDateString())
                    .Append('\'');
        }

        // Ticks finer than a millisecond are not in this pattern, so they are dropped from the
        // output rather than rounded.
        Span<char> buffer2 = stackalloc char["yyyy-MM-dd HH:mm:ss.fff".Length];

        // The pattern holds ':' and '.', which are culture sensitive in custom formats, so the
        // invariant culture is passed here to decide what they print as.
        if (d.TryFormat(buffer2, out int charsWritten2, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            return sb.Append('\'')
                .Append(buffer2[..charsWritten2])
                .Append('\'');
        else
            return sb.Append('\'')
                .Append(d.ToSqlDateTimeString())
                .Append('\'');
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, decimal? n) => n is null ? sb.Append("null") : AppendSql(sb, n.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, decimal n)
    {
        // "G" for decimal keeps the scale of the value, so 1.50m is written as 1.50 and not as
        // 1.5.
        Span<char> buffer = stackalloc char[MaxDecimalSqlChars];

        if (n.TryFormat(buffer, out int charsWritten, "G", CultureInfo.InvariantCulture))
            return sb.Append(buffer[..charsWritten]);
        else
            return sb.Append(n.ToStringInvariant());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, float? n) => n is null ? sb.Append("null") : AppendSql(sb, n.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, float n)
    {
        Span<char> buffer = stackalloc char[MaxFloatSqlChars];

        // G9 gives nine significant digits, which is enough for the text to parse back to the same
        // float.
        if (n.TryFormat(buffer, out int charsWritten, "G9", CultureInfo.InvariantCulture))
            return sb.Append(buffer[..charsWritten]);
        else
            return sb.Append(DoubleExtensions.ToStringInvariant(n));
    }

    /// <summary>
    /// A null bool is written as the digit 2, not the null keyword used by the other nullable
    /// overloads.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, bool? b) => b is null ? sb.Append('2') : AppendSql(sb, b.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, bool b) => sb.Append(b ? '1' : '0');

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, double? n) => n is null ? sb.Append("null") : AppendSql(sb, n.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, double n)
    {
        Span<char> buffer = stackalloc char[MaxDoubleSqlChars];

        // G17 gives seventeen significant digits, so the text parses back to the same double.
        if (n.TryFormat(buffer, out int charsWritten, "G17", CultureInfo.InvariantCulture))
            return sb.Append(buffer[..charsWritten]);
        else
            return sb.Append(n.ToStringInvariant());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, Guid? g) => g is null ? sb.Append("null") : AppendSql(sb, g.Value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql(this StringBuilder sb, Guid g)
    {
        Span<char> buffer = stackalloc char[MaxGuidSqlChars];

        // This overload takes no culture argument; "D" output uses only hex digits and hyphens.
        if (g.TryFormat(buffer, out int charsWritten, "D"))
            return sb.Append('\'')
                .Append(buffer[..charsWritten])
                .Append('\'');
        else
            return sb.Append('\'')
                .Append(g.ToStringInvariant())
                .Append('\'');
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static StringBuilder AppendSql<TEnum>(this StringBuilder sb, TEnum val) where TEnum : struct, Enum
    {
        Span<char> buffer = stackalloc char[MaxEnumSqlChars];

        // "D" writes the underlying integer value, so a member named Red with value 3 is appended
        // as 3, not as Red.
        if (Enum.TryFormat<TEnum>(val, buffer, out int charsWritten, "D"))
            return sb.Append(buffer[..charsWritten]);
        else
            return sb.Append(Convert.ToInt32(val));
    }


    /// <summary>
    /// Text is passed through SqlCodeInjectionRemoveTest first, then quoted with each single quote
    /// doubled; emptyToNull makes an empty string produce null, while a string of spaces still
    /// produces a quoted literal.
    /// </summary>
    public static StringBuilder AppendSql(this StringBuilder sb, string? s, bool unicode = false, bool emptyToNull = false)
    {
        if (s == null || (emptyToNull && s.Length == 0))
            return sb.Append("null");

        string r = s.SqlCodeInjectionRemoveTest();

        if (unicode)
        {
            // Only plain ' ' characters are trimmed from the end here; sLen marks the end of the
            // kept text and r itself is not changed.
            int sLen = r.Length;
            while (sLen > 0)
            {
                if (r[sLen - 1] != ' ')
                    break;
                sLen--;
            }

            // The flag is reused: from here on it means "needs the N prefix" and is set only when
            // some kept char fails IsCp1250Char.
            unicode = false;
            for (int i = 0; i < sLen; i++)
            {
                if (!r[i].IsCp1250Char())
                {
                    unicode = true;
                    break;
                }
            }

            if (unicode)
                sb.Append('N');

            sb.Append('\'');
            // Quotes are doubled while copying, so with trailing spaces trimmed and every char
            // passing IsCp1250Char, "it's  " becomes 'it''s' with no prefix.
            for (int i = 0; i < sLen; i++)
            {
                char c = r[i];
                sb.Append(c);
                if (c == '\'')
                    sb.Append('\'');
            }

            sb.Append('\'');
            return sb;
        }

        // This path trims with the characters in TaltatiaConstants.SpaceChars, not only the plain
        // space, and never adds the N prefix, whatever the text holds.
        return sb.Append('\'')
            .Append(r.TrimEnd(TaltatiaConstants.SpaceChars).Replace("'", "''"))
            .Append('\'');
    }
}
