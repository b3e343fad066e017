/*
 * Lexical token kinds for the expression parser: NonTerminal is 0, keywords run from 1 to 16,
 * literals and identifiers from 17 to 20, and operators from 21 to 32, followed by brackets,
 * comma, Null and Eof.
 */
namespace SyviRo.Utils.Parser;

public enum TokenType
{
	NonTerminal = 0,
	If = 1,
	And = 2,
	Or = 3,
	In = 4,
	Like = 5,
	Between = 6,
	Not = 7,
	For = 8,
	Group = 9,
	All = 10,
	Page = 11,
	Distinct = 12,
	Case = 13,
	When = 14,
	Then = 15,
	Else = 16,
	RealNumber = 17,
	DateTime = 18,
	Identificator = 19,
	String = 20,
	Plus = 21,
	Minus = 22,
	Star = 23,
	Divide = 24,
	Power = 25,
	Mod = 26,
	AssignEqual = 27,
	NotEqual = 28,
	LessThanOrEqualTo = 29,
	LessThan = 30,
	GreaterThanOrEqualTo = 31,
	GreaterThan = 32,
	LBracket = 33,
	RBracket = 34,
	Comma = 35,
	Null = 36,
	Eof = 37,
}
