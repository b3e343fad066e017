/*
 * Checks the expression engine through SimpleEvaluatorContext: operator precedence and
 * associativity, null results, aggregates over rows, the named function catalogue, LZMA packing,
 * rejected input and the parser's tree cache. Column tests use RowsContext, which serves three
 * fixed rows and reports every group as spanning all of them. So an aggregate sees rows 1 to 3
 * whatever group it names. Results are compared as strings from EvaluateExpressionString, where
 * null marks an expression that evaluates to nothing instead of throwing.
 */
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;
using SyviRo.Utils;
using SyviRo.Utils.Parser;
using Xunit;

namespace SyviRo.Tests;

public class EvaluatorTests
{
    /// <summary>A context whose identifiers are the columns of three report rows; row 1 is the current one.</summary>
    private sealed class RowsContext : SimpleEvaluatorContext
    {
        /// <summary>
        /// Row numbers are 1-based, so row 1 is (2.5, 4, "Bob"). Bob appears twice, so
        /// distinct-by-name aggregates drop one price.
        /// </summary>
        private static readonly (decimal Price, decimal Qty, string Name)[] rows = { (2.5m, 4m, "Bob"), (1.5m, 7m, "Ann"), (2.5m, 1m, "Bob") };

        public override object GetData(int row, string columnName, out EvaluatorValueType t, HashSet<string> computes, IEvaluatorContext context)
        {
            // Reusing GetDataType keeps the value and its type in step. Any column other than
            // price or qty yields the name.
            t = GetDataType(columnName, computes, null, null);
            var r = rows[row - 1];
            return columnName.ToLowerInvariant() switch { "price" => r.Price, "qty" => r.Qty, _ => r.Name };
        }

        public override EvaluatorValueType GetDataType(string columnName, HashSet<string> computes, AbstractSyntaxTreeNode sender, List<Token> tokens)
            => columnName.ToLowerInvariant() switch
            {
                "price" or "qty" => EvaluatorValueType.Number,
                "name" => EvaluatorValueType.String,
                _ => base.GetDataType(columnName, computes, sender, tokens),
            };

        /// <summary>
        /// Ignores forGroup and onRow, so "for group 1" and "for all" cover the same three rows.
        /// </summary>
        public override void GetRowRange(int forGroup, int onRow, out int firstRow, out int lastRow, IEvaluatorContext context)
        {
            firstRow = 1;
            lastRow = rows.Length;
        }
    }

    [Fact]
    public void EvaluatesExpressionThroughTheStaticEntry()
    {
        Assert.Equal("9", SimpleEvaluatorContext.EvaluateExpressionStringStatic("(1 + 2) * 3"));
    }

    [Theory]
    [InlineData("1 + 2 * 3", "7")]
    [InlineData("10 - 4 - 3", "3")]
    [InlineData("8 / 4 / 2", "1")]
    [InlineData("2 ^ 3 ^ 2", "64")]
    [InlineData("-5 + 2", "-3")]
    [InlineData("'a' + \"b\" + 'it''s'", "abit's")]
    [InlineData("1 < 2 and not (2 = 3)", "true")]
    [InlineData("1 = 1 and 2 > 3 or 1 <> 1", "false")]
    [InlineData("if(1 > 0, 'p', 'n')", "p")]
    [InlineData("case(2 when 1 then 'one' when 2 then 'two' else 'x')", "two")]
    [InlineData("case(5 when is > 3 then 'big' else 'small')", "big")]
    [InlineData("case(9 when 1 then 'one' else 'other')", "other")]
    [InlineData("case(5 when 1 then 'one') + 'x'", null)]
    [InlineData("3 between 1 and 5", "true")]
    [InlineData("'abc' like 'a%'", "true")]
    [InlineData("'abc' not like 'a%'", "false")]
    [InlineData("2 in (1, 2, 3)", "true")]
    [InlineData("4 not in (1, 2, 3)", "true")]
    [InlineData("true or false", "true")]
    [InlineData("1 / 0", null)]
    public void EvaluatesOperatorsConditionsAndLiterals(string expression, string expected)
    {
        Assert.Equal(expected, new SimpleEvaluatorContext().EvaluateExpressionString(expression));
    }

    [Theory]
    [InlineData("price * qty", "10.0")]
    [InlineData("name + '!'", "Bob!")]
    [InlineData("if(qty > 2, 'many', 'few')", "many")]
    [InlineData("upper(if(qty > 2, name, 'x'))", "BOB")]
    public void ReadsVariablesFromTheDataContext(string expression, string expected)
    {
        Assert.Equal(expected, new RowsContext().EvaluateExpressionString(expression));
    }

    [Theory]
    [InlineData("sum(price for all)", "6.5")]
    [InlineData("count(price for all)", "3")]
    [InlineData("max(qty for group 1)", "7")]
    [InlineData("sum(price for all distinct name)", "4.0")]
    [InlineData("string_agg(name, ',')", "Bob,Ann,Bob")]
    [InlineData("avg(if(qty > 1, qty - 1, 1 / 0) for all)", "3")]
    public void AggregatesRunOverTheRows(string expression, string expected)
    {
        Assert.Equal(expected, new RowsContext().EvaluateExpressionString(expression));
    }

    [Theory]
    [InlineData("upper('abc') + lower('DE')", "ABCde")]
    [InlineData("mid('hello', 2, 3) + left('hello', 2) + string(len('hello'))", "ellhe5")]
    [InlineData("replace('hello', 2, 3, 'EY')", "hEYo")]
    [InlineData("wordcap('hello world')", "Hello World")]
    [InlineData("string(date('2024-05-06'), 'dd.mm.yyyy')", "06.05.2024")]
    [InlineData("daysafter(date('2024-01-01'), date('2024-03-01'))", "60")]
    [InlineData("relativedate(date('2024-01-31'), 1)", "2024-02-01 00:00:00.000")]
    [InlineData("round(2.5, 0) + truncate(2.789, 1) + mod(10, 3)", "6.7")]
    [InlineData("mod(7, 0)", null)]
    [InlineData("kontrola_iban('CZ6508000000192000145399')", "0")]
    [InlineData("kontrola_iban('CZ6508000000192000145398')", "2")]
    [InlineData("prevod_na_iban('CZ', '0800', '19-2000145399')", "CZ6508000000192000145399")]
    [InlineData("regexmatch('abc123', '[0-9]+')", "true")]
    [InlineData("regexreplace('a1b2', '[0-9]', '#')", "a#b#")]
    [InlineData("hash('abc', '', '')", "MD5:900150983cd24fb0d6963f7d28e17f72")]
    [InlineData("hash('abc', '', '#SHA256;')", "SHA256:ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
    [InlineData("hash2str(str2hash('žluť'))", "žluť")]
    [InlineData("cronvalidate('0 0 12 * * ?')", "")]
    [InlineData("html2text('<p>Hi <b>there</b></p><p>two</p><p>three</p>', '', '', 2, 'Hi|Hello|')", "Hello there\r\ntwo")]
    [InlineData("htmltoreporthtml('<div><strong>x</strong></div><script>a</script>')", "<b>x</b>")]
    public void CallsCatalogueFunctionsByName(string expression, string expected)
    {
        // ignoreCase lets hex digests and booleans match whatever their case.
        Assert.Equal(expected, new SimpleEvaluatorContext().EvaluateExpressionString(expression), ignoreCase: true);
    }

    [Fact]
    public void CronNextGivesTheNextFireTimeThroughQuartz()
    {
        // The cron fields are seconds, minutes, hours, day, month and weekday, so from 08:00 the
        // next noon is the same day.
        var next = (DateTime?)new SimpleEvaluatorContext().EvaluateExpression("cronnext('0 0 12 * * ?', datetime('2024-01-01 08:00:00'))");
        Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0), next);
        Assert.Contains("BAD", new SimpleEvaluatorContext().EvaluateExpressionString("cronvalidate('bad cron')"));
    }

    [Fact]
    public void EvaluatesAFunctionDirectlyFromTheCatalogue()
    {
        // Calls the shared catalogue by name without the parser. The type array runs parallel to
        // the argument array.
        var value = TaltatiaFunctionEvaluator.Instance.EvaluateFunction("left", new object[] { "hello", 3m },
            new[] { EvaluatorValueType.String, EvaluatorValueType.Number }, 1, null, null, null, null);
        Assert.Equal("hel", value.DataContent);
        Assert.Contains(new SimpleEvaluatorContext().GetFunctionList(), k => k.StartsWith("kontrola_iban(", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void PayBySquareCompressesCrcAndTextWithLzma()
    {
        const string text = "0001|CZ6508000000192000145399|100.00|CZK";
        var code = (string)new SimpleEvaluatorContext().EvaluateExpression($"prepare_ean_paybysquare('{text}')");

        // The bytes are a two-byte zero header, then an LZMA stream decoded with the flag set.
        // That stream holds a four-byte CRC32 of the UTF-8 text, followed by the text itself.
        var all = code.Base32ToBytes();
        Assert.Equal(new byte[] { 0, 0 }, all.Take(2).ToArray());
        var payload = TaltatiaLzma.Decode(all.Skip(2).ToArray(), true);
        var data = Encoding.UTF8.GetBytes(text);
        var crc = new Crc32();
        crc.Update(data);
        Assert.Equal((uint)crc.Value, BitConverter.ToUInt32(payload, 0));
        Assert.Equal(text, Encoding.UTF8.GetString(payload, 4, payload.Length - 4));
        Assert.EndsWith(text, TaltatiaFunctionEvaluator.Decode_Ean_PayBySquare(code));
    }

    [Fact]
    public void LzmaNormalFormatCarriesPropertiesAndLength()
    {
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("abcabc-", 300)));
        var packed = TaltatiaLzma.Encode(data);
        // The properties byte is (pb * 5 + lp) * 9 + lc = (2 * 5 + 0) * 9 + 3 = 93. Four bytes of
        // dictionary size follow it, so the 64-bit uncompressed length starts at offset 5.
        Assert.Equal(0x5D, packed[0]); // lc 3, lp 0, pb 2
        Assert.Equal(data.Length, BitConverter.ToInt64(packed, 5));
        Assert.True(packed.Length < data.Length / 10);
        Assert.Equal(data, TaltatiaLzma.Decode(packed));
        Assert.Throws<ApplicationException>(() => TaltatiaLzma.Decode(new byte[] { 0x5D, 0, 0 }));
    }

    [Theory]
    [InlineData("")]
    [InlineData("'abc")]
    [InlineData("1 +")]
    [InlineData(")")]
    [InlineData("1 ! 2")]
    [InlineData("nosuchfunction(1)")]
    [InlineData("upper(1)")]
    [InlineData("if(1 > 0, 1, 'a')")]
    [InlineData("2 in (1, 'a')")]
    [InlineData("1 like 'a'")]
    [InlineData("unknowncolumn + 1")]
    public void RejectsInvalidExpressions(string expression)
    {
        var context = new SimpleEvaluatorContext();
        // Record.Exception returns null when nothing is thrown, and the failure message then reads
        // "no exception".
        var e = Record.Exception(() => context.EvaluateExpression(expression));
        Assert.True(e is TaltatiaExpressionException || e is ApplicationException || e is InvalidOperationException, e?.ToString() ?? "no exception");
    }

    [Fact]
    public void ParserCachesTreesByTokenShape()
    {
        var parser = new Parser(TaltatiaFunctionEvaluator.Instance);
        // "1 + 2" and "5 + 7" share a token shape, so the second call returns the same tree
        // object. Values come from the tokens, so evaluating that tree with tokens2 gives 12.
        parser.BuildTree("1 + 2", out var first, out var tokens1);
        parser.BuildTree("5 + 7", out var second, out var tokens2);
        Assert.Same(first, second);
        Assert.Equal(12m, second.EvaluateTree(tokens2, false, 1, new SimpleEvaluatorContext(), null, null).DataContent);
    }
}
