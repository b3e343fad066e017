/*
 * Implements the LIKE comparison node of the expression tree and the wildcard-to-regex conversion
 * it relies on. After parsing, Arrange restructures the parent's flat child list so that the
 * operator node owns both operands, and wraps it in a new Not node for the "a NOT LIKE b" form.
 * The arranged node can then emit C# text that calls Match with a converted pattern, or be
 * evaluated directly. Evaluation requires both operands to be strings. A pattern whose only % is
 * its last character becomes a prefix test; any other pattern is matched with a cached Regex after
 * diacritics are removed from both sides.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SyviRo.Utils.Parser
{
public class LikeNode : AbstractSyntaxTreeNode
{
    /// <summary>
    /// Holds the last compiled regex and the diacritic-free pattern it was built from, so
    /// evaluations that repeat a pattern can reuse the regex instead of rebuilding it.
    /// </summary>
    private string lastPattern = null;
    private Regex? lastRegex = null;

    public LikeNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule) : base(text, parent, rule)
    {
        IsImportant = true;
    }

    public LikeNode(LikeNode likeNode, AbstractSyntaxTreeNode parent) : base(likeNode, parent)
    {
        IsImportant = true;
    }

    public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
    {
        return new LikeNode(this, newParent);
    }

    public void Arrange(List<Token> tokens)
    {
        // The isArranged guard keeps a second call from moving children again.
        if (!isArranged)
        {
            AbstractSyntaxTreeNode node = null;

            // Handles the four-child form [left, NOT, LIKE, right]. The operator at index 2 takes
            // left and right as its children, and a new Not node replaces all four entries in the
            // parent and holds the operator. For example, parent [a, NOT, LIKE, "x%"] becomes
            // [Not(LIKE(a, "x%"))].
            if (parent.Children.Count == 4 && (parent.Children[1] as TerminalNode) is TerminalNode tn
                && tn.TokenType == TokenType.Not)
            {
                TerminalNode notNode = tn;
                node = parent.Children[2];
                AbstractSyntaxTreeNode child1 = parent.Children[0];
                AbstractSyntaxTreeNode child2 = parent.Children[3];

                parent.Children.Remove(node);
                parent.Children.Remove(child1);
                parent.Children.Remove(child2);
                parent.Children.Remove(notNode);

                // Reusing the NOT terminal's scanner item gives the new node TokenType Not, which
                // is what UnaryOperatorNode switches on when it evaluates.
                UnaryOperatorNode notOperatorNode = new UnaryOperatorNode("Not", parent, notNode.ScannerItem);
                parent.Children.Add(notOperatorNode);
                notOperatorNode.Children.Add(node);
                node.Parent = notOperatorNode;

                node.Children.Add(child1);
                node.Children.Add(child2);
                child1.Parent = node;
                child2.Parent = node;
            }
            else if (parent.Children.Count == 3)
            {
                node = parent.Children[1];
                AbstractSyntaxTreeNode child1 = parent.Children[0];
                AbstractSyntaxTreeNode child2 = parent.Children[2];
                node.Children.Add(child1);
                node.Children.Add(child2);

                parent.Children.Remove(child1);
                parent.Children.Remove(child2);
                child1.Parent = node;
                child2.Parent = node;
            }
            else
                throw new TaltatiaExpressionException("Like node must have 3 or 4 children.", this, tokens);

            isArranged = true;
        }
    }

    public override string ToCsharp(List<Token> tokens, Dictionary<string,ExpressionVariable> expressionVarDict, 
        string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
    {
        var arg1 = Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
        var arg2 = Children[1].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);
        // Strips an outer pair of parentheses from the pattern's C# text. The wildcards inside the
        // quotes are then converted and the quotes put back; for example, ("ab%") becomes
        // "^ab.*$", giving Match(x, "^ab.*$").
        var arg22 = arg2.Trim().RemoveFromEnd($")").RemoveFromBegin($"(").Trim();
        return $"Match({arg1}, {(arg22.StartsWithOrdinal('"') ? "\"" : "") + Wildcard.WildcardToRegex(arg22.RemoveFromBegin("\"").RemoveFromEnd("\"")) + (arg22.EndsWithOrdinal('"') ? "\"" : "")})";
    }

    internal override void prepareEvaluateTree(EvaluateContext ev)
    {
        // Only an arranged node with exactly two operands pushes them for the prepare pass.
        if (Children.Count == 2)
        {
            ev.prepareStack.Push(Children[0]);
            ev.prepareStack.Push(Children[1]);
        }
    }

    internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
    {
        EvaluatorValue returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
        if (Children.Count == 2)
        {
            var arg1 = Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
            var arg2 = Children[1].getEvaluateTree(ev, ev.onlyType, ev.row, AbstractSyntaxTreeNode.checkLevel(level));
            // The type check runs in onlyType mode as well, so type checking alone rejects
            // non-string operands.
            if (arg1.DataType != EvaluatorValueType.String || arg2.DataType != EvaluatorValueType.String)
                throw new TaltatiaExpressionException("Expression evaluator - " + String.Format("Expression evaluator - typy operátorů v like musí být typu string. Nyní mají typy {0}, {1}.", arg1.DataType, arg2.DataType), this, ev.tokens);

            // In type-only mode the result is a Bool type with null content, and no matching is
            // done.
            if (ev.onlyType) return returnedValue;

            // Null operand values are matched as empty strings.
            String content = arg1.DataContentString ?? "";
            String pattern = arg2.DataContentString ?? "";

            // The fast path applies when the first % is also the last character and the pattern
            // has no _ or [. For example, "AB%" tests StartsWith "AB", while "A%B%" goes to the
            // regex path. This test ignores case and does not remove diacritics.
            int sgPos = pattern.IndexOf('%');
            if (sgPos >= 0 && sgPos == pattern.Length - 1 && pattern.IndexOf('_') < 0 && pattern.IndexOf('[') < 0)
            {
                return GetReturnedValue(EvaluatorValueType.Bool, content.StartsWithOrdinalIgnoreCase(pattern.Substring(0, sgPos)));
            }
            else 
            {
                if (lastPattern != pattern || lastRegex == null)
                {
                    if (pattern != null)
                        pattern = pattern.RemoveDiacritics();

                    // Without IgnoreCase the regex path is case-sensitive. With Multiline, ^ and $
                    // match at line breaks, and .* does not cross them, so content matches when
                    // any single line matches the whole pattern.
                    lastRegex = new Regex(Wildcard.WildcardToRegex(pattern), RegexOptions.Multiline);
                    lastPattern = pattern;
                }

                if (content != null)
                    content = content.RemoveDiacritics();

                return GetReturnedValue(EvaluatorValueType.Bool, lastRegex.IsMatch(content));
            }
        }
        // Reached when the node does not have exactly two children, for example when it was never
        // arranged.
        throw new TaltatiaExpressionException("Tree evaluator - Bad If operation format ", this, ev.tokens);
    }
}

[Serializable]
public sealed class Wildcard : Regex
{
    /// <summary>
    /// Initializes a wildcard.
    /// </summary>
    private Wildcard() { }
    /// <summary>
    /// Initializes a wildcard with the given search pattern.
    /// </summary>
    /// <param name="pattern">The wildcard pattern to match.</param>
    public Wildcard(string pattern) : base(WildcardToRegex(pattern)) { }
    /// <summary>
    /// Initializes a wildcard with the given search pattern and options.
    /// </summary>
    /// <param name="pattern">The wildcard pattern to match.</param>
    /// <param name="options">A combination of one or more <see cref="RegexOptions"/>.</param>
    public Wildcard(string pattern, RegexOptions options) : base(WildcardToRegex(pattern), options) { }

    /// <summary>
    /// Converts a wildcard to a regex.
    /// </summary>
    /// <param name="pattern">The wildcard pattern to convert.</param>
    /// <returns>A regex equivalent of the given wildcard.</returns>
    public static string WildcardToRegex(string pattern)
    {
        // Empty bracket pairs are dropped before escaping, so "[]" matches nothing rather than
        // forming an empty character class.
        pattern = pattern.Replace("[]", "");

        // Regex.Escape leaves % and _ as they are, so they are swapped for placeholders before the
        // bracket pass. For example, "a_%" becomes "^a{anychar}{anychars}$".
        string result = @"^" + Regex.Escape(pattern)
            .Replace("%", "{anychars}")
            .Replace("_", "{anychar}") + "$";

        // Each escaped "\[" up to the next "]" is turned back into a regex character class. The
        // backslash is dropped, and placeholders inside the class revert to literal % and _, so
        // a[%_]b ends as ^a[%_]b$. The loop stops when no further "\[" or closing "]" is found.
        int endPos = 0;
        while (true)
        {
            int begPos = result.PBPos("\\[", endPos + 1);
            if (begPos <= 0) break;
            endPos = result.PBPos("]", begPos + 2);
            if (endPos <= 0) break;
            result = result.PBReplace(begPos, 1, "");
            endPos--;
            // Escape also turns ^ into "\^", so that backslash is removed to keep "[^...]" working
            // as a negated class.
            if (result.PBMid(begPos + 1, 2) == "\\^")
            {
                result = result.PBReplace(begPos + 1, 1, "");
                endPos--;
            }
            var str = result.PBMid(begPos + 1, endPos - begPos - 1);
            str = str.Replace("{anychars}", "%")
            .Replace("{anychar}", "_");
            result = result.PBReplace(begPos + 1, endPos - begPos - 1, str);
        }

        // Placeholders left outside brackets become .* (any run of characters) and . (one
        // character).
        result = result.Replace("{anychars}", ".*")
            .Replace("{anychar}", ".");

        return result;
    }
}
}
