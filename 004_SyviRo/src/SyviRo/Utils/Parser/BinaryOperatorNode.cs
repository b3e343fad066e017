/*
 * Holds one binary operator of an expression syntax tree and the rules for evaluating it. Arrange
 * first takes the operand on each side of the operator from its parent, so the node ends up with
 * Children[0] as the left operand and Children[1] as the right. ArrangeAsociativeC and
 * ArangeAsociative then rotate right-nested chains of operators of equal precedence into
 * left-nested ones; both read Children[1], so they need Arrange to have run. The finished node is
 * used in one of two ways. ToCsharp writes it out as C# source text. prepareEvaluateTree followed
 * by evaluateTree evaluates it directly, checking operand types, coercing a number to a string or
 * a string to a DateTime, and carrying nulls through. When onlyType is set, the evaluation helpers
 * work out only the result type: comparisons, And and Or return a Bool with no value, while the
 * arithmetic helpers return an operand's value or a typed null.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace SyviRo.Utils.Parser;

/// <summary>
/// After Arrange, the operands are the two children: Children[0] is the left one and Children[1] is
/// the right one.
/// </summary>
internal class BinaryOperatorNode : TerminalNode
{
    /// <summary>
    /// Copied from the scanner rule and read only through the Asociativity property. The rotations
    /// below choose by operator text and never read this flag.
    /// </summary>
    private readonly bool asociativity;

    /// <summary>
    /// Guards the rotation so that it runs at most once for this instance. The copy constructor
    /// carries it over so that a cloned tree is not rotated again.
    /// </summary>
    private bool isArangedAsociative;

    public BinaryOperatorNode(string text, AbstractSyntaxTreeNode parent, ScannerItemRule rule)
        : base(text, parent, rule)
    {
        asociativity = rule.Asociativity;
        IsImportant = true;
    }

    /// <summary>
    /// Copy constructor used by Clone. It copies both flags from the source node and attaches the
    /// new node to the given parent.
    /// </summary>
    public BinaryOperatorNode(BinaryOperatorNode binaryOperatorNode, AbstractSyntaxTreeNode parent)
        : base(binaryOperatorNode, parent)
    {
        asociativity = binaryOperatorNode.asociativity;
        isArangedAsociative = binaryOperatorNode.isArangedAsociative;
        IsImportant = true;
    }

    /// <summary>
    /// Returns a BinaryOperatorNode built by the copy constructor, so the clone keeps the
    /// associativity flag and the arranged state.
    /// </summary>
    public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
    {
        return new BinaryOperatorNode(this, newParent);
    }

    public bool Asociativity => asociativity;

    public bool IsArrangedAsociative => isArangedAsociative;

    /// <summary>
    /// Rotation
    /// </summary>
    public AbstractSyntaxTreeNode ArrangeAsociativeC()
    {
        // Stack-driven form of the rotation. It avoids recursion on long chains and returns the
        // node that now sits at the top of the rewritten subtree. For a - b - c - d parsed as -(a,
        // -(b, -(c, d))), the repeated passes give -(-(-(a, b), c), d).
        var stackNodes = new Stack<BinaryOperatorNode>();

        stackNodes.Push(this);

        // Every rotation step updates subRoot when the node it refers to moves, so the caller can
        // put the returned node where this node used to be.
        AbstractSyntaxTreeNode subRoot = this;
        // Each pass pushes at most one node, the operator that was just lifted, so the loop walks
        // down the chain of right children one operator at a time.
        while (stackNodes.Count > 0)
        {
            BinaryOperatorNode node = stackNodes.Pop();
            ArangeAsociativeC1(node, ref subRoot, stackNodes);
        }

        return subRoot;
    }

    /// <summary>
    /// Rotation
    /// </summary>
    private void ArangeAsociativeC1(BinaryOperatorNode node, ref AbstractSyntaxTreeNode subRoot, Stack<BinaryOperatorNode> stackNodes)
    {
        // The test reads the flag of the popped node, while the assignment at the end of the
        // method sets the flag on the instance the method runs on.
        if (!node.isArangedAsociative)
        {
            AbstractSyntaxTreeNode right = node.Children[1];
            // Rotates only when both operators belong to the same pair: +/-, * and /, or ^ with ^.
            // For 8 - (3 + 2) parsed as -(8, +(3, 2)), the result is +(-(8, 3), 2), which
            // evaluates to 7. ^ with ^ is also rotated, so 2^3^2 evaluates as (2^3)^2.
            if (right is BinaryOperatorNode binaryRight
                && ((node.text == "+" && binaryRight.text == "+")
                || (node.text == "+" && binaryRight.text == "-") ||
                (node.text == "-" && binaryRight.text == "+") ||
                (node.text == "-" && binaryRight.text == "-") ||
                (node.text == "*" && binaryRight.text == "*") ||
                (node.text == "*" && binaryRight.text == "/") ||
                (node.text == "/" && binaryRight.text == "*") ||
                (node.text == "/" && binaryRight.text == "/") ||
                (node.text == "^" && binaryRight.text == "^")))
            {
                // Rotate
                AbstractSyntaxTreeNode child0Right = binaryRight.Children[0];

                // noden.right = noden_right.left
                node.Children.Add(child0Right);
                // The left operand of the right-hand operator moves across to become this node's
                // right operand.
                child0Right.Parent = node;
                // If the node being moved was the recorded subtree root, the root is now found at
                // this node.
                if (child0Right == subRoot)
                    subRoot = node;

                // noden_right.left = noden
                binaryRight.Children.Remove(child0Right);
                // After the add and the two removes, node holds [left, child0Right] and
                // binaryRight holds only its own right operand.
                node.Children.Remove(binaryRight);

                if (node.Parent != null)
                {
                    // noden.Parent.child = noden_right
                    int index = node.Parent.Children.IndexOf(node);
                    // binaryRight is put at node's position among its parent's children. It is
                    // inserted before node, or appended when node is last, and node is then
                    // removed, so the order of the siblings is kept.
                    if (index >= 0 && index < node.Parent.Children.Count - 1)
                    {
                        node.Parent.Children.Insert(index, binaryRight);
                    }
                    else
                    {
                        node.Parent.Children.Add(binaryRight);
                    }

                    binaryRight.Parent = node.Parent;
                    // If the lifted operator had been recorded as the root, the recorded root
                    // moves to the parent that now holds it.
                    if (right == subRoot)
                        subRoot = node.Parent;

                    // noden.parent = null
                    node.Parent.Children.Remove(node);
                }

                // noden_right.left = noden
                binaryRight.Children.Insert(0, node);
                // node becomes the left child of the lifted operator, which completes a left
                // rotation.
                node.Parent = binaryRight;
                // In the usual first pass node is this and also subRoot, so the lifted operator
                // becomes the returned root.
                if (node == subRoot)
                    subRoot = binaryRight;

                // The lifted operator may now have a matching operator as its right child, so it
                // goes back on the stack to be checked again.
                stackNodes.Push(binaryRight);
            }
        }

        // Marks this instance, so later calls at this node do nothing.
        isArangedAsociative = true;
    }

    /// <summary>
    /// Recursive form of the same rotation. It returns nothing, so after it runs the caller finds
    /// the new subtree top through this node's Parent.
    /// </summary>
    public void ArangeAsociative()
    {
        if (!isArangedAsociative)
        {
            // Expects the two operands that Arrange attaches; Children[1] is the right operand.
            AbstractSyntaxTreeNode right = Children[1];
            if (right is BinaryOperatorNode binaryRight
                && ((text == "+" && binaryRight.text == "+")
                || (text == "+" && binaryRight.text == "-") ||
                (text == "-" && binaryRight.text == "+") ||
                (text == "-" && binaryRight.text == "-") ||
                (text == "*" && binaryRight.text == "*") ||
                (text == "*" && binaryRight.text == "/") ||
                (text == "/" && binaryRight.text == "*") ||
                (text == "/" && binaryRight.text == "/") ||
                (text == "^" && binaryRight.text == "^")))
            {
                // Rotate
                AbstractSyntaxTreeNode child0Right = binaryRight.Children[0];

                // this.right = this_right.left
                Children.Add(child0Right);
                child0Right.Parent = this;

                // this_right.left = this
                binaryRight.Children.Remove(child0Right);
                Children.Remove(binaryRight);

                // Puts the lifted operator in this node's place among the parent's children, using
                // the same insert-or-append step as the stack version.
                if (Parent != null)
                {
                    // this.Parent.child = this_right
                    int index = Parent.Children.IndexOf(this);
                    if (index >= 0 && index < Parent.Children.Count - 1)
                    {
                        Parent.Children.Insert(index, binaryRight);
                    }
                    else
                    {
                        Parent.Children.Add(binaryRight);
                    }

                    binaryRight.Parent = Parent;

                    // this.parent = null
                    Parent.Children.Remove(this);
                }

                // this_right.left = this
                binaryRight.Children.Insert(0, this);
                // This node becomes the left child of the lifted operator. The recursion then
                // continues from the lifted operator, whose new right child may match again.
                Parent = binaryRight;
                binaryRight.ArangeAsociative();
            }
        }

        isArangedAsociative = true;
    }

    /// <summary>
    /// Turns a flat sibling list [left, operator, right] under the parent into a subtree. The
    /// parent then keeps only this node, and the two operands become this node's children.
    /// </summary>
    public void Arrange(List<Token> tokens)
    {
        if (!isArranged)
        {
            // The parent must hold exactly three children. The operands are taken from positions 0
            // and 2.
            if (parent.Children.Count != 3)
                throw new TaltatiaExpressionException("Binary op must have 3 nodes", this, tokens);

            AbstractSyntaxTreeNode leftChild = parent.Children[0];
            AbstractSyntaxTreeNode rightChild = parent.Children[2];

            // Adding left before right is what makes Children[0] the left operand and Children[1]
            // the right one.
            children.Add(leftChild);
            children.Add(rightChild);

            // Removes the operands from the parent, so the parent keeps only the operator node.
            parent.Children.Remove(leftChild);
            parent.Children.Remove(rightChild);

            leftChild.Parent = this;
            rightChild.Parent = this;
        }

        // The flag is set after the move, so a second call does not take the parent's children
        // again.
        isArranged = true;
    }

    /// <summary>
    /// Builds C# source text for this operation from the C# text of its operands. It also evaluates
    /// the operands in type-only mode to decide whether the left side needs wrapping.
    /// </summary>
    public override string ToCsharp(
        List<Token> tokens,
        Dictionary<string, ExpressionVariable> expressionVarDict,
        string DsIdent,
        string DetailIdent,
        int row,
        ITaltatiaData data,
        bool isGroupHeader,
        HashSet<string> computes,
        IEvaluatorContext context,
        string columnPrefix)
    {
        var sb = new StringBuilder();

        if (this.TokenType == TokenType.In)
        {
            // For x in (1, 2) the output is "(bool)Switch(1==x, true, 2==x, true, 1==1, false)".
            // Each item gives a condition with the value true, and a final always-true condition
            // gives false.
            sb.Append("(bool)Switch(");
            foreach (AbstractSyntaxTreeNode c in Children[1].Children)
            {
                sb.Append(c.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
                sb.Append("==");
                sb.Append(Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));

                sb.Append(", true, ");
            }

            //remove last separator
            sb.Remove(sb.Length - 2, 2);

            // The removal has cut the ", " that followed the last true, and this adds the closing
            // fallback pair.
            sb.Append(", 1==1, false)");
        }
        else
        {
            // Starts from the token's own text and maps only equal, not-equal, And and Or to their
            // C# operators. Operators such as + or < keep their source text.
            string operand = GetText(tokens);
            switch (TokenType)
            {
                case TokenType.AssignEqual:
                    operand = "==";
                    break;
                case TokenType.And:
                    operand = "&&";
                    break;
                case TokenType.Or:
                    operand = "||";
                    break;
                case TokenType.NotEqual:
                    operand = "!=";
                    break;
                default:
                    break;
            }

            // Both operands are read below, so fewer than two children is an error.
            if (Children == null || Children.Count < 2)
                throw new TaltatiaExpressionException($"Token {TokenType} [{operand}] has not enough arguments", this, tokens);

            // Evaluate a sample of both operands to determine types.
            // String relational comparisons in C# don't compile, so the
            // left operand is wrapped with GetOperator.

            var leftValue = Children[0].EvaluateTree(tokens, true, row, data, computes, context, 1);
            // Both calls pass true for the type-only argument and 1 for the level, so they return
            // types for the given row without producing the value used at run time.
            var rightValue = Children[1].EvaluateTree(tokens, true, row, data, computes, context, 1);

            // "==" and "!=" also contain '=', so string equality and inequality are wrapped in
            // GetOperator as well.
            bool isStringRelational = leftValue.DataType == EvaluatorValueType.String
                && (operand.ContainsChar('>') || operand.ContainsChar('<') || operand.ContainsChar('='));

            if (isStringRelational)
            {
                sb.Append("GetOperator(");
            }

            // The output takes the form "GetOperator(L) op R " when the left side is a string
            // compared with another value, and "L op R " otherwise.
            sb.Append(Children[0].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));

            if (isStringRelational)
            {
                sb.Append(")");
            }

            // The operator is surrounded by spaces, and a space is added after the right operand.
            sb.Append($" {operand} ");
            sb.Append(Children[1].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix) + " ");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pushes the children that evaluateTree will go on to evaluate. Those are the left operand and
    /// every list item for In, and both operands otherwise.
    /// </summary>
    internal override void prepareEvaluateTree(EvaluateContext ev)
    {
        if (TokenType == TokenType.In)
        {
            ev.prepareStack.Push(Children[0]);
            foreach (AbstractSyntaxTreeNode child in Children![1].Children!)
            {
                ev.prepareStack.Push(child);
            }
        }
        else if (TokenType == TokenType.And || TokenType == TokenType.Or)
        {
            // In type-only mode, evaluateTree answers And and Or without visiting their children,
            // so nothing is pushed for them.
            if (!ev.onlyType)
            {
                ev.prepareStack.Push(Children[0]);
                ev.prepareStack.Push(Children[1]);
            }
        }
        else
        {
            ev.prepareStack.Push(Children[0]);
            ev.prepareStack.Push(Children[1]);
        }
    }
    /// <summary>
    /// Evaluates both operands through getEvaluateTree at the depth that checkLevel returns, and
    /// combines them according to the operator's TokenType. It returns a Bool for In, And, Or and
    /// the comparisons.
    /// </summary>
    internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
    {
        // Default result, a Bool with no value. Every branch below replaces it or throws.
        EvaluatorValue returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
        EvaluatorValue returnedValue1 = null;
        EvaluatorValue returnedValue2 = null;

        if (TokenType == TokenType.In)
        {
            var lst = new List<EvaluatorValue>();

            // For In, the left operand is evaluated once and then compared with each item in the
            // list under Children[1].
            EvaluatorValue re = Children![0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));

            // normalize left operand to have trailing spaces removed
            if (re.DataType == EvaluatorValueType.String)
                re.DataContent = re.DataContentString!.PBRightTrimSpace();

            foreach (AbstractSyntaxTreeNode? child in Children[1].Children!)
            {
                EvaluatorValue ri = child.getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));

                // Every item must have the same type as the left operand. This check also runs in
                // type-only mode.
                if (ri.DataType != re.DataType)
                    throw new TaltatiaExpressionException($"Expression evaluator - Bad type {ri.DataType} {re.DataType} for in operator.", this, ev.tokens);

                // normalize right operand to have trailing spaces removed
                if (ri.DataType == EvaluatorValueType.String)
                    ri.DataContent = ri.DataContentString!.PBRightTrimSpace();

                lst.Add(ri);
            }

            // A left operand with no value gives false rather than a null Bool.
            if (ev.onlyType || re.DataContent == null)
                returnedValue = new EvaluatorValue(EvaluatorValueType.Bool, false);
            else
            {
                // Uses IComparable.CompareTo on the trimmed values. So 'AB  ' in ('AB', 'CD')
                // gives true, because both sides compare as 'AB'.
                bool containsValue = lst.Exists(a => ((IComparable)re.DataContent).CompareTo(a.DataContent) == 0);
                returnedValue = new EvaluatorValue(EvaluatorValueType.Bool, containsValue);
            }
        }
        else if (TokenType == TokenType.And)
        {
            // In type-only mode the result is a Bool with no value, and neither operand is
            // evaluated.
            if (ev.onlyType)
                returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
            else
            {
                returnedValue1 = Children![0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                if (returnedValue1.DataType != EvaluatorValueType.Bool)
                    throw new TaltatiaExpressionException($"Expression evaluator - Bad left type {returnedValue1.DataType} for And operator.", this, ev.tokens);

                // Short circuit: only a definite false on the left skips the right operand. A left
                // operand with no value still evaluates the right.
                if (returnedValue1.DataContentTaltatiaBool.HasValue && !returnedValue1.DataContentTaltatiaBool.Value)
                    returnedValue = GetReturnedValue(EvaluatorValueType.Bool, false);
                else
                {
                    returnedValue2 = Children[1].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                    // LogOpAnd checks the type of the right operand and combines the two values.
                    returnedValue = LogOpAnd(ev.tokens, ev.onlyType, returnedValue1, returnedValue2);
                }
            }
        }
        else if (TokenType == TokenType.Or)
        {
            if (ev.onlyType)
                returnedValue = GetReturnedValue(EvaluatorValueType.Bool, null);
            else
            {
                returnedValue1 = Children![0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                if (returnedValue1.DataType != EvaluatorValueType.Bool)
                    throw new TaltatiaExpressionException($"Expression evaluator - Bad left type {returnedValue1.DataType} for Or operator.", this, ev.tokens);

                // Short circuit: a definite true on the left gives true without evaluating the
                // right operand.
                if (returnedValue1.DataContentTaltatiaBool.HasValue && returnedValue1.DataContentTaltatiaBool.Value)
                    returnedValue = GetReturnedValue(EvaluatorValueType.Bool, true);
                else
                {
                    returnedValue2 = Children[1].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
                    returnedValue = LogOpOr(ev.tokens, ev.onlyType, returnedValue1, returnedValue2);
                }
            }
        }
        else
        {
            // Comparisons and arithmetic evaluate both operands before choosing the operator.
            returnedValue1 = Children![0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));
            returnedValue2 = Children[1].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level));

            // A string on one side turns the number on the other side into a string, so "A" + 5
            // sees "A" and "5". The conversion uses the current culture's decimal format and
            // changes the operand value object itself.
            if (returnedValue1.DataType == EvaluatorValueType.String && returnedValue2.DataType == EvaluatorValueType.Number)
            {
                returnedValue2.DataType = EvaluatorValueType.String;
                returnedValue2.DataContent = returnedValue2.DataContentNullableDecimal.ToString();
            }
            if (returnedValue2.DataType == EvaluatorValueType.String && returnedValue1.DataType == EvaluatorValueType.Number)
            {
                returnedValue1.DataType = EvaluatorValueType.String;
                returnedValue1.DataContent = returnedValue1.DataContentNullableDecimal.ToString();
            }

            // Maps the token to its helper. Equal, not-equal, less-than and less-or-equal go to
            // the static helpers with this node passed as sender. The other operators use instance
            // helpers.
            switch (TokenType)
            {
                case TokenType.AssignEqual:
                    returnedValue = LogOpEqual(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2, this);
                    break;
                case TokenType.NotEqual:
                    returnedValue = LogOpNotEqual(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2, this);
                    break;
                case TokenType.LessThan:
                    returnedValue = LogOpLessThan(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2, this);
                    break;
                case TokenType.LessThanOrEqualTo:
                    returnedValue = LogOpLessThanOrEqual(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2, this);
                    break;
                case TokenType.GreaterThanOrEqualTo:
                    returnedValue = LogOpGreaterThanOrEqual(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.GreaterThan:
                    returnedValue = LogOpGreaterThan(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.Star:
                    returnedValue = AritOpMultiply(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.Divide:
                    returnedValue = AritOpDivide(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.Plus:
                    returnedValue = AritOpPlus(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.Minus:
                    returnedValue = AritOpMinus(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                case TokenType.Power:
                    returnedValue = AritOpPower(ev.tokens, ev.onlyType, returnedValue1!, returnedValue2);
                    break;
                default:
                    // Any other TokenType on a binary node reaches here and raises an error naming
                    // the grammar rule.
                    throw new TaltatiaExpressionException($"Tree evaluation - Unknown binary operator in switch in BinaryOperatorNode {GrammarRule.Name!.Trim()} .", this, ev.tokens);
            }
        }

        return returnedValue;
    }

    /// <summary>
    /// converts a string operand to DateTime when the other operand is a DateTime
    /// </summary>
    public static void correctDateTimeString(bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        // Only a DateTime paired with a String is converted: the string side takes the DateTime
        // type. ToDateTime parses its content only outside type-only mode. The conversion changes
        // the given value objects, and after it both types are equal, so the second branch cannot
        // run.
        if (returnedValue1.DataType != returnedValue2.DataType)
        {
            if (returnedValue1.DataType == EvaluatorValueType.DateTime && returnedValue2.DataType == EvaluatorValueType.String)
            {
                returnedValue2.DataType = EvaluatorValueType.DateTime;
                if (!onlyType)
                    returnedValue2.DataContent = returnedValue2.DataContentString!.ToDateTime();
            }
            if (returnedValue2.DataType == EvaluatorValueType.DateTime && returnedValue1.DataType == EvaluatorValueType.String)
            {
                returnedValue1.DataType = EvaluatorValueType.DateTime;
                if (!onlyType)
                    returnedValue1.DataContent = returnedValue1.DataContentString!.ToDateTime();
            }
        }
    }

    /// <summary>
    /// Equality after the DateTime fix-up. Both types must then be the same. A missing value on
    /// either side gives false, so null = null is false.
    /// </summary>
    public static EvaluatorValue LogOpEqual(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2, AbstractSyntaxTreeNode sender)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for equal operator.", sender, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);

        // LogCompare returns null when either value is missing, and otherwise the raw CompareTo
        // result.
        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result == 0);
    }
    /// <summary>
    /// A missing value on either side also gives false here, so null != 5 is false.
    /// </summary>
    public static EvaluatorValue LogOpNotEqual(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2, AbstractSyntaxTreeNode sender)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for not equal operator.", sender, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);

        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result != 0);
    }
    /// <summary>
    /// Less-than is true only when the compare result is -1.
    /// </summary>
    public static EvaluatorValue LogOpLessThan(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2, AbstractSyntaxTreeNode sender)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for less than operator.", sender, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);

        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result == -1);
    }

    /// <summary>
    /// result &lt; 1 is true for the compare results 0 and -1.
    /// </summary>
    public static EvaluatorValue LogOpLessThanOrEqual(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2, AbstractSyntaxTreeNode sender)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for less than or equal operator.", sender, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);
        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result < 1);
    }

    /// <summary>
    /// Instance helper: it reports errors against this node instead of a sender. result &gt; -1 is
    /// true for the compare results 0 and 1.
    /// </summary>
    EvaluatorValue LogOpGreaterThanOrEqual(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for greater than or equal operator.", this, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);
        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result > -1);
    }

    /// <summary>
    /// Greater-than is true only when the compare result is 1.
    /// </summary>
    EvaluatorValue LogOpGreaterThan(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        correctDateTimeString(onlyType, returnedValue1, returnedValue2);

        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for greater than operator.", this, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);

        int? result = LogCompare(returnedValue1, returnedValue2);
        if (result == null)
            return GetReturnedValue(EvaluatorValueType.Bool, false);
        else
            return GetReturnedValue(EvaluatorValueType.Bool, result == 1);
    }

    /// <summary>
    /// Both operands must be Bool. Outside type-only mode the result is the nullable &amp; of the
    /// two values.
    /// </summary>
    EvaluatorValue LogOpAnd(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != EvaluatorValueType.Bool)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad left type {returnedValue1.DataType} for And operator.", this, tokens);
        if (returnedValue2.DataType != EvaluatorValueType.Bool)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad right type {returnedValue2.DataType} for And operator.", this, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);
        // C# lifted & on bool? gives false when either side is false, and null when one side is
        // null and the other is true.
        return GetReturnedValue(EvaluatorValueType.Bool, returnedValue1.DataContentTaltatiaBool & returnedValue2.DataContentTaltatiaBool);
    }

    /// <summary>
    /// Both operands must be Bool. Outside type-only mode the result is the nullable | of the two
    /// values.
    /// </summary>
    EvaluatorValue LogOpOr(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != EvaluatorValueType.Bool)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad left type {returnedValue1.DataType} for Or operator.", this, tokens);
        if (returnedValue2.DataType != EvaluatorValueType.Bool)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad right type {returnedValue2.DataType} for Or operator.", this, tokens);

        if (onlyType)
            return GetReturnedValue(EvaluatorValueType.Bool, null);

        // Lifted | gives true when either side is true, and null when one side is null and the
        // other is false.
        return GetReturnedValue(EvaluatorValueType.Bool, returnedValue1.DataContentTaltatiaBool | returnedValue2.DataContentTaltatiaBool);
    }

    /// <summary>
    /// Plus is the only arithmetic operator that does not check for equal types first, so it can
    /// join strings with other values.
    /// </summary>
    EvaluatorValue AritOpPlus(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        // A missing value on either side returns before any type check. The result has the left
        // operand's type, or is the left operand itself in type-only mode.
        if (returnedValue1.DataContent == null || returnedValue2.DataContent == null)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(returnedValue1.DataType, null);
        }
        else if (returnedValue1.DataType == EvaluatorValueType.String || returnedValue2.DataType == EvaluatorValueType.String)
        {
            // In type-only mode the result is whichever operand is the string.
            if (onlyType)
            {
                if (returnedValue1.DataType == EvaluatorValueType.String)
                    return returnedValue1;
                else
                    return returnedValue2;
            }
            else
            {
                // The non-string side is converted with ToString, so "Qty: " + 3 gives "Qty: 3".
                // This also joins a string with a DateTime or a Bool.
                if (returnedValue1.DataType != EvaluatorValueType.String)
                    returnedValue1 = new EvaluatorValue(EvaluatorValueType.String, returnedValue1.DataContent?.ToString());
                else if (returnedValue2.DataType != EvaluatorValueType.String)
                    returnedValue2 = new EvaluatorValue(EvaluatorValueType.String, returnedValue2.DataContent?.ToString());

                return GetReturnedValue(returnedValue1.DataType, returnedValue1.DataContentString + returnedValue2.DataContentString);
            }
        }
        else if (returnedValue1.DataType == EvaluatorValueType.Number)
        {
            // Reached when the left operand is a Number and neither side is a string. The values
            // are added as decimals.
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(EvaluatorValueType.Number, returnedValue1.DataContentDecimal + returnedValue2.DataContentDecimal);
        }
        else
        {
            // Any other pair of types, such as two DateTimes or two Bools, is rejected.
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} for plus operator.", this, tokens);
        }
    }
    /// <summary>
    /// The types must match. Only Number operands are subtracted, so String - String or DateTime -
    /// DateTime throws.
    /// </summary>
    EvaluatorValue AritOpMinus(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for minus operator.", this, tokens);

        // A missing value on either side gives the left operand in type-only mode, and otherwise a
        // null of its type.
        if (returnedValue1.DataContent == null || returnedValue2.DataContent == null)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(returnedValue1.DataType, null);
        }
        else if (returnedValue1.DataType == EvaluatorValueType.Number)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(EvaluatorValueType.Number, returnedValue1.DataContentDecimal - returnedValue2.DataContentDecimal);
        }
        else
        {
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} for minus operator.", this, tokens);
        }
    }
    /// <summary>
    /// Same scheme as minus, with multiplication of decimals for Number operands.
    /// </summary>
    EvaluatorValue AritOpMultiply(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for multiply operator.", this, tokens);

        if (returnedValue1.DataContent == null || returnedValue2.DataContent == null)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(returnedValue1.DataType, null);
        }
        else if (returnedValue1.DataType == EvaluatorValueType.Number)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(EvaluatorValueType.Number, returnedValue1.DataContentDecimal * returnedValue2.DataContentDecimal);
        }
        else
        {
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} for multiply operator.", this, tokens);
        }
    }
    /// <summary>
    /// The types must match. A missing value on either side gives a Number with no value, and the
    /// result type is always Number.
    /// </summary>
    EvaluatorValue AritOpDivide(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for divide operator.", this, tokens);

        if (returnedValue1.DataContent == null || returnedValue2.DataContent == null)
            return GetReturnedValue(EvaluatorValueType.Number, null);
        else if (returnedValue1.DataType == EvaluatorValueType.Number)
        {
            if (onlyType)
                return GetReturnedValue(EvaluatorValueType.Number, null);
            else
            if (returnedValue2.DataContentDecimal == 0)
            {
                // Dividing by zero gives a Number with no value, so 5 / 0 yields null instead of
                // an exception.
                return GetReturnedValue(EvaluatorValueType.Number, null);
            }
            else
            {
                return GetReturnedValue(EvaluatorValueType.Number, returnedValue1.DataContentDecimal / returnedValue2.DataContentDecimal);
            }
        }
        else
        {
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} for divide operator.", this, tokens);
        }
    }

    /// <summary>
    /// Same type and null rules as minus.
    /// </summary>
    EvaluatorValue AritOpPower(List<Token> tokens, bool onlyType, EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        if (returnedValue1.DataType != returnedValue2.DataType)
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} {returnedValue2.DataType} for power operator.", this, tokens);

        if (returnedValue1.DataContent == null || returnedValue2.DataContent == null)
        {
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(returnedValue1.DataType, null);
        }
        else if (returnedValue1.DataType == EvaluatorValueType.Number)
        {
            // Raises to the power through Math.Pow on doubles, so the result has double precision;
            // 2 ^ 0.5 gives about 1.41421356.
            if (onlyType)
                return returnedValue1;
            else
                return GetReturnedValue(EvaluatorValueType.Number, Math.Pow((double)returnedValue1.DataContentDecimal!, (double)returnedValue2.DataContentDecimal!));
        }
        else
        {
            throw new TaltatiaExpressionException($"Expression evaluator - Bad type {returnedValue1.DataType} for power operator.", this, tokens);
        }
    }

    /// <summary>
    /// Shared comparison for the relational operators. It returns null when a value is missing, and
    /// otherwise the CompareTo result of the left value against the right.
    /// </summary>
    public static int? LogCompare(EvaluatorValue returnedValue1, EvaluatorValue returnedValue2)
    {
        // String operands are passed through PBRightTrimSpace and written back into the value
        // objects, so the caller's values stay changed. With that normalization, 'AB ' and 'AB'
        // compare as 0.
        if (returnedValue1.DataType == EvaluatorValueType.String)
            returnedValue1.DataContent = returnedValue1.DataContentString!.PBRightTrimSpace();
        if (returnedValue2.DataType == EvaluatorValueType.String)
            returnedValue2.DataContent = returnedValue2.DataContentString!.PBRightTrimSpace();

        object? a = returnedValue1.DataContent;
        object? b = returnedValue2.DataContent;

        if (a == null || b == null)
            return null;
        else
        {
            // Needs both values to implement IComparable. The helpers that call it have already
            // ensured that both operands have the same DataType.
            var ia = (IComparable)a;
            var ib = (IComparable)b;
            return ia.CompareTo(ib);
        }
    }
}
