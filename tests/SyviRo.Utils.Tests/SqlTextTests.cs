/*
 * Tests the SQL text helpers: table-name extraction for selects and DML, breaking clauses onto
 * lines, splitting a select into its top-level clauses, literal formatting that does not depend on
 * culture, and detection of SQL commands. The tests share no state except the current culture,
 * which one test changes and then restores.
 */
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class SqlTextTests
{
    /// <summary>
    /// Runs the parser at level 1 and collects the names into a list; the found string starts as a
    /// single comma before the parser fills it.
    /// </summary>
    private static List<string> tables(string sql, StringQueryParser.SqlQueryType type = StringQueryParser.SqlQueryType.select)
    {
        var list = new List<string>();
        string found = ",";
        StringQueryParser.ExtractTableNames(sql, 1, type, ref list, ref found);
        return list;
    }

    [Fact]
    public void StringQueryParser_FindsTablesOfFromJoinAndSubqueries()
    {
        var list = tables("SELECT * FROM dba.orders o LEFT OUTER JOIN dba.customers c ON o.cid = c.id, (select x from dba.hist) h WHERE o.id IN (SELECT id FROM dba.items)");
        // The result is sorted so the assertion does not depend on the parser's order; schema
        // prefixes stay, and tables inside subqueries in FROM and WHERE are found.
        Assert.Equal(new[] { "dba.customers", "dba.hist", "dba.items", "dba.orders" }, list.OrderBy(x => x));
    }

    [Theory]
    [InlineData("select 'from x' as t from a -- from b\n", "a")]
    [InlineData("select f from a /* from b */ where 1 = 1", "a")]
    public void StringQueryParser_IgnoresStringsAndComments(string sql, string expected)
    {
        // Text in quotes and in line or block comments is skipped.
        Assert.Equal(new[] { expected }, tables(sql));
    }

    [Fact]
    public void ExtractTableNamesFromSyntax_ReadsDmlTargets()
    {
        string names = ",";
        var list = StringQueryParser.ExtractTableNamesFromSyntax("update dba.stock set q = 1\ndelete from dba.log where 1=1\ninsert into dba.audit values (1)", ref names, false);
        // Names found in DML statements lose their dba. schema prefix, unlike those of the select
        // above.
        Assert.Equal(new[] { "audit", "log", "stock" }, list.OrderBy(x => x));
        // The delete query type drops the prefix as well.
        Assert.Equal(new[] { "orders" }, tables("delete from dba.orders", StringQueryParser.SqlQueryType.delete));
    }

    [Fact]
    public void LineBreaker_FormatsClausesOnTheirOwnLines()
    {
        string formatted = StringQueryLineBreaker.Format("SELECT A, B FROM T WHERE A = 1 ORDER BY B");
        string[] lines = formatted.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        // Keywords are lowered, names keep their case.
        Assert.Equal(new[] { "select A, B", "from T", "where A = 1", "order by B" }, lines);
    }

    [Fact]
    public void SqlSelectToVariables_SplitsTopLevelClauses()
    {
        "select a from t where x in (select y from u where z = 1) order by a"
            .SqlSelectToVariables(out var sel, out var from, out var where, out var group, out var having, out var union, out var order, out var option);
        // Each clause keeps its trailing space, except order by, which comes last; clauses that
        // are absent come back empty.
        Assert.Equal("select a ", sel);
        Assert.Equal("from t ", from);
        // The subquery's own where stays inside the outer where clause, because only the top level
        // is split.
        Assert.Equal("where x in (select y from u where z = 1) ", where);
        Assert.Equal("order by a", order);
        Assert.Equal("", group);
    }

    [Fact]
    public void SqlLiterals_IgnoreTheCurrentCulture()
    {
        var saved = System.Globalization.CultureInfo.CurrentCulture;
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        // A comma decimal separator and a dot time separator would change the literals if the
        // formatting used the current culture.
        culture.NumberFormat.NumberDecimalSeparator = ",";
        culture.DateTimeFormat.TimeSeparator = ".";
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            var at = new DateTime(2024, 3, 1, 10, 20, 30);
            // Names and values alternate in the arguments: the names fill {0}, and the values fill
            // {1} as SQL literals, with dates quoted and given milliseconds.
            Assert.Equal("insert into t (a, d) values (1.5, '2024-03-01 10:20:30.000')",
                StringExtensions.FormatSqlInsert("insert into t ({0}) values ({1})", "a", 1.5m, "d", at));
            Assert.Equal("'2024-03-01 10:20:30.000'", new System.Text.StringBuilder().AppendSql(at).ToString());
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = saved; }
    }

    [Theory]
    [InlineData("  select * from t", true)]
    [InlineData("exec proc", true)]
    [InlineData("selection", false)]
    [InlineData("hello", false)]
    public void IsSql_RecognisesCommands(string text, bool expected)
    {
        // A command word must stand alone, so "selection" fails; leading spaces are allowed.
        Assert.Equal(expected, text.IsSql());
    }
}
