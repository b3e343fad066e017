/*
 * Turns a CASE construct in the syntax tree into a node that can be type-checked, evaluated and
 * rendered as a C# Switch call. Arrange takes the parent's next child as the body and folds each
 * operand under the WHEN, THEN or ELSE keyword before it. The body then reads as the case
 * expression followed only by keyword nodes. prepareEvaluateTree, evaluateTree and ToCsharp all
 * walk that body from index 1 and depend on that layout. ToCsharp first asks EvaluateTree for the
 * result type to choose a cast.
 */
using SyviRo.Utils.Parser;

using System;
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Utils.Parser
{
    public class CaseStatementNode : AbstractSyntaxTreeNode
    {
        public CaseStatementNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule)
            : base(text, parent, rule)
        {
            IsImportant = true;
        }

		public CaseStatementNode(CaseStatementNode caseStatementNode, AbstractSyntaxTreeNode parent) : base(caseStatementNode, parent)
		{
			IsImportant = true;
		}

		public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
		{
			return new CaseStatementNode(this, newParent);
		}
		/// <summary>
		/// Moves the parent's child at index 1 under this node as its only child, then rewrites
		/// that body. Example: [x, WHEN, 1, THEN, 'a', ELSE, 'b'] becomes [x, WHEN, THEN, ELSE],
		/// with 1, 'a' and 'b' (plus a clone of x for the WHEN) moved below their keywords. A
		/// second call does nothing because of isArranged.
		/// </summary>
		public void Arrange()
        {
            if (!isArranged)
            {
                children.Add(parent.Children[1]);
                parent.Children.RemoveAt(1);
                isArranged = true;
                int pos = 1;
                AbstractSyntaxTreeNode caseExpressionParent = children[0];
                int maxChildren = caseExpressionParent.Children.Count;
                // The body's first child is the value being compared; each WHEN gets its own
                // clone, so the original stays at index 0.
                AbstractSyntaxTreeNode caseExpression = caseExpressionParent.Children[0];
                pos = 1;
                while (pos < maxChildren)
                {
                    if (caseExpressionParent.Children[pos].TokenType == TokenType.When)
                    {
                        // Simple form: the WHEN node gets a clone of the case expression followed
                        // by the compared value, and an "=" operator node is built with the WHEN
                        // node as its parent.
                        if (caseExpressionParent.Children[pos + 1].GrammarRule.Name == "case_expression")
                        {
                            caseExpressionParent.Children[pos].Children.Add(caseExpression.Clone(caseExpressionParent.Children[pos]));
                            BinaryOperatorNode binaryOperator = new BinaryOperatorNode("=", caseExpressionParent.Children[pos], new ScannerItemRule("AssignEqual", GrammarItemRuleSpecialType.BinaryOperator, false));
                            caseExpressionParent.Children[pos + 1].Parent = caseExpressionParent.Children[pos];
                            caseExpressionParent.Children[pos].Children.Add(caseExpressionParent.Children[pos + 1]);
                            caseExpressionParent.Children.RemoveAt(pos + 1);
                            maxChildren = caseExpressionParent.Children.Count;
                        }
                        else if (caseExpressionParent.Children[pos + 1].GrammarRule.Name == "case_condition")
                        {
                            // Condition form: the case_condition node's first child is overwritten
                            // with a clone of the case expression before the node moves under
                            // WHEN.
                            caseExpressionParent.Children[pos + 1].Children[0] = caseExpression.Clone(caseExpressionParent.Children[pos + 1]);
                            caseExpressionParent.Children[pos + 1].Parent = caseExpressionParent.Children[pos];
                            caseExpressionParent.Children[pos].Children.Add(caseExpressionParent.Children[pos + 1]);
                            caseExpressionParent.Children.RemoveAt(pos + 1);
                            maxChildren = caseExpressionParent.Children.Count;
                        }
                    }
                    else if (caseExpressionParent.Children[pos].TokenType == TokenType.Then || caseExpressionParent.Children[pos].TokenType == TokenType.Else)
                    {
                        caseExpressionParent.Children[pos + 1].Parent = caseExpressionParent.Children[pos];
                        caseExpressionParent.Children[pos].Children.Add(caseExpressionParent.Children[pos + 1]);
                        caseExpressionParent.Children.RemoveAt(pos + 1);
                        maxChildren = caseExpressionParent.Children.Count;
                    }
                    // Every branch above removes the entry at pos + 1 and refreshes maxChildren,
                    // so advancing by one lands on the next keyword.
                    pos++;
                }
            }
        }
        /// <summary>
        /// In type-only mode every WHEN, THEN and ELSE node is pushed. Otherwise only the first
        /// WHEN is pushed, and the loop stops at the first keyword it meets, so a leading THEN or
        /// ELSE pushes nothing.
        /// </summary>
        internal override void prepareEvaluateTree(EvaluateContext ev)
        {
            if (Children.Count > 0 && Children[0].Children.Count > 0)
            {
                AbstractSyntaxTreeNode caseExpressionParent = children[0];
                int maxChildren = caseExpressionParent.Children.Count;
                for (int pos = 1; pos < maxChildren; pos++)
                {
                    if (caseExpressionParent.Children[pos].TokenType == TokenType.When)
                    {
                        ev.prepareStack.Push(caseExpressionParent.Children[pos]);
                        if (!ev.onlyType)
                        {
                            break;
                        }
                    }
                    else if (caseExpressionParent.Children[pos].TokenType == TokenType.Then || caseExpressionParent.Children[pos].TokenType == TokenType.Else)
                    {
                        if (!ev.onlyType)
                        {
                            break;
                        }
                        ev.prepareStack.Push(caseExpressionParent.Children[pos]);
                    }
                }
            }
        }
        internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
        {
            EvaluatorValue returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
            EvaluatorValue retVal = null;
            bool found = false;
            if (Children.Count > 0 && Children[0].Children.Count > 0)
            {
                AbstractSyntaxTreeNode caseExpressionParent = children[0];
                int maxChildren = caseExpressionParent.Children.Count;
                // First pass checks types only: every WHEN must yield Bool, and every THEN or ELSE
                // must match the type of the first one met, which becomes retVal. That first
                // branch is evaluated twice, once to set retVal and once in the comparison.
                for (int pos = 1; pos < maxChildren; pos++)
                {
                    if (caseExpressionParent.Children[pos].TokenType == TokenType.When)
                    {
                        EvaluatorValue retOnly = caseExpressionParent.Children[pos].getEvaluateTree(ev, true, ev.row, checkLevel(level));
                        if (retOnly.DataType != EvaluatorValueType.Bool)
                            throw new TaltatiaExpressionException("Tree evaluator - Bad Case statement in when format", this, ev.tokens);
                    }
                    else if (caseExpressionParent.Children[pos].TokenType == TokenType.Then ||
                        caseExpressionParent.Children[pos].TokenType == TokenType.Else)
                    {
                        if (!found)
                        {
                            retVal = caseExpressionParent.Children[pos].getEvaluateTree(ev, true, ev.row, checkLevel(level));
                            found = true;
                        }
                        if (retVal.DataType != caseExpressionParent.Children[pos].getEvaluateTree(ev, true, ev.row, checkLevel(level)).DataType)
                            throw new TaltatiaExpressionException("Tree evaluator - Bad Case statement - bad type in then or else ", this, ev.tokens);
                    }
                }
                // In type-only mode the result is the shared branch type, and no branch is chosen.
                if (ev.onlyType)
                    return retVal;
                // Stepping by two visits the odd positions of the arranged body, where WHEN nodes
                // sit with each THEN right after them and an optional ELSE last. Example: [x,
                // WHEN, THEN, WHEN, THEN, ELSE] visits 1, 3 and 5. The first WHEN that evaluates
                // true returns the THEN at pos + 1; reaching 5 returns the ELSE.
                for (int pos = 1; pos < maxChildren; pos += 2)
                {
                    if (caseExpressionParent.Children[pos].TokenType == TokenType.When)
                    {
                        returnedValue = caseExpressionParent.Children[pos].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                        if (returnedValue.DataType != EvaluatorValueType.Bool)
                            throw new TaltatiaExpressionException("Tree evaluator - Bad Case statement - bad when expression ", this, ev.tokens);
                        if (returnedValue.DataContentBool)
                            return caseExpressionParent.Children[pos + 1].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                    }
                    else
                    {
                        // A non-WHEN at an odd position must be ELSE; a THEN there means the
                        // WHEN/THEN pairing is broken, so it throws.
                        if (caseExpressionParent.Children[pos].TokenType == TokenType.Else)
                        {
                            return caseExpressionParent.Children[pos].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                        }
                        else
                            throw new TaltatiaExpressionException("Tree evaluator - Bad Case statement when-else format ", this, ev.tokens);
                    }
                }
            }
            else
            {
                // Reached when the node has no body or the body has no children.
                throw new TaltatiaExpressionException("Tree evaluator - Bad Case statement format ", this, ev.tokens);
            }
            // Reached when no WHEN is true and there is no ELSE; the result is an empty value of
            // the branch type.
            return GetReturnedValue(retVal.DataType, null);
        }
        /// <summary>
        /// Emits a cast chosen from the result type, then a Switch call whose arguments are
        /// condition, value pairs in order. Example: WHEN A THEN B WHEN C THEN D ELSE E gives
        /// Switch(A, B, C, D, true, E). The ELSE supplies a literal true as its condition, and
        /// result types other than the four listed get no cast.
        /// </summary>
        public override string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict,
            string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
        {
            var returnValue = new StringBuilder();

            EvaluatorValue retType = this.EvaluateTree(tokens, true, row, data, computes, context, 1);
            if (retType.DataType == EvaluatorValueType.String)
                returnValue.Append("(string)");
            else if (retType.DataType == EvaluatorValueType.Number)
                returnValue.Append("(decimal)");
            else if (retType.DataType == EvaluatorValueType.DateTime)
                returnValue.Append("(DateTime)");
            else if (retType.DataType == EvaluatorValueType.Bool)
                returnValue.Append("(bool)");

            returnValue.Append("Switch(");

            if (this.Children.Count > 0 && this.Children[0].Children.Count > 0)
            {
                AbstractSyntaxTreeNode caseExpressionParent = children[0];
                int maxChildren = caseExpressionParent.Children.Count;

                bool lastElse = false;
                for (int pos = 1; pos < maxChildren; pos++)
                {
                    // Only terminal keyword children are written; any other child is skipped.
                    TerminalNode terminalNode = caseExpressionParent.Children[pos] as TerminalNode;
                    if (terminalNode != null)
                    {
                        if (terminalNode.TokenType == TokenType.When)
                        {
                            returnValue.Append(terminalNode.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
                        }
                        else if (terminalNode.TokenType == TokenType.Then)
                        {
                            returnValue.Append(", " + terminalNode.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix) + ", ");
                        }
                        else if (terminalNode.TokenType == TokenType.Else)
                        {
                            // Drops the ", " left by the previous THEN before appending the ELSE
                            // pair and closing the call.
                            returnValue.Remove(returnValue.Length - 2, 2);
                            returnValue.Append(", true, ");
                            returnValue.Append(terminalNode.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
                            returnValue.Append(")");
                            lastElse = true;
                        }
                    }
                }

                // Without ELSE, the trailing ", " from the last THEN is removed and the call is
                // closed with ") ". With ELSE, the closing is just ")".
                if (lastElse == false)
                {
                    returnValue.Remove(returnValue.Length - 2, 2);
                    returnValue.Append(") ");
                }
            }
            return returnValue.ToString();
        }
    }

    /// <summary>
    /// Holds a WHEN node and its THEN node; it is marked obsolete, and the case node above does not
    /// use it.
    /// </summary>
    [Obsolete]
    public class WhenThenCouple
    {
        public AbstractSyntaxTreeNode When;
        public AbstractSyntaxTreeNode Then;
    }

    /// <summary>
    /// Holds a name, a value type and expression text. The ToCsharp methods here pass a
    /// string-keyed dictionary of these through to child nodes unchanged.
    /// </summary>
    public class ExpressionVariable
    {
        public string ExpressionName { get; set; }
        public EvaluatorValueType ValueType { get; set; }
        public string Expression { get; set; }

        public ExpressionVariable(string expressionName, EvaluatorValueType valueType, string expression)
        {
            ExpressionName = expressionName;
            ValueType = valueType;
            Expression = expression;
        }
    }
}
