/*
 * Extra classification of parser tokens beyond TokenType; None is 0 and is the default.
 */
namespace SyviRo.Utils.Parser;

public enum TokenSpecialType
{
	None = 0,
	LBracket = 1,
	RBracket = 2,
	FunctionName = 3,
	Directive = 4,
	Error = 5,
	Eof = 6,
}
