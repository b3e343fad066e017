/*
 * Represents a prefix operator (minus, plus or NOT) in the expression tree. After parsing, Arrange
 * moves the operand entries from the parent's flat child list under this node. The node can then
 * emit C# text, with NOT written as !, or be evaluated by evaluating its first child and applying
 * the operator. Minus and plus accept only numbers and NOT accepts only booleans, with null
 * operand values staying null. In onlyType mode the operand's value passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyviRo.Utils.Properties;

namespace SyviRo.Utils.Parser
{
internal class UnaryOperatorNode : TerminalNode
{
    public UnaryOperatorNode(string text, AbstractSyntaxTreeNode parent, ScannerItemRule rule) : base(text, parent, rule)
    {
        IsImportant = true;
    }

    public UnaryOperatorNode(UnaryOperatorNode unaryOperatorNode, AbstractSyntaxTreeNode parent) : base(unaryOperatorNode, parent)
    {
        IsImportant = true;
    }

    public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
    {
        UnaryOperatorNode node = new UnaryOperatorNode(this, newParent);
        return node;
    }

    public void Arrange()
    {
        // The isArranged guard keeps a repeated call from moving children a second time.
        if (!isArranged)
        {
            // For a four-entry parent with NOT, the entries at indexes 0, 2 and 3 move under this
            // node in that order, and the entry at index 1 stays in the parent. Evaluation then
            // applies NOT to the first of them.
            if (parent.Children.Count == 4 && TokenType == TokenType.Not)
            {
                AbstractSyntaxTreeNode child1 = parent.Children[0];
                AbstractSyntaxTreeNode child2 = parent.Children[2];
                AbstractSyntaxTreeNode child3 = parent.Children[3];
                children.Add(child1);
                children.Add(child2);
                children.Add(child3);

                child1.Parent = this;
                child2.Parent = this;
                child3.Parent = this;

                parent.Children.Remove(child1);
                parent.Children.Remove(child2);
                parent.Children.Remove(child3);
            }
            else
            {
                // Otherwise the entry at index 1 becomes the single operand; for example, parent
                // children [op, x] become [op], with x as the operator's child.
                children.Add(parent.Children[1]);
                parent.Children.RemoveAt(1);
            }
            isArranged = true;
        }
    }

    public override string ToCsharp(List<Token> tokens, Dictionary<string,ExpressionVariable> expressionVarDict, 
        string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
    {
        StringBuilder sb = new StringBuilder();
        // A trailing line break is dropped and inner line breaks become spaces. "not" in any
        // letter case is written as !, so NOT a emits "!a " (with a trailing space), while - and +
        // are kept as written.
        string str = GetText(tokens).RemoveFromEnd("\r\n").Replace("\r\n", " ");
        if (str.Trim().EqualsIgnoreCase("not")) str = "!";
        sb.Append(str);
        sb.Append(Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
        return sb + " ";
    }

    internal override void prepareEvaluateTree(EvaluateContext ev)
    {
        if(Children.Count > 0)
        {
            ScannerItemRule rule = (ScannerItemRule)GrammarRule;
            // Only Minus, Plus and Not push their operand; any other token type pushes nothing,
            // and evaluateTree throws for it.
            switch (rule.TokenType)
            {
                case TokenType.Minus:
                case TokenType.Plus:
                case TokenType.Not:
                    ev.prepareStack.Push(Children[0]);
                    break;
            }
        }
    }

    internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
    {
        if (Children.Count > 0)
        {
            ScannerItemRule rule = (ScannerItemRule)GrammarRule;
            switch (rule.TokenType)
            {
                case TokenType.Minus:
                    return UnaryMinus(ev.tokens, ev.onlyType, Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level)));
                case TokenType.Plus:
                    return UnaryPlus(ev.tokens, ev.onlyType, Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level)));
                case TokenType.Not:
                    return LogOpNot(ev.tokens, ev.onlyType, Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level)));
            }
        }
        // Reached when the node has no operand or its token is not Minus, Plus or Not.
        throw new TaltatiaExpressionException($"Tree evaluator - Bad unary operation {(GrammarRule as ScannerItemRule).Name.Trim()}", this, ev.tokens);
    }

    private EvaluatorValue UnaryPlus(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue)
    {
        // In type-only mode the operand's type is returned without checking it, so a wrong operand
        // type is reported only when values are evaluated.
        if (onlyType)
            return returnedValue;

        if (returnedValue.DataType == EvaluatorValueType.Number)
        {
            decimal? val = returnedValue.DataContentNullableDecimal;
            return GetReturnedValue(EvaluatorValueType.Number, val);
        }
        throw new TaltatiaExpressionException($"Tree evaluator - Bad argument type {returnedValue.DataType} for unary plus.", this, tokens);
    }

    private EvaluatorValue UnaryMinus(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue)
    {
        if (onlyType)
            return returnedValue;

        if (returnedValue.DataType == EvaluatorValueType.Number)
        {
            decimal? val = returnedValue.DataContentNullableDecimal;
            // A null number stays null; otherwise the sign flips, for example 5 becomes -5.
            val = val == null ? null : -val.Value;
            return GetReturnedValue(EvaluatorValueType.Number, val);
        }
        throw new TaltatiaExpressionException($"Tree evaluator - Bad argument type {returnedValue.DataType} for unary minus.", this, tokens);
    }

    private EvaluatorValue LogOpNot(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue)
    {
        if (onlyType)
            return returnedValue;

        // The type is checked before the null handling, so a null of type Bool passes and yields
        // null.
        if (returnedValue.DataType != EvaluatorValueType.Bool)
        {
            throw new TaltatiaExpressionException($"Tree evaluator - Bad type {returnedValue.DataType} for Not operator.", this, tokens);
        }

        bool? val = returnedValue.DataContentTaltatiaBool;
        // Null stays null, and true and false swap.
        return GetReturnedValue(EvaluatorValueType.Bool, val == null ? null : !val.Value);
    }
}
}
