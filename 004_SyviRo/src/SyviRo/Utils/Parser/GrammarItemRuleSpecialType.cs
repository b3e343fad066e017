/*
 * Special kinds of grammar rule, from operators and functions to BETWEEN and LIKE; None is 0.
 */
namespace SyviRo.Utils.Parser;

public enum GrammarItemRuleSpecialType
{
	None = 0,
	UnaryOperator = 1,
	BinaryOperator = 2,
	Function = 3,
	FunctionArgs = 4,
	CaseWhen = 5,
	IfCondition = 6,
	Between = 7,
	Like = 8,
	Important = 9,
}
