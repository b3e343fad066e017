/*
 * Unit tests for the PB value types and the numeric helpers. They cover PBDecimal arithmetic, null
 * propagation and three-valued comparison in PBDecimalNull, a clamped step helper, the one-based
 * growable PBArray, and the radix and Roman converters.
 */
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class ValueTypeTests
{
    [Fact]
    public void PBDecimal_Arithmetic()
    {
        var a = new PBDecimal(1.5m);
        var b = new PBDecimal(3m);
        Assert.Equal(4.5m, (decimal)(a * b));
        Assert.Equal(4.5m, (decimal)(a + b));
        // 1.5 / 3 gives exactly 0.5, and a whole result such as 2 + 3 prints as "5", with no
        // decimal places.
        Assert.Equal(0.5m, (decimal)(a / b));
        Assert.Equal("5", ((PBDecimal)2 + (PBDecimal)3).ToString());
        Assert.Equal("-5", ((PBDecimalNull)(PBDecimal)(-5)).ToString());
    }

    [Fact]
    public void PBDecimalNull_NullPropagatesAndComparesAsNull()
    {
        var a = new PBDecimalNull(2m);
        var n = PBDecimalNull.Null;
        // Any arithmetic with Null yields Null, and an ordering comparison with Null gives a null
        // bool? rather than false.
        Assert.True((a + n).IsNull);
        Assert.Equal(5m, (decimal)(a + new PBDecimalNull(3m)));
        Assert.Null((bool?)(a < n));
        Assert.True((bool)(a < new PBDecimalNull(3m)));
        Assert.False((bool)(a == new PBDecimalNull(3m)));
        // Equals and CompareTo(object) compare by value, so 2 against 3 gives -1.
        Assert.True(a.Equals((object)new PBDecimalNull(2m)));
        Assert.Equal(-1, a.CompareTo((object)new PBDecimalNull(3m)));
    }

    [Fact]
    public void IncrementDecrementNumber_StaysInRange()
    {
        // The bool picks the direction, false for down and true for up, and the result is held
        // within 5..10: "7" steps down to 6, while "5" and "10" stay at the bounds.
        Assert.Equal(5, MathUtils.IncrementDecrementNumber("5", 5, 10, false));
        Assert.Equal(6, MathUtils.IncrementDecrementNumber("7", 5, 10, false));
        Assert.Equal(10, MathUtils.IncrementDecrementNumber("10", 5, 10, true));
    }

    [Fact]
    public void PBArray_IsOneBasedAndGrowsOnWrite()
    {
        var arr = new PBArray<string>(new[] { "a", "b" });
        Assert.Equal("a", arr[1]);
        // Writing position 4 into a two-item array grows it to four items, and the unset position
        // 3 reads back as null; position 0 throws.
        arr[4] = "d";
        Assert.Equal(4, arr.Count);
        Assert.Null(arr[3]);
        Assert.Throws<ArgumentException>(() => arr[0]);
        var grid = new PBArray<int>(6, 0, 3);
        // Position [2,2] reads back as linear position 5, which matches (2-1)*3+2 with three items
        // per row.
        grid[2, 2] = 7;
        Assert.Equal(7, grid[5]);

        // With true, spaces are trimmed and the empty piece after the last separator is dropped.
        Assert.Equal(new[] { "a", "b" }, PBArrayExtensions.StringToArray("a; b;", ";", true).ToArray());
        var chars = new PBArray<char>(new[] { 'x', 'y' });
        chars.AssignFrom("ab");
        Assert.Equal(2, chars.Count);

        // A listener is told the one-based position the inserted item holds.
        int inserted = 0;
        arr.DataChanged = (type, index, _, _) => inserted = index;
        arr.Insert(2, "x");
        Assert.Equal("x", arr[inserted]);
    }

    [Theory]
    [InlineData(16, 255, "FF")]
    [InlineData(8, 64, "100")]
    [InlineData(2, 5, "101")]
    [InlineData(16, -1, "FFFFFFFF")]
    public void PositionalNotationConverter_RoundTrips(byte radix, int value, string text)
    {
        var c = new PositionalNotationConverter(radix);
        Assert.Equal(text, c.ToString(value));
        Assert.Equal(value, c.ToInt(text.ToLowerInvariant()));
    }

    [Theory]
    [InlineData(1994, "MCMXCIV")]
    [InlineData(4, "IV")]
    [InlineData(3999, "MMMCMXCIX")]
    public void RomanConverter_RoundTrips(int value, string text)
    {
        Assert.Equal(text, ConverterBase.Roman.ToString(value));
        Assert.Equal(value, ConverterBase.Roman.ToInt(text.ToLowerInvariant()));
    }

    [Fact]
    public void Converters_RejectBadInput()
    {
        // Zero has no Roman form, Z is not a Roman letter, and G is not a hex digit, so each call
        // throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => ConverterBase.Roman.ToString(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => ConverterBase.Roman.ToInt("XIZ"));
        Assert.Throws<ArgumentOutOfRangeException>(() => ConverterBase.Hexadecimal.ToInt("G1"));
    }
}
