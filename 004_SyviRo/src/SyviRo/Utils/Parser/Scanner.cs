#pragma warning disable CS8632, CS1591

namespace SyviRo.Utils.Parser;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Class with static methods for lexical analysis of the expression.
/// Its Scan method gets a string with an expression as its parameter
/// and returns a list of the items (tokens) for the subsequent syntactic analysis.
/// </summary>
public static class Scanner
{
    /// <summary>
    /// Method makes lexical analysis of the expression in str that returns a list of Token.
    /// </summary>
    public static List<Token> Scan(string str)
    {
        List<Token> tokens = new();

        int index = 0,
            length = str.Length;
        char[] strChars = str.ToCharArray();
        bool isInComment = false;

        while (index < length)
        {
            char currentChar = strChars[index];
            // start records where the current token begins; the helpers move index past its end.
            int start = index;

            if (isInComment)
            {
                if (currentChar == '*' && index < length - 1 && strChars[index + 1] == '/')
                {
                    isInComment = false;
                    index += 2;
                    continue;
                }

                index++;
                continue;
            }

            if (char.IsWhiteSpace(currentChar))
            {
                index++;
                continue;
            }

            // ScanReal only moves index past digits and at most one dot, and the token text is the
            // consumed slice. E.g. 1.2.3 yields 1.2 here and .3 from the '.' case.
            if (char.IsDigit(currentChar))
            {
                ScanReal(strChars, ref index);
                string realnumText = new string(strChars, start, index - start);
                decimal? decimalValue = null;
                // When invariant parsing fails, decimalValue stays null and Token.DecimalValue
                // parses the text on first access instead.
                if (decimal.TryParse(realnumText, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decResult))
                {
                    decimalValue = decResult;
                }
                tokens.Add(new Token(TokenType.RealNumber, realnumText, TokenSpecialType.None, index, start, false, decimalValue: decimalValue));
                continue;
            }

            // N or n directly followed by an apostrophe marks a string literal: the prefix is
            // skipped and the text starts at the apostrophe. This test runs before the letter
            // test, so a name such as Name still scans as an identifier.
            if ((currentChar == 'n' || currentChar == 'N') && index < length - 1 && strChars[index + 1] == '\'')
            {
                index += 1;
                string dbStringConstantValue = ScanString(strChars, ref index);

                tokens.Add(new Token(TokenType.String, dbStringConstantValue, TokenSpecialType.None, index, start, false));
                continue;
            }

            // Keywords are matched case-insensitively and stored lowercase, while other
            // identifiers keep their original case; ToKey lowercases those later.
            if (char.IsLetter(currentChar))
            {
                string identificator = ScanIdentificator(strChars, ref index);
                string ident = identificator.ToLowerInvariant();

                switch (ident)
                {
                    case "if":
                        tokens.Add(new Token(TokenType.If, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "else":
                        tokens.Add(new Token(TokenType.Else, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "when":
                        tokens.Add(new Token(TokenType.When, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "case":
                        tokens.Add(new Token(TokenType.Case, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "then":
                        tokens.Add(new Token(TokenType.Then, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "and":
                        tokens.Add(new Token(TokenType.And, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "or":
                        tokens.Add(new Token(TokenType.Or, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "in":
                        tokens.Add(new Token(TokenType.In, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "like":
                        tokens.Add(new Token(TokenType.Like, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "not":
                        tokens.Add(new Token(TokenType.Not, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "for":
                        tokens.Add(new Token(TokenType.For, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "all":
                        tokens.Add(new Token(TokenType.All, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "group":
                        tokens.Add(new Token(TokenType.Group, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "page":
                        tokens.Add(new Token(TokenType.Page, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "distinct":
                        tokens.Add(new Token(TokenType.Distinct, ident, TokenSpecialType.None, index, start, false));
                        break;
                    case "between":
                        tokens.Add(new Token(TokenType.Between, ident, TokenSpecialType.None, index, start, false));
                        break;
                    default:
                        tokens.Add(new Token(TokenType.Identificator, identificator, TokenSpecialType.None, index, start, false));
                        break;
                }
                continue;
            }

            switch (currentChar)
            {
                // String text keeps its enclosing quotes and any doubled inner quotes as written,
                // e.g. 'it''s' stays 'it''s'.
                case '"':
                case '\'':
                    {
                        string stringConstantValue = ScanString(strChars, ref index);

                        tokens.Add(new Token(TokenType.String, stringConstantValue, TokenSpecialType.None, index, start, false));
                        break;
                    }
                case '(':
                    // For single-character tokens both positions passed are start, because index++
                    // yields the old value before advancing.
                    tokens.Add(new Token(TokenType.LBracket, "(", TokenSpecialType.LBracket, start, index++, false)); // Return leftParen
                    break;
                case ')':
                    tokens.Add(new Token(TokenType.RBracket, ")", TokenSpecialType.RBracket, start, index++, false)); // Return rightParen
                    break;
                case '+':
                    tokens.Add(new Token(TokenType.Plus, "+", TokenSpecialType.None, start, index++, false)); // Return plus
                    break;
                case '-':
                    tokens.Add(new Token(TokenType.Minus, "-", TokenSpecialType.None, start, index++, false)); // Return minus
                    break;
                case '*':
                    tokens.Add(new Token(TokenType.Star, "*", TokenSpecialType.None, start, index++, false)); // Return asterisk
                    break;
                // A / directly followed by * opens a comment instead of producing a Divide token.
                case '/':
                    if (index < length - 1 && strChars[index + 1] == '*')
                    {
                        isInComment = true;
                        index += 2;
                        continue;
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Divide, "/", TokenSpecialType.None, start, index++, false)); // Return slash
                    }
                    break;
                case '%':
                    tokens.Add(new Token(TokenType.Mod, "%", TokenSpecialType.None, start, index++, false)); // Return percent
                    break;
                case '^':
                    tokens.Add(new Token(TokenType.Power, "^", TokenSpecialType.None, start, index++, false)); // Return hat
                    break;
                case '=':
                    tokens.Add(new Token(TokenType.AssignEqual, "=", TokenSpecialType.None, start, index++, false)); // Return equals
                    break;
                // Two-character operators peek one character ahead behind a bounds check, so a
                // lone > at the end of input stays GreaterThan.
                case '>':
                    if (index < length - 1 && strChars[index + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.GreaterThanOrEqualTo, ">=", TokenSpecialType.None, index, start, false));
                        index += 2; // Return GreaterThanOrEqualTo
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.GreaterThan, ">", TokenSpecialType.None, start, index++, false)); // Return GreaterThan
                    }
                    break;
                // < may form <= or <>, or stand alone; <> and != both give NotEqual but keep their
                // own text, so ToKey tells them apart.
                case '<':
                    if (index < length - 1 && strChars[index + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.LessThanOrEqualTo, "<=", TokenSpecialType.None, index, start, false));
                        index += 2; // Return LessThanOrEqualTo
                    }
                    else if (index < length - 1 && strChars[index + 1] == '>')
                    {
                        tokens.Add(new Token(TokenType.NotEqual, "<>", TokenSpecialType.None, index, start, false));
                        index += 2; // Return NotEqual
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.LessThan, "<", TokenSpecialType.None, start, index++, false)); // Return LessThan
                    }
                    break;
                // A lone ! is rejected; negation is scanned only from the keyword not.
                case '!':
                    if (index < length - 1 && strChars[index + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.NotEqual, "!=", TokenSpecialType.None, index, start, false));
                        index += 2; // Return NotEqual
                    }
                    else
                    {
                        throw new TaltatiaExpressionException(@"Illegal character after '!'", str, start);
                    }
                    break;
                case ',':
                    tokens.Add(new Token(TokenType.Comma, ",", TokenSpecialType.None, start, index++, false)); // Return comma
                    break;
                // Covers numbers that start with a dot, e.g. .5; no decimal value is passed, so
                // Token parses the text lazily.
                case '.':
                    ScanReal(strChars, ref index);
                    string realnumText2 = new string(strChars, start, index - start);
                    tokens.Add(new Token(TokenType.RealNumber, realnumText2, TokenSpecialType.None, index, start, false));
                    break;
                // A # followed by N, C or D becomes a fixed literal of number, string or date-time
                // type; anything else after # throws.
                case '#':
                    {
                        string fieldSubst = ScanSubstIdentificator(strChars, ref index, out TokenType tokenType);
                        tokens.Add(new Token(tokenType, fieldSubst, TokenSpecialType.None, index, start, false));
                        break;
                    }
                // || and && are stored with the text of the or and and keywords, so both spellings
                // give identical tokens and the same cache key.
                case '|':
                    if (index < length - 1 && strChars[index + 1] == '|')
                    {
                        tokens.Add(new Token(TokenType.Or, "or", TokenSpecialType.None, index, start, false));
                        index += 2; // Return Or
                    }
                    else
                    {
                        throw new TaltatiaExpressionException(@"Illegal character after '|'", str, start);
                    }
                    break;
                case '&':
                    if (index < length - 1 && strChars[index + 1] == '&')
                    {
                        tokens.Add(new Token(TokenType.And, "and", TokenSpecialType.None, index, start, false));
                        index += 2; // Return And
                    }
                    else
                    {
                        throw new TaltatiaExpressionException(@"Illegal character after '&'", str, start);
                    }
                    break;
                // Any character not handled above, such as ; or @, stops scanning with its
                // position.
                default:
                    throw new TaltatiaExpressionException(@"Illegal character: '" + currentChar + "'", str, start);
            }
        }

        // Appended even for empty input, so a consumer can stop on Eof without a bounds check;
        // both positions equal the input length here.
        tokens.Add(new Token(TokenType.Eof, "EOF", TokenSpecialType.Eof, index, length, false));

        return tokens;
    }

    /*
     *  state 0:blahblah.1234567
     *                   ^
     *        1:blahblah.1234567
     *                     ^       
     *                      ^
     *                       ^
     *        4:******no more chars
    */
    private static double ScanReal(char[] strChars, ref int index)
    {
        // Expects strChars[index] to be a digit or a dot; a leading dot goes straight to the
        // fractional part.
        if (strChars[index] == '.')
        {
            index++;
            return ScanFrac(0, 1E-1, strChars, ref index); // to be continued
        }

        // Builds the integer part digit by digit and hands over to ScanFrac at the first dot, e.g.
        // 42.75 gives 4, then 42, then ScanFrac(42, 0.1) adds 0.7 and 0.05 for 42.75. Scan uses
        // only the advanced index, not this double.
        double result = strChars[index] - '0';
        index++;

        while (index < strChars.Length)
        {
            if (char.IsDigit(strChars[index]))
            {
                result = 10 * result + (strChars[index] - '0');
                index++;

                if (index >= strChars.Length)
                {
                    return result;
                }

                // Catches a dot after the second and later digits, right after each one is
                // consumed.
                if (strChars[index] == '.')
                {
                    index++;
                    return ScanFrac(result, 1E-1, strChars, ref index); // to be continued
                }
            }
            else if (strChars[index] == '.')
            {
                // Reached when the dot follows the first digit, which is consumed before the loop
                // starts.
                index++;
                return ScanFrac(result, 1E-1, strChars, ref index); // to be continued
            }
            else
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Adds each further digit scaled by wt, which shrinks tenfold per digit, and stops at the
    /// first non-digit, so a second dot ends the number.
    /// </summary>
    private static double ScanFrac(double n, double wt, char[] strChars, ref int index)
    {
        while (index < strChars.Length)
        {
            if (char.IsDigit(strChars[index]))
            {
                n += wt * (strChars[index] - '0');
                wt /= 10.0;
                index++;
            }
            else
            {
                break;
            }
        }

        return n;
    }

    /// <summary>
    /// Takes the first character unconditionally (Scan calls it on a letter), then letters, digits,
    /// underscores and dots, so a.b_1 scans as one identifier.
    /// </summary>
    private static string ScanIdentificator(char[] strChars, ref int index)
    {
        StringBuilder stringBuilder = new();

        stringBuilder.Append(strChars[index]);
        index++;

        while (index < strChars.Length)
        {
            if (char.IsLetterOrDigit(strChars[index]) || strChars[index] == '_' || strChars[index] == '.')
            {
                stringBuilder.Append(strChars[index]);
                index++;
            }
            else
            {
                break;
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Called with index on the opening quote or apostrophe, which becomes the terminator; a
    /// doubled terminator is kept doubled and does not end the string.
    /// </summary>
    private static string ScanString(char[] strChars, ref int index)
    {
        StringBuilder stringBuilder = new();

        stringBuilder.Append(strChars[index]);
        char terminator = strChars[index];// Uvozovka nebo apostrof.
        index++;

        while (index < strChars.Length)
        {
            stringBuilder.Append(strChars[index]);
            if (strChars[index] == terminator)
            {
                if (index < strChars.Length - 1 && strChars[index + 1] == terminator)
                {
                    // „Escape“ uvozovka – otevírací uvozovka ::  uvozovka  uvozovka ::  uzavírací uvozovka
                    stringBuilder.Append(terminator);
                    index += 2;
                    continue;
                }
                else
                {
                    // Leaves index just past the closing quote, where Scan continues.
                    index++;
                    return stringBuilder.ToString();
                }
            }
            index++;
        }

        // Reached only when the input ends before a closing terminator, with the position set to
        // the input length.
        throw new TaltatiaExpressionException($"Error in lexical analysis of the expression. Missing string terminator.\r\n" + new string(strChars),
            new string(strChars), index);
    }

    /// <summary>
    /// Called with index on the #; reads exactly one following letter and matches it
    /// case-sensitively, so #n throws.
    /// </summary>
    private static string ScanSubstIdentificator(char[] strChars, ref int index, out TokenType tokenType)
    {
        char firstChar = strChars[index];
        index++;

        if (index < strChars.Length)
        {
            switch (strChars[index])
            {
                case 'N':
                    index++;
                    tokenType = TokenType.RealNumber;
                    return "10.10";
                case 'C':
                    index++;
                    tokenType = TokenType.String;
                    return "Test";
                case 'D':
                    index++;
                    tokenType = TokenType.DateTime;
                    return "2010-10-10 10:10:10";
            }
        }

        throw new TaltatiaExpressionException($"Error in lexical analysis of the expression. Missing # subst identificator.\r\n" + new string(strChars),
            new string(strChars), index);
    }

    /// <summary>
    /// Converts the list of tokens to the string that can be used as a unique key of the cache.
    /// </summary>
    /// <param name="tokens">An output of the Scan method</param>
    /// <returns></returns>
    public static string ToKey(List<Token> tokens)
    {
        // Constants are replaced by ?n, ?t or ?s, so expressions differing only in literal values
        // share a key. Identifiers are lowercased, every other token, keywords and Eof included,
        // adds its text, and each token is followed by a space, e.g. A > 5 gives "a > ?n EOF ".
        StringBuilder builder = new();
        int tokensCount = tokens.Count;

        for (int i = 0; i < tokensCount; i++)
        {
            Token token = tokens[i];

            switch (token.TokenType)
            {
                case TokenType.RealNumber:
                    builder.Append("?n"); break;
                // In Scan output, DateTime tokens come only from #D placeholders.
                case TokenType.DateTime:
                    builder.Append("?t"); break;
                case TokenType.String:
                    builder.Append("?s"); break;
                case TokenType.Identificator:
                    builder.Append(token.Text.ToLowerInvariant()); break;
                default:
                    builder.Append(token.Text); break;
            }

            builder.Append(' ');
        }

        return builder.ToString();
    }
}
