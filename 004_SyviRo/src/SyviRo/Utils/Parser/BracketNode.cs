/*
 * Represents a bracketed group in the syntax tree. Arrange moves the siblings between this node
 * and the parent's last closing bracket underneath it. After that, evaluation yields the first
 * child's value and C# generation wraps the children in parentheses. Both evaluate paths read
 * Children[0], so Arrange has to run first.
 */
using SyviRo.Utils.Parser;

using System;
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Utils.Parser
{
    public class BracketNode : TerminalNode
    {
        public BracketNode(string text, AbstractSyntaxTreeNode parent, ScannerItemRule rule) : base(text, parent, rule)
        {
        }
		public BracketNode(BracketNode bracketNode, AbstractSyntaxTreeNode parent) : base (bracketNode, parent)
		{
		}

		public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
		{
			return new BracketNode(this, newParent);
		}
        /// <summary>
        /// Runs once, guarded by isArranged. The scan starts from the end of the parent's children,
        /// so it pairs with the last RBracket there rather than the nearest one. Example: parent
        /// [a, (, x, +, y, ), b] gives bracketPos 1 and endBracketPos 5, moves x + y, then removes
        /// four entries at index 2, leaving [a, (, b].
        /// </summary>
        public void Arrange()
        {
            if (!isArranged)
            {
                int bracketPos = parent.Children.IndexOf(this);
                int endBracketPos = parent.Children.Count - 1;
                if (endBracketPos < 0)
                {
                    throw new InvalidOperationException(string.Format("BracketNode.Arrange error - expression=[{0}] [{1}]", parent.expression, text));
                }
                while (parent.Children[endBracketPos].TokenType != TokenType.RBracket)
                {
                    endBracketPos--;
                }
                text = "(...)";
                int nbOfChildren = endBracketPos - bracketPos - 1;
                children.Clear();
                for (int ind = bracketPos + 1; ind < endBracketPos; ind++)
                {
                    parent.Children[ind].Parent = this;
                    children.Add(parent.Children[ind]);
                }
                // Each RemoveAt shifts the next entry down to bracketPos + 1, so removing
                // nbOfChildren + 1 times also drops the closing bracket.
                for (int ind = 0; ind < nbOfChildren + 1; ind++)
                {
                    parent.Children.RemoveAt(bracketPos + 1);
                }
                isArranged = true;
            }
        }
        public override string ToString()
        {
            if (isArranged)
            {
                return "(...)" + "\r\n" + base.ToString();
            }
            else
            {
                return base.ToString();
            }
        }

        /// <summary>
        /// Child C# texts are comma-joined inside parentheses with a trailing space; children
        /// rendering a and b give "(a,b) ".
        /// </summary>
        public override string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict,
            string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
        {
            var returnValue = new StringBuilder();

            returnValue.Append("(");
            int count = this.Children.Count;
            for (int ind = 0; ind < count; ind++)
            {
                returnValue.Append(this.Children[ind].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
                if (ind < count - 1)
                    returnValue.Append(",");
            }

            if (returnValue[returnValue.Length - 1] == ',')
                returnValue.Remove(returnValue.Length - 1, 1);

            returnValue.Append(") ");

            return returnValue.ToString();
        }
		internal override void prepareEvaluateTree(EvaluateContext ev)
		{
			ev.prepareStack.Push(this.Children[0]);
		}
		/// <summary>
		/// Only Children[0] is evaluated, so the bracket takes that child's value and type.
		/// </summary>
		internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
		{
			if (this.Children.Count == 0) throw new ApplicationException($"{nameof(BracketNode)}.{nameof(evaluateTree)}: {nameof(this.Children)} is empty, expression=[{this.parent?.expression}]");
			return this.Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
		}
	}
}
