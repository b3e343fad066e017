namespace SyviRo.Utils.Parser
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Between or non between node in expression tree
    /// </summary>
    public class BetweenNode : AbstractSyntaxTreeNode
    {
        /// <summary>
        /// True when the node was arranged from the six-child (non between) form
        /// </summary>
        private bool isNegated;

        /// <summary>
        /// Initializes a new instance of the <see cref="BetweenNode"/> class.
        /// </summary>
        /// <param name="text">
        /// Node text
        /// </param>
        /// <param name="parent">
        /// Parent node
        /// </param>
        /// <param name="rule">
        /// Grammar rule
        /// </param>
        public BetweenNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule)
            : base(text, parent, rule)
        {
            IsImportant = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BetweenNode"/> class
        /// from another node.
        /// </summary>
        /// <param name="betweenNode">
        /// Other node
        /// </param>
        /// <param name="parent">
        /// Parent node
        /// </param>
        public BetweenNode(BetweenNode betweenNode, AbstractSyntaxTreeNode parent)
            : base(betweenNode, parent)
        {
            IsImportant = true;
            this.isNegated = betweenNode.isNegated;
        }

        /// <summary>
        /// Clones a current instance
        /// </summary>
        /// <param name="newParent">
        /// New parent
        /// </param>
        /// <returns>
        /// Cloned instance
        /// </returns>
        public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
        {
            return new BetweenNode(this, newParent);
        }

        /// <summary>
        /// Arranges the expression
        /// </summary>
        /// <param name="tokens">
        /// List of tokens
        /// </param>
        public void Arrange(List<Token> tokens)
        {
            // The guard makes repeated calls harmless. A second pass would otherwise move children
            // that have already been moved and remove the node's siblings.
            if (!this.isArranged)
            {
                 AbstractSyntaxTreeNode between = null;
                 // In the five-child form, the between node sits at index 1 and the tested value,
                 // lower bound and upper bound sit at 0, 2 and 4.
                 if (this.parent.Children.Count == 5)
                 {
                     between = this.parent.Children[1];
                     // The between node's children are appended in the order value, low, high.
                     // ToCsharp and evaluateTree depend on exactly this order.
                     between.Children.Add(this.parent.Children[0]);
                     between.Children.Add(this.parent.Children[2]);
                     between.Children.Add(this.parent.Children[4]);
                     
                     // Removal runs from the highest index down so the lower indices still point
                     // at the intended nodes. After this, the between node is the parent's only
                     // remaining child.
                     this.parent.Children.RemoveAt(4);
                     this.parent.Children.RemoveAt(3);
                     this.parent.Children.RemoveAt(2);
                     this.parent.Children.RemoveAt(0);
                 }
                 else if (this.parent.Children.Count == 6)
                 {
                     // In the six-child form there is one extra token at index 1 before the
                     // between node, which now sits at index 2. Every operand index shifts by one,
                     // and index 1 is dropped along with the operands.
                     between = this.parent.Children[2];
                     between.Children.Add(this.parent.Children[0]);
                     between.Children.Add(this.parent.Children[3]);
                     between.Children.Add(this.parent.Children[5]);
                     
                     this.parent.Children.RemoveAt(5);
                     this.parent.Children.RemoveAt(4);
                     this.parent.Children.RemoveAt(3);
                     this.parent.Children.RemoveAt(1);
                     this.parent.Children.RemoveAt(0);
                     this.isNegated = true;
                 }
                 else
                 {
                     // Any other child count cannot be mapped to value, low and high, so parsing
                     // stops here instead of building a malformed range test.
                     throw new TaltatiaExpressionException("Between node must have 5 or 6 children.", this, tokens);
                 }

                 this.isArranged = true;
            }
        }
            
        /// <summary>
        /// Creates C# equation for expression
        /// </summary>
        /// <param name="tokens">
        /// List of tokens
        /// </param>
        /// <param name="expressionVarDict">
        /// Dictionary of variables
        /// </param>
        /// <param name="DsIdent">
        /// Current dataset expression identificator
        /// </param>
        /// <param name="DetailIdent">
        /// Current detail expression identificator
        /// </param>
        /// <param name="row">
        /// Current row
        /// </param>
        /// <param name="data">
        /// TALTATIA Data table instance
        /// </param>
        /// <param name="isGroupHeader">
        /// Identify if a group header must be included
        /// </param>
        /// <param name="computes">
        /// HashSet of computed expressions
        /// </param>
        /// <param name="context">
        /// Current context
        /// </param>
        /// <param name="columnPrefix">
        /// Variable column prefix
        /// </param>        
        /// <returns>
        /// C# equation for expression
        /// </returns>
        public override string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict, string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
        {
            // This evaluation only determines the value's type, because onlyType is true. The type
            // decides whether the string comparison cast is emitted.
            EvaluatorValue val = this.Children[0].EvaluateTree(tokens, true, row, data, computes, context, 1);
            
            string strop = val.DataType == EvaluatorValueType.String ? @"(SyviRo.Utils.StringOp)" : string.Empty;
            string left = this.Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
            string middle = this.Children[1].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
            string right = this.Children[2].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);

            // The emitted test is inclusive on both ends. For example, a value of 5 with bounds 1
            // and 5 gives (1<=5 && 5<=5), which is true.
            string test = $@"{strop}({middle}<={left} && {left}<={right})";
            return this.isNegated ? $"!({test})" : test;
        }

        /// <summary>
        /// Prepares expression tree for big cache evaluation
        /// </summary>
        /// <param name="ev">
        /// Parameter context
        /// </param>
        internal override void prepareEvaluateTree(EvaluateContext ev)
        {
            // Children are pushed only after Arrange has reduced them to three. They go in the
            // order value, low, high.
            if (Children.Count == 3)
            {
                ev.prepareStack.Push(this.children[0]);
                ev.prepareStack.Push(this.children[1]);
                ev.prepareStack.Push(this.children[2]);
            }
        }

        /// <summary>
        /// Evaluate previously prepared expression from cache
        /// </summary>
        /// <param name="ev">
        /// Parameter context
        /// </param>
        /// <param name="level">
        /// Current identification level
        /// </param>
        /// <returns>
        /// Result from evaluation
        /// </returns>
        /// <exception cref="TaltatiaExpressionException">
        /// Thrown when an instance cannot be processed
        /// </exception>
        internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
        {
            // This is the default result. It is returned as is, with no content, during a
            // type-only pass.
            EvaluatorValue result = GetReturnedValue(EvaluatorValueType.Bool, null);
            if (Children.Count == 3)
            {
                EvaluatorValue left = this.children[0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                EvaluatorValue middle = this.children[1].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                EvaluatorValue right = this.children[2].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));

                // All three operands must share one data type, because the comparisons below
                // assume matching types. The message reports only the value's and the lower
                // bound's types.
                if (!(left.DataType == middle.DataType && left.DataType == right.DataType) ||
                    !(middle.DataType == right.DataType))
                {
                    throw new TaltatiaExpressionException(string.Format("Expression evaluator - Different argument types {0},{1} for if condition.", left.DataType, middle.DataType), this, ev.tokens);
                }

                // A type-only pass stops after the type check and yields Bool without comparing
                // anything.
                if (ev.onlyType) return result;

                // Both comparisons use less-than-or-equal, so a value equal to either bound counts
                // as inside the range.
                var trueLeft = BinaryOperatorNode.LogOpLessThanOrEqual(ev.tokens, false, middle, left, this);
                var trueRight = BinaryOperatorNode.LogOpLessThanOrEqual(ev.tokens, false, left, right, this);
                // When both tests pass, trueLeft is returned as the result because it already
                // holds a true Bool.
                if ((trueLeft.DataContentBool && trueRight.DataContentBool) != this.isNegated) return GetReturnedValue(EvaluatorValueType.Bool, true);
                else result = GetReturnedValue(EvaluatorValueType.Bool, false);
            }
            else
            {
                throw new TaltatiaExpressionException("Tree evaluator - Bad between operation format ", this, ev.tokens);
            }

            return result;
        }
    }
}
