/*
 * xUnit tests that feed filter conditions, full-text phrases, display masks and SQL text into the
 * SyviRo.Utils helpers, and compare the output with exact strings or regular-expression patterns.
 * Each test calls the static helpers directly, so no state is shared between them and they can run
 * in any order.
 */
using SyviRo.Utils;
using SyviRo.Utils.FullText;
using Xunit;

namespace SyviRo.Tests;

public class SqlAndMaskTests
{
    /// <summary>
    /// The patterns accept any digits inside the bracketing comment markers, so only the shape of
    /// the like clause is pinned down. The O'Neil case shows a single quote being doubled. The "*"
    /// operator wraps the value on both sides and adds parentheses. A datetime equality becomes a
    /// half-open one-day range, from 2024-03-01 up to but not including 2024-03-02.
    /// </summary>
    [Theory]
    [InlineData("char(20)", "name", "=", "Novak", null, @"^name like /\*apb\d+\*/'Novak\{procento\}'/\*ape\d+\*/$")]
    [InlineData("char(20)", "name", "=", "O'Neil", null, @"^name like /\*apb\d+\*/'O''Neil\{procento\}'/\*ape\d+\*/$")]
    [InlineData("varchar", "name", "*", "Nov", null, @"^\(name like /\*apb\d+\*/'\{procento\}Nov\{procento\}'/\*ape\d+\*/\)$")]
    [InlineData("decimal", "price", ">", "10", null, @"^price>10$")]
    [InlineData("datetime", "d", "=", "2024-03-01", null, @"^\(d>='2024-03-01' and d<'2024-03-02'\)$")]
    public void FilterConditionBecomesSql(string colType, string column, string op, string value, string value2, string pattern)
    {
        // A fixed reference date is passed so that the result does not depend on today's clock.
        Assert.Matches(pattern, FilterExpressionUtils.SQLEvaluateFilter(colType, column, op, value, value2, new DateTime(2024, 3, 10)));
    }

    [Fact]
    public void FilterConditionBecomesDataWindowFilter()
    {
        // With the flag true, both the column and the value are lowercased; with false, the value
        // keeps its case. In both cases % is appended after the value.
        Assert.Equal("lower(name) like 'novak%'", FilterExpressionUtils.DWEvaluateFilter("char(10)", "name", "=", "Novak", null, true, DateTime.Today));
        Assert.Equal("name like 'Novak%'", FilterExpressionUtils.DWEvaluateFilter("char(10)", "name", "=", "Novak", null, false, DateTime.Today));
    }

    /// <summary>
    /// Plain words become prefix terms ending in *, a minus before a quoted phrase gives AND NOT
    /// with the exact phrase, and surrounding spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("abc -\"x y\" def", "\"abc*\" AND NOT \"x y\" AND \"def*\"")]
    [InlineData("  word  ", "\"word*\"")]
    public void FullTextPhraseBecomesSqlCondition(string input, string expected)
    {
        Assert.Equal(expected, FullTextExpressionUtils.ToSqlExpression(input));
    }

    [Fact]
    public void MaskProviderFormatsNumbersDatesAndText()
    {
        Assert.Equal("1,234.50", TaltatiaMaskProvider.GetNumericString("###,##0.00", 1234.5m));
        // Here "mm" after "dd." yields the month (03) while "mm" after "hh:" yields minutes (08),
        // and the seconds are dropped because the mask has no place for them.
        Assert.Equal("05.03.2024 07:08", TaltatiaMaskProvider.GetDateTimeString("dd.mm.yyyy hh:mm", new DateTime(2024, 3, 5, 7, 8, 9)));
        Assert.Equal("(123) 456-7890", TaltatiaMaskProvider.GetStringString("(###) ###-####", "1234567890"));
    }

    /// <summary>
    /// With the Number mask type, "12" passes and "abc" fails. An empty string passes when nullable
    /// is true. For RozsahOdDo the text is "low - high", and "1 - x" fails because its upper bound
    /// is not a number.
    /// </summary>
    [Theory]
    [InlineData("12", FilterOperatorsEnum.ShodujeSe, false, true)]
    [InlineData("abc", FilterOperatorsEnum.ShodujeSe, false, false)]
    [InlineData("", FilterOperatorsEnum.ShodujeSe, true, true)]
    [InlineData("1 - 5", FilterOperatorsEnum.RozsahOdDo, false, true)]
    [InlineData("1 - x", FilterOperatorsEnum.RozsahOdDo, false, false)]
    public void FilterValuesAreCheckedAgainstTheColumnType(string text, FilterOperatorsEnum op, bool nullable, bool valid)
    {
        Assert.Equal(valid, FilterExpressionUtils.IsValidString(text, TaltatiaMaskType.Number, "", op, nullable));
    }

    [Fact]
    public void MaskRulesRejectOverflowAndTooLongText()
    {
        // "##.##" leaves two integer digits, so 123.4 overflows and 12.3 fits. The minus sign does
        // not use up a digit: -12 fits and -123 does not.
        Assert.True(TaltatiaMaskProvider.IsNumericMaskOverflowed(123.4m, "##.##"));
        Assert.False(TaltatiaMaskProvider.IsNumericMaskOverflowed(12.3m, "##.##"));
        Assert.True(TaltatiaMaskProvider.IsNumericMaskOverflowed(-123m, "##.##"));
        Assert.False(TaltatiaMaskProvider.IsNumericMaskOverflowed(-12m, "##.##"));
        // For this value and mask, the result equals the decimal's own ToString rather than a
        // grouped, two-decimal string.
        Assert.Equal(12345.6m.ToString(), TaltatiaMaskProvider.GetNumericString("#,##0.00", 12345.6m));
        // A "###-###" mask accepts six digits typed without the dash, while "###" rejects five
        // characters.
        Assert.True(TaltatiaMaskProvider.IsStringValid(TaltatiaMaskProvider.CreateStringDescriptors("###-###"), "123456"));
        Assert.False(TaltatiaMaskProvider.IsStringValid(TaltatiaMaskProvider.CreateStringDescriptors("###"), "12345"));
    }

    [Fact]
    public void TranslateItemRewritesSqlForTheServerDialect()
    {
        // Under "D", a plain cursor declaration gains local fast_forward. Under "E", getdate() is
        // wrapped in a convert and truncate(x,2) becomes floor(x*power(10,2))/power(10,2). An
        // empty dialect returns the text unchanged.
        Assert.Equal("declare c1 cursor local fast_forward for select a from t",
            TranslateItem.TranslateAll("declare c1 cursor for select a from t", "D"));
        Assert.Contains("convert(datetime/*BY*/, getdate())",
            TranslateItem.TranslateAll("select dateadd(day, 1, getdate()) from dual", "E"));
        Assert.Equal("select floor(price*power(10,2))/power(10,2) from t", TranslateItem.TranslateAll("select truncate(price,2) from t", "E"));
        Assert.Equal("select 1", TranslateItem.TranslateAll("select 1", ""));
    }
}
