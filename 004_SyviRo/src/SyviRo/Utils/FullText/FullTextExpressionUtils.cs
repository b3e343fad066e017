/*
 * Converts a user's search text into a SQL full-text condition string by walking the trimmed input
 * once with a small state machine. Unquoted words become prefix terms such as "abc*", and quoted
 * phrases are emitted exactly. Adjacent terms are joined by AND unless an operator word or a
 * leading ! or - supplies OR or NOT. Operators waiting for the next term collect in opSpace.
 * quoteCount must be back at zero at the end, or an ApplicationException is thrown.
 */
using System;

#pragma warning disable CS8632, CS1591

namespace SyviRo.Utils.FullText;

public static class FullTextExpressionUtils
{
    public static string ToSqlExpression(string inputExpression)
    {
        // Stays empty for empty or whitespace-only input, so the result is then an empty string.
        string sqlExpr = "";

        inputExpression = inputExpression.Trim();

        // mode is 0 between terms, 10 inside a quoted phrase, 11 just after a closing quote and 20
        // inside an unquoted word; any other value throws.
        int mode = 0;
        string word = "";
        string opSpace = "";
        int quoteCount = 0;
        // Runs one step past the end and feeds a space there, so a word still open at the end is
        // flushed by the same code as a real space.
        for (int i = 0; i <= inputExpression.Length; i++)
        {
            char c = (i < inputExpression.Length) ? inputExpression[i] : ' ';

            switch (mode)
            {
                case 0: // nach Leerstelle
                    switch (c)
                    {
                        case ' ':
                            break;
                        case '"':
                            mode = 10;
                            quoteCount++;
                            break;
                        // A ! or - before a term negates it, and after an earlier term it also
                        // gets an implicit AND, e.g. a -b gives "a*" AND NOT "b*"; inside an
                        // unquoted word these characters are kept as plain text.
                        case '!':
                        case '-':
                            if (!string.IsNullOrEmpty(sqlExpr) && string.IsNullOrEmpty(opSpace))
                                opSpace = "AND ";

                            opSpace += "NOT ";
                            break;
                        default:
                            mode = 20;
                            word += c;
                            break;
                    }
                    break;
                case 10: // zwischen Quotes im Wort
                    switch (c)
                    {
                        case '"':
                            mode = 11;
                            quoteCount--;
                            break;
                        // Spaces inside quotes are kept, so a quoted phrase stays one term.
                        default:
                            word += c;
                            break;
                    };
                    break;
                case 11: // im Wort hinter schließendem Quote
                    switch (c)
                    {
                        // Two quotes in a row inside a phrase mean a literal quote; it is written
                        // doubled into the output and the phrase continues.
                        case '"':
                            mode = 10;
                            quoteCount++;
                            word += "\"\"";
                            break;
                        default:
                            // Any other character ends the phrase, which is appended as an exact
                            // term with no trailing *, joined by AND when no operator is pending.
                            if (!string.IsNullOrEmpty(sqlExpr))
                            {
                                sqlExpr += " ";
                                if (string.IsNullOrEmpty(opSpace))
                                    opSpace = "AND ";
                            }
                            sqlExpr = sqlExpr + opSpace + '\"' + word + '\"';
                            word = "";
                            opSpace = "";
                            mode = 0; // Leerstelle gesetzt
                            // The character right after a closing quote starts the next token at
                            // once, so "x"-y negates y without needing a space.
                            if (c == '-' || c == '!')
                                opSpace = "AND NOT ";
                            else if (c != ' ') 
                            {
                                word = c.ToString();
                                mode = 20;
                            }
                            break;
                    };
                    break;
                case 20: // im Wort ohne Quotes
                    switch (c)
                    {
                        case ' ':
                        case '"':
                            // Words that In matches against the operator list are not emitted as
                            // terms; upper-cased, they are added to opSpace and prefix the next
                            // term, e.g. a or b gives "a*" OR "b*".
                            if (word.ToUpperInvariant().In("AND", "OR", "NOT", "&", "|", "&!"))
                            {
                                opSpace += word.ToUpperInvariant() + " ";
                                word = "";
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(sqlExpr))
                                {
                                    sqlExpr += " ";
                                    if (string.IsNullOrEmpty(opSpace))
                                        opSpace = "AND ";
                                }
                                // Unquoted words get a trailing * inside the quotes, so they match
                                // as prefixes.
                                sqlExpr = sqlExpr + opSpace + '\"' + word + "*\"";
                                word = "";
                                opSpace = "";
                            };
                            mode = 0; // Leerstelle gesetzt
                            // A quote right after a word ends that word and opens a phrase.
                            if (c == '"')
                            {
                                mode = 10;
                                quoteCount++;
                            }
    
                            break;
                        default:
                            word += c;
                            break;
                    };
                    break;
                default:
                    throw new ApplicationException("Chybná hodnota módu ve funkci FullTextExpressionUtils.ToSqlExpression");
            }
        }

        // A phrase left open, e.g. the input "abc, leaves quoteCount at 1 and is rejected here
        // rather than emitted.
        if (quoteCount != 0)
            throw new ApplicationException("Chybný počet uvozovek ve výrazu pro fulltext.");

        return sqlExpr;
    }
}
