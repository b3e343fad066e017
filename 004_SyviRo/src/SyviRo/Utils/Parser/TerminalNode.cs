/*
 * Represents a leaf token of the expression tree, tied to the scanner rule that matched it, and
 * evaluates literal and identifier tokens to typed values. Evaluation switches on the rule's
 * TokenType. Identifiers read a column value or type from the ITaltatiaData source for the current
 * row, and names ending in true or false are treated as booleans. Numbers and dates are parsed
 * with the invariant culture, quoted strings are unquoted, and any other token type delegates to
 * its first child. In onlyType mode each path returns only the value type, so the tree can be
 * type-checked without reading row data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyviRo.Utils.Properties;
using static SyviRo.Utils.Parser.AbstractSyntaxTreeNode;

namespace SyviRo.Utils.Parser
{
public class TerminalNode : AbstractSyntaxTreeNode
{
    public readonly ScannerItemRule ScannerItem;
    /// <summary>
    /// The type comes from the shared scanner rule, so a clone reports the same TokenType as its
    /// source node.
    /// </summary>
    public override TokenType TokenType
    {
        get { return ScannerItem.TokenType; }
    }

    public TerminalNode(string text, AbstractSyntaxTreeNode parent, ScannerItemRule rule) : base(text, parent, rule)
    {
        ScannerItem = rule;
    }
    public TerminalNode(TerminalNode terminalNode, AbstractSyntaxTreeNode parent) : base(terminalNode, parent)
    {
        ScannerItem = terminalNode.ScannerItem;
    }

    public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
    {
        return new TerminalNode(this, newParent);
    }

    internal override void prepareEvaluateTree(EvaluateContext ev)
    {
        // Literal and identifier tokens are leaves, so they push nothing. Any other token pushes
        // its first child so that the prepare pass still reaches the operand beneath it.
        switch (TokenType)
        {
            case TokenType.Identificator:
            case TokenType.RealNumber:
            case TokenType.DateTime:
            case TokenType.String:
                return;
        }
        if(Children.Count > 0)
            ev.prepareStack.Push(Children[0]);
    }

    internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
    {
        EvaluatorValue returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
        switch (TokenType)
        {
            case TokenType.Identificator:
                returnedValue = GetIdentificatorValue(ev.tokens, ev.onlyType, ev.row, ev.data, ev.computes, ev.context);
                break;
            case TokenType.RealNumber:
                returnedValue = GetDecimalNumber(ev.tokens, ev.onlyType, ev.computes, ev.context);
                break;
            case TokenType.DateTime:
                returnedValue = GetDateTime(ev.tokens, ev.onlyType, ev.computes, ev.context);
                break;
            case TokenType.String:
                returnedValue = GetString(ev.tokens, ev.onlyType, ev.computes, ev.context);
                break;
            default:
                // For a non-literal token the node passes through to its first child. With no
                // child it throws, naming the scanner rule.
                if(Children.Count > 0)
                    return Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
                throw new TaltatiaExpressionException($"Tree evaluation - Unknown NodeType in switch in TerminalNode {(GrammarRule as ScannerItemRule).Name.Trim()}", this, ev.tokens);
        }

        return returnedValue;
    }

    private EvaluatorValue GetIdentificatorValue(List<Token> tokens, bool onlyType, int row, ITaltatiaData data, HashSet<string> computes, IEvaluatorContext context)
    {
        // The check comes before the true/false handling, so even a literal true throws when no
        // data source is given.
        if (data == null) throw new TaltatiaExpressionException($"Tree evaluation - DwModel is null in TerminalNode {(GrammarRule as ScannerItemRule).Name.Trim()}", this, tokens);

        String columnName = GetText(tokens).Trim();
        if (onlyType)
        {
            // The test is a case-insensitive suffix match, so TRUE, True and any name ending in
            // those letters are read as Bool without a column lookup.
            if (columnName.EndsWithOrdinalIgnoreCase("true"))
                return GetReturnedValue(EvaluatorValueType.Bool);
            if (columnName.EndsWithOrdinalIgnoreCase("false"))
                return GetReturnedValue(EvaluatorValueType.Bool);

            return GetReturnedValue(data.GetDataType(columnName, computes, this, tokens));
        }
        else
        {
            if (columnName.EndsWithOrdinalIgnoreCase("true"))
                return GetReturnedValue(EvaluatorValueType.Bool, true);
            if (columnName.EndsWithOrdinalIgnoreCase("false"))
                return GetReturnedValue(EvaluatorValueType.Bool, false);

            // With a row number of 0 or below, the column's type is returned with no content, even
            // outside onlyType mode.
            if (row <= 0)
            {
                return GetReturnedValue(data.GetDataType(columnName, computes, this, tokens));
            }
            else
            {
                object? obj;
                EvaluatorValueType type;
                // GetData supplies the value and, through the out parameter, its type, so the
                // result's type follows the data rather than the column declaration.
                obj = data.GetData(row, columnName, out type, computes, context);

                return GetReturnedValue(type, obj);
            }
        }
    }

    private EvaluatorValue GetDecimalNumber(List<Token> tokens, bool onlyType, HashSet<string> computes, IEvaluatorContext context)
    {
        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Number);
        else
        {
            string contet = GetText(tokens);
            decimal dd;
            // NumberStyles.Any with the invariant culture accepts group separators, a sign and an
            // exponent; for example, "1,234.5" parses as 1234.5. Text that does not parse throws
            // ApplicationException.
            if (!decimal.TryParse(contet, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dd)) throw new ApplicationException("GetDecimalNumber: value [" + contet + "] is not a valid decimal");
            return GetReturnedValue(EvaluatorValueType.Number, dd);
        }
    }

    private EvaluatorValue GetDateTime(List<Token> tokens, bool onlyType, HashSet<string> computes, IEvaluatorContext context)
    {
        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.DateTime);
        else
        {
            // DateTime.Parse reads the token with invariant-culture conventions and throws
            // FormatException when the text is not a date.
            return GetReturnedValue(EvaluatorValueType.DateTime, DateTime.Parse(GetText(tokens), System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private EvaluatorValue GetString(List<Token> tokens, bool onlyType, HashSet<string> computes, IEvaluatorContext context)
    {
        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.String);
        else
        {
            string content = GetText(tokens);
            // The first character is taken as the quote. The outer characters are removed and
            // doubled quotes collapse, so 'it''s' becomes it's. The token must be at least two
            // characters long, or Substring throws.
            string quote = content.Substring(0, 1);
            return GetReturnedValue(EvaluatorValueType.String, content.Substring(1, content.Length - 2).Replace(quote + quote, quote));
        }
    }

    public override string GetText(List<Token> tokens)
    {
        // The text of the scanned token is preferred when the node has a token index and a list is
        // given; otherwise the constructor text is used. Both are trimmed.
        if (TokenIndex > -1 && tokens != null)
            return tokens[TokenIndex].StringValue.Trim();
        else
            return text.Trim();
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("Term: ");
        sb.Append(grammarRule.Name);
        sb.Append(": ");
        sb.Append(text);
        sb.Append(" (");
        sb.Append(TokenIndex);
        sb.Append(")");

        foreach (AbstractSyntaxTreeNode child in Children)
        {
            // Each level of children is indented two more spaces beneath its parent.
            sb.Append(("\r\n" + child).Replace("\r\n", "\r\n  "));
        }

        return sb.ToString();

    }
}
}
