// Example of the SyviRo library: evaluates report expressions given on the command line (or a few
// samples) with the expression evaluator and its function catalogue, and shows a filter condition
// turned to SQL and a value formatted through an input mask.
using SyviRo.Utils;
using SyviRo.Utils.FullText;

var expressions = args.Length > 0
    ? args
    : new[]
    {
        "(1 + 2) * 3 - 4 / 2",
        "upper('abc') + string(len('hello'))",
        "if(5 > 3 and not (2 = 3), 'yes', 'no')",
        "case(2 when 1 then 'one' when 2 then 'two' else 'many')",
        "kontrola_iban('CZ6508000000192000145399')",
        "cronnext('0 0 12 * * ?', datetime('2024-01-01 08:00:00'))",
    };

var context = new SimpleEvaluatorContext();
foreach (var expression in expressions)
{
    try
    {
        Console.WriteLine($"{expression} = {context.EvaluateExpressionString(expression)}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{expression} : {e.Message}");
    }
}

Console.WriteLine("Filter to SQL: " + FilterExpressionUtils.SQLEvaluateStrValue("name", "=", "Novák", null));
Console.WriteLine("Full-text to SQL: " + FullTextExpressionUtils.ToSqlExpression("invoice -\"not paid\""));
Console.WriteLine("Mask ###,##0.00: " + TaltatiaMaskProvider.GetNumericString("###,##0.00", 1234.5m));
