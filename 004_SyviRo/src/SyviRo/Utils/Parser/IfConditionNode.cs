/*
 * Represents a three-part conditional expression and either evaluates one branch or emits a C#
 * conditional. Arrange moves the parent's second child under this node. Afterwards children[0]
 * holds the parts, with the condition, then-branch and else-branch at positions 0, 2 and 4.
 * Evaluation type-checks both branches, evaluates the condition, and then fully evaluates only the
 * chosen branch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyviRo.Utils.Parser
{
    public class IfConditionNode : AbstractSyntaxTreeNode
    {
        public IfConditionNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule)
            : base(text, parent, rule)
        {
            IsImportant = true; 
        }

        public IfConditionNode(IfConditionNode ifConditionNode, AbstractSyntaxTreeNode parent)
            : base(ifConditionNode, parent)
        {
            IsImportant = true;
        }

        public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
        {
            return new IfConditionNode(this, newParent);
        }

        /// <summary>
        /// Runs once. ToCsharp and evaluation read children[0], which this move supplies.
        /// </summary>
        public void Arrange()
        {
            if (!isArranged)
            {
                children.Add(parent.Children[1]);
                parent.Children.RemoveAt(1);
                isArranged = true;
            }
        }

        /// <summary>
        /// Emits '((cond) ? (a) : (b)) ', translating each part recursively from positions 0, 2 and
        /// 4.
        /// </summary>
        public override string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict, string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
        {
            StringBuilder rslt = new StringBuilder();
            string arg = "";

            arg = children[0].Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
            rslt.Append("((");
            rslt.Append(arg);
            rslt.Append(") ? (");
            //arg2
            arg = children[0].Children[2].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
            rslt.Append(arg);
            rslt.Append(") : (");
            //arg3
            arg = children[0].Children[4].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context , columnPrefix);
            rslt.Append(arg);
            rslt.Append(")) ");
            return rslt.ToString();
        }

        internal override void prepareEvaluateTree(EvaluateContext ev)
        {
            if (Children.Count > 0 && Children[0].Children.Count > 0)
            {
                // In type-only mode both branches are pushed as well; otherwise only the condition
                // is prepared here.
                if (ev.onlyType)
                {
                    ev.prepareStack.Push(children[0].Children[2]);//arg2
                    ev.prepareStack.Push(children[0].Children[4]);//arg3
                }
                ev.prepareStack.Push(children[0].Children[0]);//prepare a condition (arg1), it is evaluated 1st
            }
        }

        internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
        {
            EvaluatorValue result = GetReturnedValue(EvaluatorValueType.Bool);
            if (Children.Count > 0 && Children[0].Children.Count > 0)
            {
                // Both branches are first evaluated in type-only mode, so a type mismatch is
                // reported even for the branch that would not run.
                EvaluatorValue ifValue = children[0].Children[2].getEvaluateTree(ev, true/*arg2 condition is not evaluated now*/, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
                EvaluatorValue ifValue3 = children[0].Children[4].getEvaluateTree(ev, true/*arg3 condition is not evaluated now*/, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
                if (ifValue.DataType != ifValue3.DataType)
                    throw new TaltatiaExpressionException(string.Format("Expression evaluator - Different argument types {0},{1} for if condition.", ifValue.DataType, ifValue3.DataType), this, ev.tokens);

                result = children[0].Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));

                // A null condition yields an empty value of the branch type instead of an error.
                if (result.DataContent == null) return GetReturnedValue(ifValue.DataType);

                if (result.DataType != EvaluatorValueType.Bool)
                    throw new TaltatiaExpressionException(string.Format("Tree evaluator - Bad type {0} for if condition.", result.DataType), this, ev.tokens);
                // Type-only mode returns the then-branch type, already checked to equal the
                // else-branch type.
                if (ev.onlyType) return ifValue;

                // Only the branch chosen by the condition is evaluated in full.
                if (result.DataContentBool)
                {
                    result = children[0].Children[2].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
                }
                else
                {
                    result = children[0].Children[4].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
                }

            }
            else
            {
                throw new TaltatiaExpressionException("Tree evaluator - Bad If operation format ", this, ev.tokens);
            }
            return result;
        }



    }
}
