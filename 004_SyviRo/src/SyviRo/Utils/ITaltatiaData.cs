/*
 * Provides row data for expression evaluation: column values with their EvaluatorValueType, column
 * types, expression trees by computed column name, the row count and the first and last row of a
 * range.
 */
using SyviRo.Utils.Parser;

namespace SyviRo.Utils;

public interface ITaltatiaData
{
	object GetData(int row, string columnName, out EvaluatorValueType t, HashSet<string> computes, IEvaluatorContext context);

	EvaluatorValueType GetDataType(string columnName, HashSet<string> computes, AbstractSyntaxTreeNode sender, List<Token> tokens);

	TreeTokensInfo GetExpressionTree(string computeName);

	int RowCount();

	void GetRowRange(int forGroup, int onRow, out int firstRow, out int lastRow, IEvaluatorContext context);
}
