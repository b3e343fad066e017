/*
 * Represents a function call in the parsed expression tree, and either evaluates it against report
 * data or translates it into C# source text. The first child holds the function name, and a nested
 * function_args subtree holds the arguments; both are resolved lazily, by Arrange or on first
 * evaluation, and cached in fields. Ordinary functions are evaluated once with their arguments'
 * values. Functions the evaluator reports as aggregated instead scan a row range, optionally
 * limited by DISTINCT, 'for group N' or 'for selected', and fold each row's value through repeated
 * evaluator calls. ToCsharp builds call text, renaming totals and page functions and rewriting
 * several calls by argument type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyviRo.Utils.Parser
{
    class FunctionNode : AbstractSyntaxTreeNode
    {
        /// <summary>
        /// Resolves, type-checks and invokes functions; the copy constructor hands the same
        /// instance to every clone.
        /// </summary>
        private readonly IFunctionEvaluator functionEvaluator;

        public FunctionNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule, IFunctionEvaluator functionEvaluator)
            : base(text, parent, rule)
        {
            // Rejecting null here lets later code call the evaluator without checks; the copy
            // constructor takes the source node's evaluator instead.
            if (functionEvaluator == null) throw new ArgumentNullException("functionEvaluator", "Parameter can't be null");
            this.functionEvaluator = functionEvaluator;
            IsImportant = true; 
        }

        public FunctionNode(FunctionNode functionNode, AbstractSyntaxTreeNode parent)
            : base(functionNode, parent)
        {
            // Rebuilds the argument list from this node's own children instead of taking the
            // source node's list.
            SetArguments();

            functionName = functionNode.functionName;
            functionEvaluator = functionNode.functionEvaluator;

            IsImportant = true;
        }

        public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
        {
            return new FunctionNode(this, newParent);
        }

        /// <summary>
        /// Null until SetFunctionName runs from Arrange, prepareEvaluateTree or evaluateTree.
        /// </summary>
        public string FunctionName
        {
            get { return functionName; }
        }

        string functionName = null;
        /// <summary>
        /// Set during aggregate evaluation to the second child; its value is collected once for
        /// each row in range.
        /// </summary>
        AbstractSyntaxTreeNode firstArgument = null;
        
        /// <summary>
        /// Argument nodes taken from the function_args subtree by SetArguments; null until then,
        /// which both evaluation methods check before use.
        /// </summary>
        List<AbstractSyntaxTreeNode> arguments;
        /// <summary>
        /// Key expressions for dropping duplicate rows when DISTINCT appears; rebuilt on each
        /// aggregate evaluation.
        /// </summary>
        List<AbstractSyntaxTreeNode> distinctExpressions;

        /// <summary>
        /// isDistinct, forGroup and forSelected are reset and parsed again from the argument nodes
        /// on every aggregate evaluation, so no value carries over between calls.
        /// </summary>
        bool isDistinct = false;
        /// <summary>
        /// Stays 0 unless 'for group N' parses; it is passed to GetRowRange to choose the rows.
        /// </summary>
        int forGroup = 0;

        bool forSelected = false;
        
        /// <summary>
        /// Resolves name and arguments once, passing null tokens to GetText, unlike the lazy paths
        /// in evaluation that pass ev.tokens. With no children nothing is resolved, yet the node is
        /// still marked arranged.
        /// </summary>
        public void Arrange()
        {
            if (!isArranged)
            {
                if (this.children.Count > 0)
                {
                    SetFunctionName(null);
                    SetArguments();
                }
                isArranged = true;
            }
        }

        /// <summary>
        /// Builds a C# expression string for the call in three steps: it picks the target method,
        /// maps its name to the identifier used in generated code, and then writes the argument
        /// list unless the mapping produced a bare name. Example: count(x) with no 'group', 'page'
        /// or 'distinct' in the argument becomes 'Totals.Count(' + DetailIdent + ') ' for a
        /// non-contextual method, because the count branch replaces the argument with the detail
        /// identifier.
        /// </summary>
        public override string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict, string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
        {

            bool isFirstArgumentPointingOnTable = false;
            StringBuilder rslt = new StringBuilder();
            string args = "";
            // Stays true except for pagecount, page and getrow, which are written without any
            // argument list.
            bool IsTotal = true;
            string XFunctionname = "Totals.";

            TaltatiaMethod XK = null;
            var dict = functionEvaluator.GetFunctions();

            // Aggregated functions are matched only by the 'name(' prefix of a dictionary key;
            // other functions are first resolved by their argument types, found by evaluating each
            // argument in type-only mode.
            bool aggr = functionEvaluator.IsAgregated(functionName);

            if (aggr)
            {
                XK = dict.Where(kvp => kvp.Key.StartsWithOrdinalIgnoreCase(functionName + "(")).Select(kvp => kvp.Value).FirstOrDefault();
            }
            else
            {
                List<EvaluatorValueType> ValTypes = new List<EvaluatorValueType>();
                int ArgCount = arguments.Count;
                for (int ArgIndex = 0; ArgIndex < ArgCount; ArgIndex++)
                    ValTypes.Add(arguments[ArgIndex].EvaluateTree(tokens, true, row, data, computes, context, 1).DataType);

                XK = functionEvaluator.FindMethod(this.functionName, ValTypes.ToArray(), this, tokens); 

                // Falls back to the first prefix match when no overload fits the argument types.
                if (XK == null)
                    XK = dict.Where(kvp => kvp.Key.StartsWithOrdinalIgnoreCase(functionName + "(")).Select(kvp => kvp.Value).FirstOrDefault();
            }

            // Without a method the name is capitalised, e.g. 'sUM' becomes 'Sum'.
            string rc = "";
            if (XK != null)
                rc = XK.Name;
            else
                rc = (functionName.Substring(0, 1).ToUpperInvariant() + functionName.Substring(1).ToLowerInvariant()).Trim();

            // Compares the method name case-insensitively; min, max, sum, avg and count get the
            // 'Totals.' prefix, so Max becomes 'Totals.Max', and unmatched names go through
            // FindFunctionName.
            switch (rc.ToLowerInvariant())
            {
                case "pagecount":
                    rc = "TotalPageCount"; IsTotal = false; break;
                case "page":
                    rc = "PageNumber"; IsTotal = false;
                    break;
                case "getrow":
                    // Becomes a direct column reference on the dataset identifier, with no
                    // parentheses.
                    rc = DsIdent + "." + columnPrefix + "data_row_number";
                    IsTotal = false;
                    break;
                case "cumulativesum":
                    rc = "SumRunning";
                    break;
                case "bitmap": 
                    rc = "BitmapS";
                    break;
                case "min":
                    rc = XFunctionname + rc;
                    IsTotal = true;
                    break;
                case "max":
                    rc = XFunctionname + rc;
                    IsTotal = true;
                    break;
                case "sum":
                    rc = XFunctionname + rc;
                    IsTotal = true;
                    break;
                case "avg":
                    rc = XFunctionname + rc;
                    IsTotal = true;
                    break;
                case "count":
                    rc = XFunctionname + rc;
                    IsTotal = true;
                    break;
                default:
                    rc = functionEvaluator.FindFunctionName(rc);
                    break;
            }

            rslt.Append(rc);

            if (IsTotal)
            {
                int previsPageStart = 0;

                rslt.Append("(");
                int iArg = 1;
                // isIF marks that a leading 'Iif(' was turned into a bare parenthesis for a C#
                // conditional; isIFthenelse then makes each later argument end with '): (' instead
                // of a comma.
                bool isIF = false, isIFthenelse = false;
                for (int argumentIndex = 0, pocet = arguments.Count; argumentIndex < pocet; argumentIndex++)
                {
                    AbstractSyntaxTreeNode argument = arguments[argumentIndex];
                    bool ifBreak = false;
                    bool doClose = false;
                    // Each argument is translated recursively; chek holds its plain text, used
                    // below to spot 'distinct' and 'page'.
                    args = argument.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix);

                    string chek = argument.ToString();

                    // An Iif whose first argument is an IsNull call is written as a C#
                    // conditional: the four characters 'Iif(' become '(', and the separators below
                    // turn arguments IsNull(x), a, b into '(IsNull(x)? (a): (b)) '.
                    if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Iif(") && StringExtensions.StartsWithOrdinal(args.Trim(), "IsNull("))
                    {
                        rslt.Remove(rslt.Length - 4, 4);

                        rslt.Append("(");
                        isIF = true;
                    }
                    else
                    {
                        // Each rewrite in this chain matches only while rslt still ends with the
                        // opening call text, which is true just before the first argument, because
                        // every pass leaves rslt ending in ',', '? (' or '): ('.
                        EvaluatorValue ev0 = null;
                        if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Max("))
                        {
                            // For Max the first argument's type picks a variant: the trailing '('
                            // is dropped and 'Str(' or 'Date(' is added, giving 'Totals.MaxStr('
                            // or 'Totals.MaxDate('; numbers keep 'Totals.Max('.
                            ev0 = argument.EvaluateTree(tokens, true, row, data, computes, context, 1);

                            if (ev0.DataType == EvaluatorValueType.String)
                            {
                                rslt.Remove(rslt.Length - 1, 1);
                                rslt.Append("Str(");
                            }
                            else if (ev0.DataType == EvaluatorValueType.DateTime)
                            {
                                rslt.Remove(rslt.Length - 1, 1);
                                rslt.Append("Date(");
                            }

                            // Unless the argument text mentions 'group', the detail identifier is
                            // inserted as the first argument.
                            if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent + ",");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Min("))
                        {
                            // Min follows the same type-based renaming as Max.
                            ev0 = argument.EvaluateTree(tokens, true, row, data, computes, context, 1);

                            if (ev0.DataType == EvaluatorValueType.String)
                            {
                                rslt.Remove(rslt.Length - 1, 1);
                                rslt.Append("Str(");
                            }
                            else if (ev0.DataType == EvaluatorValueType.DateTime)
                            {
                                rslt.Remove(rslt.Length - 1, 1);
                                rslt.Append("Date(");
                            }

                            if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent + ",");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Avg("))
                        {
                            // Avg has only a DateTime variant; strings keep the plain call.
                            ev0 = argument.EvaluateTree(tokens, true, row, data, computes, context, 1);

                            if (ev0.DataType == EvaluatorValueType.DateTime)
                            {
                                rslt.Remove(rslt.Length - 1, 1);
                                rslt.Append("Date(");
                            }

                            if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent + ",");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Sum("))
                        {
                            // A distinct sum discards everything built so far, including the
                            // 'Totals.' prefix, and restarts as 'SumDistinct('.
                            if (chek.Contains("distinct"))
                            {
                                rslt.Clear();
                                rslt.Append("SumDistinct(");
                            }
                            if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent + ",");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "SumDistinct("))
                        {
                            if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent + ",");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "SumRunning("))
                        {
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Count("))
                        {
                            // With 'distinct', Count becomes 'CountDistinct(' and keeps its
                            // argument. With 'page' it becomes 'cCount(' and drops the argument.
                            // Otherwise, unless 'group' appears, the detail identifier replaces
                            // the argument.
                            if (chek.Contains("distinct"))
                            {
                                rslt.Clear();
                                rslt.Append("CountDistinct(");
                            }
                            else if (chek.Contains("page"))
                            {
                                rslt.Clear();
                                rslt.Append("cCount(");
                                args = "";
                            }
                            else if (!args.Contains("group"))
                            {
                                rslt.Append(DetailIdent);
                                args = "";
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "First("))
                        {
                            // First gets a cast: Int32 for a LineThrough or row-number argument,
                            // otherwise decimal, DateTime, bool or string by the argument's
                            // evaluated type. The cast replaces anything built before it.
                            if (args.Contains("LineThrough") || args.Contains(DsIdent + "." + columnPrefix + "data_row_number")  )
                            {
                                rslt.Clear();
                                rslt.Append("(Int32)First(");
                            }
                            else
                            {
                                ev0 = argument.EvaluateTree(tokens, true, row, data, computes, context, 1);
                                rslt.Clear();

                                if (ev0.DataType == EvaluatorValueType.Number)
                                    rslt.Append("(decimal)First(");
                                else if (ev0.DataType == EvaluatorValueType.DateTime)
                                    rslt.Append("(DateTime)First(");
                                else if (ev0.DataType == EvaluatorValueType.Bool)
                                    rslt.Append("(bool)First(");
                                else
                                    rslt.Append("(string)First(");
                            }
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "Truncate("))
                        {
                            // Wraps the argument as '(decimal)(arg)'; doClose adds the closing
                            // parenthesis after the argument is written.
                            rslt.Append("(decimal)(");
                            doClose = true;
                        }
                        else if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "BitmapS("))
                        {
                            // Doubles each backslash in the argument text for the generated C#
                            // source.
                            args = args.Replace("\\", "\\\\");
                        }

                    }

                    // iArg counts from 1, so Parameters[iArg - 1] is the parameter at this
                    // argument's position. A real-number literal bound to an int parameter has its
                    // trailing ' ' and 'm' decimal suffix removed, so '2m ' becomes '2'.
                    if (argument is TerminalNode)
                    {
                        TerminalNode termN = argument as TerminalNode;
                        if (termN.TokenType == TokenType.RealNumber)
                        {
                            if (XK.Parameters[iArg - 1].ParameterType == ObjectExtensions.TypeOfInt)
                            {
                                args = args.RemoveFromEnd(" ").RemoveFromEnd("m");
                            }
                        }
                    }

                    // Argument text that already holds the '+ "." +' concatenation is appended as
                    // is, followed by a comma, and skips the IsNull and conditional handling
                    // below.
                    if (args.Contains("+ \".\" + "))
                    {
                        rslt.Append(args);
                        rslt.Append(",");
                    }
                    else
                    {
                        if (isFirstArgumentPointingOnTable)
                        {
                            string stringToInsert = "+ \".\" + " + args;
                            rslt.Insert(previsPageStart, stringToInsert);

                            previsPageStart += stringToInsert.Length;
                        }
                        else
                        {
                            // Inside IsNull, a dataset column reference becomes an indexer, e.g.
                            // 'ds.col' becomes 'ds["col"]'.
                            if (StringExtensions.EndsWithOrdinal(rslt.ToString(), "IsNull(") && StringExtensions.StartsWithOrdinal(args.Trim(), DsIdent))
                            {
                                rslt.Append(args.Replace(".", "[\"").Trim());
                                rslt.Append("\"]");
                            }
                            else
                            {
                                rslt.Append(args);
                            }
                            
                            if (doClose)
                                rslt.Append(")");

                            if (isIF)
                            {
                                isIFthenelse = true;
                                isIF = false;
                                rslt.Append("? (");
                            }
                            else if (isIFthenelse)
                                rslt.Append("): (");
                            else
                                rslt.Append(",");
                        }
                    }

                    if (ifBreak)
                    {
                        break;
                    }
                    iArg++;
                }

                // Removes the comma left by the last argument. In the conditional form it instead
                // replaces the final '): (' with ')' to close the else branch.
                if (rslt[rslt.Length - 1] == ',')
                {
                    rslt.Remove(rslt.Length - 1, 1);
                }
                else if (isIFthenelse)
                {
                    rslt.Remove(rslt.Length - 4, 4);
                    rslt.Append(")");
                }

                // Contextual methods get Context as a last extra argument, with no comma when the
                // list is otherwise empty.
                if (XK != null && XK.IsContextual)
                {
                    if (StringExtensions.EndsWithOrdinal(rslt.ToString().Trim(), '('))
                        rslt.Append("Context");
                    else
                        rslt.Append(", Context");
                }
                rslt.Append(") ");
            }
            return rslt.ToString();
        }

        public override int FirstColumnNode
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Resolves the name, throwing if none is found. For non-aggregated functions it then
        /// pushes every argument onto ev.prepareStack.
        /// </summary>
        internal override void prepareEvaluateTree(EvaluateContext ev)
        {
            if (functionName == null)
                SetFunctionName(ev.tokens);
            if (functionName == null) throw new TaltatiaExpressionException("FunctionNode - Function name is null", this, ev.tokens);

            bool aggr = functionEvaluator.IsAgregated(functionName);

            if (!aggr) // handled specially in EvaluateTree (count, sum, min, max)
            {
                if (null == arguments)
                    SetArguments();

                int pocet = arguments.Count;
                for (int i = 0; i < pocet; i++)
                {
                    ev.prepareStack.Push(arguments[i]);
                }

            }
        }

        /// <summary>
        /// Calls the evaluator's 'isselected' function with no arguments for the given row and
        /// reads its boolean result.
        /// </summary>
        private bool isRowSelected(EvaluateContext ev, int row)
        {
            EvaluatorValue isSelected = functionEvaluator.EvaluateFunction("isselected",new object[0], new EvaluatorValueType[0], row, ev.computes, ev.context, this, ev.tokens);
            return isSelected.DataContentBool;
        }

        // detect pure literal string expression (string_agg separator e.g.)
        private static bool isStringLiteralSubtree(AbstractSyntaxTreeNode node)
        {
            // A terminal qualifies only as a String token, and a childless non-terminal never
            // qualifies, so ',' passes while a column name or an empty group does not.
            if (node is TerminalNode) return node.TokenType == TokenType.String;
            int count = node.Children.Count;
            if (count == 0) return false;
            for (int i = 0; i < count; i++) {
                if (!isStringLiteralSubtree(node.Children[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluates the call for ev.row, or in type-only mode returns just a typed empty value.
        /// Name and arguments are resolved lazily, as in prepareEvaluateTree.
        /// </summary>
        internal override EvaluatorValue evaluateTree(EvaluateContext ev, int level)
        {
            if (functionName == null)
                SetFunctionName(ev.tokens);
            if (functionName == null) throw new TaltatiaExpressionException("FunctionNode - Function name is null", this, ev.tokens);
            if (functionEvaluator == null) throw new ApplicationException("functionEvaluator is null");
            if (null == arguments)
                SetArguments();

            List<EvaluatorValue> callParams = new List<EvaluatorValue>();

            bool aggr = functionEvaluator.IsAgregated(functionName);

            int pocet = arguments.Count;
            for (int iArg = 0; iArg < pocet; iArg++)
            {
                // For aggregated functions these row -1 values are used only for the return-type
                // probe and the string_agg separator.
                callParams.Add(arguments[iArg].getEvaluateTree(ev, ev.onlyType, aggr ? -1 : ev.row, AbstractSyntaxTreeNode.checkLevel(level)));//filter or not
            }


            if (aggr)
            {
                // The aggregated argument is the second child; the members of its first child are
                // scanned node by node for DISTINCT, 'for group N' and 'for selected'.
                firstArgument = this.Children[1];
                isDistinct = false;
                forGroup = 0;
                forSelected = false;
                distinctExpressions = new List<AbstractSyntaxTreeNode>();

                if (firstArgument.Children.Count > 0)
                {
                    AbstractSyntaxTreeNode node = firstArgument.Children[0];
                    AbstractSyntaxTreeNode first = null;
                    for (int i = 0, count = node.Children.Count; i < count; i++)
                    {
                        AbstractSyntaxTreeNode member = node.Children[i];
                        if (member.Children.Count == 0)
                            continue;
                        if (first == null)
                            first = member.Children[0];
                        bool readDistinct = false;
                        AbstractSyntaxTreeNode previous = null;
                        AbstractSyntaxTreeNode priorPrevious = null;
                        int pocet_ = member.Children.Count;
                        for (int j = 0; j < pocet_; j++)
                        {
                            AbstractSyntaxTreeNode childAS = member.Children[j];

                            // Every node after a DISTINCT token in the same member becomes a key
                            // expression. The DISTINCT token itself is not added, because the flag
                            // is set after this check.
                            if (readDistinct)
                            {
                                distinctExpressions.Add(childAS);
                            }

                            if (childAS.TokenType == TokenType.Distinct)
                            {
                                readDistinct = true;
                                isDistinct = true;
                            }
                            // For 'for group 2', forGroup becomes 2 when the scan reaches '2' with
                            // 'for' and 'group' just before it; text that does not parse leaves 0.
                            if (priorPrevious != null && priorPrevious.TokenType == TokenType.For && previous != null && previous.TokenType == TokenType.Group)
                            {
                                if (!int.TryParse(childAS.GetText(ev.tokens), out forGroup))
                                    forGroup = 0;
                            }
                            // An identifier directly after 'for' must be 'selected', compared
                            // case-insensitively; any other identifier throws.
                            if (previous != null && previous.TokenType == TokenType.For && childAS.TokenType == TokenType.Identificator)
                            {
                                if (childAS.GetText(ev.tokens).Trim().EqualsIgnoreCase("selected"))
                                    forSelected = true;
                                else
                                    throw new TaltatiaExpressionException(string.Format("Unknown selector '{0}' after 'for' - expected 'selected', 'group N', 'all' or 'page'", childAS.GetText(ev.tokens).Trim()), this, ev.tokens);
                            }
                            priorPrevious = previous;
                            previous = childAS;
                        }
                    }

                    // If DISTINCT listed no expressions, the first node of the first non-empty
                    // member serves as the only key.
                    if (distinctExpressions.Count == 0 && first != null)
                    {
                        distinctExpressions.Add(first);
                    }
                }

                EvaluatorValueType retType;
                // Learns the result type before reading any rows by making a probe call: (value,
                // value, null, null), with Number as the second type for count. With no arguments
                // the probe uses Bool nulls.
                if (callParams.Count > 0)
                {
                    EvaluatorValue value0 = callParams[0];
                    EvaluatorValueType valueCount = functionName.Equals("count", StringComparison.OrdinalIgnoreCase) ? EvaluatorValueType.Number : value0.DataType;
                    retType = functionEvaluator.EvaluateFunction(functionName, new object[] { value0.DataContent, value0.DataContent, null, null },
                        new EvaluatorValueType[] { value0.DataType, valueCount, EvaluatorValueType.Number, EvaluatorValueType.Number }, ev.row, ev.computes, ev.context, this, ev.tokens).DataType;
                }
                else
                {
                    retType = functionEvaluator.EvaluateFunction(functionName, new object[] { null, null, null, null },
                        new EvaluatorValueType[] { EvaluatorValueType.Bool, EvaluatorValueType.Bool, EvaluatorValueType.Number, EvaluatorValueType.Number }, ev.row, ev.computes, ev.context, this, ev.tokens).DataType;

                }

                if (ev.onlyType)
                    return GetReturnedValue(retType);

                // result is the running accumulator passed back into each fold step; count starts
                // it at 0.
                EvaluatorValue result = GetReturnedValue(retType);
                if (functionName.Equals("count", StringComparison.OrdinalIgnoreCase))
                    result.DataContent = 0;

                bool isStringAgg = functionName.Equals("string_agg", StringComparison.OrdinalIgnoreCase);
                if (isStringAgg)
                {
                    // A second argument must be a string or null. Without one, a trailing literal
                    // DISTINCT key becomes the separator, is evaluated at row -1 and leaves the
                    // key list.
                    string strSeparator = "";
                    if (callParams.Count > 1)
                    {
                        EvaluatorValue sep = callParams[1];
                        if (sep.DataContent != null && sep.DataType != EvaluatorValueType.String)
                            throw new TaltatiaExpressionException("string_agg - separator (2nd argument) must be a string", this, ev.tokens);
                        strSeparator = sep.DataContent as string ?? "";
                    }
                    else if (isDistinct && distinctExpressions.Count > 1 &&
                        isStringLiteralSubtree(distinctExpressions[distinctExpressions.Count - 1]))
                    {
                        // DISTINCT a, ',' → separator is last literal in distinct list
                        AbstractSyntaxTreeNode sepNode = distinctExpressions[distinctExpressions.Count - 1];
                        distinctExpressions.RemoveAt(distinctExpressions.Count - 1);
                        EvaluatorValue sepV = sepNode.getEvaluateTree(ev, ev.onlyType, -1, AbstractSyntaxTreeNode.checkLevel(level));
                        strSeparator = sepV.DataContent as string ?? "";
                    }
                    // Seeds the accumulator with U+0002 followed by the separator, so the
                    // separator reaches the string_agg function as its running value.
                    result.DataContent = "\u0002" + strSeparator;
                }

                int minRow;
                int maxRow;
                // Gets an inclusive row range for forGroup and the current row; the loop walks
                // every row in it.
                ev.data.GetRowRange(forGroup, ev.row, out minRow, out maxRow, ev.context);
                
                List<EvaluatorValue> argumentValues = new List<EvaluatorValue>();
                List<object[]> distinctValues = null;
                if (isDistinct)
                    distinctValues = new List<object[]>();
                for (int row = minRow; row <= maxRow; row++)
                {
                    if (forSelected && !isRowSelected(ev, row))
                        continue;

                    // Compares each row's key tuple against every tuple kept so far using
                    // object.Equals, so the work grows with the square of the distinct rows. found
                    // is true when nothing matches; the tuple is then kept and the row counted,
                    // otherwise the row is skipped.
                    if (isDistinct)
                    {
                        object[] values = new object[distinctExpressions.Count];
                        int pocet_ = distinctExpressions.Count;
                        for (int i = 0; i < pocet_; i++)
                        {
                            values[i] = distinctExpressions[i].getEvaluateTree(ev, ev.onlyType, row, AbstractSyntaxTreeNode.checkLevel(level)).DataContent;
                        }

                        bool found = true;
                        int pocet_2 = distinctValues.Count;
                        for (int i = 0; i < pocet_2; i++)
                        {
                            object[] src = distinctValues[i];
                            bool same = true;

                            for (int j = 0, jl = values.Length; j < jl; j++)
                            {
                                if (!object.Equals(values[j], src[j]))
                                {
                                    same = false;
                                    break;
                                }
                            }
                            if (same)
                            {
                                found = false;
                                break;
                            }
                        }

                        if (found)
                        {
                            distinctValues.Add(values);
                        }
                        else
                            continue;
                    }

                    // Each row that survives the filters contributes one value of the aggregated
                    // argument.
                    argumentValues.Add(firstArgument.getEvaluateTree(ev, ev.onlyType, row, AbstractSyntaxTreeNode.checkLevel(level)));
                }

                // Folds the values in row order: step k passes (value k, accumulator, total, k).
                // Three rows give counters (3,1), (3,2) and (3,3), and each returned value becomes
                // the next accumulator.
                int countOfValues = argumentValues.Count;
                for (int valueNum = 1; valueNum <= countOfValues; valueNum++)
                {
                    EvaluatorValue value = argumentValues[valueNum - 1];
                    result = functionEvaluator.EvaluateFunction(functionName, new object[] { value.DataContent, result.DataContent, countOfValues, valueNum },
                        new EvaluatorValueType[] { value.DataType, result.DataType, EvaluatorValueType.Number, EvaluatorValueType.Number }, ev.row, ev.computes, ev.context, this, ev.tokens);
                }

                // With no rows, string_agg yields null instead of the seed.
                if (isStringAgg && countOfValues == 0)
                    result.DataContent = null;

                // A numeric sum whose result is null is reported as 0.
                if (retType == EvaluatorValueType.Number && functionName.Equals("sum", StringComparison.OrdinalIgnoreCase) && result.DataContent == null)
                    result.DataContent = decimal.Zero;

                return result;
            }
            else
            {// nie je aggregacna
                // Copies argument contents and types into parallel arrays for the evaluator.
                object[] methodParams = new object[callParams.Count];
                EvaluatorValueType[] types = new EvaluatorValueType[callParams.Count];

                int iArg = 0;
                pocet = callParams.Count;
                for (int i = 0; i < pocet; i++)
                {
                    EvaluatorValue evz = callParams[i];

                    methodParams[iArg] = evz.DataContent;
                    types[iArg] = evz.DataType;
                    iArg++;
                }
                //invoke function
                EvaluatorValue rslt = new EvaluatorValue(EvaluatorValueType.Bool, null);
                // Resolves the overload by argument types and converts its CLR return type,
                // throwing when none matches; nothing is invoked.
                if (ev.onlyType)
                {
                    IReadOnlyList<System.Reflection.ParameterInfo> param;
                    Type retT;
                    functionEvaluator.FindMethod(this.functionName , types, out param, out retT, this, ev.tokens);
                    if (retT == null)
                        throw new TaltatiaExpressionException(string.Format("Tree evaluator - Function {0} not found", this.functionName ), this, ev.tokens);

                    EvaluatorValueType cc = EvaluatorValue.Type2ValueType(retT);
                    rslt = new EvaluatorValue(cc, null);
                }
                else
                {
                    // Unlike the aggregate calls, this one passes null as the node.
                    rslt = functionEvaluator.EvaluateFunction(this.functionName , methodParams, types, ev.row, ev.computes, ev.context, null, ev.tokens);
                }
                return rslt;
            }
        }

        /// <summary>
        /// The first child's trimmed text is the name; tokens is null when called from Arrange.
        /// </summary>
        private void SetFunctionName(List<Token> tokens)
        {
            functionName = children[0].GetText(tokens).Trim();
        }

        /// <summary>
        /// Each 'function_arg' child supplies one argument: its only child when it has one, or the
        /// whole node when it has several. Other children are skipped, an empty function_arg
        /// throws, and with no function_args node the list is empty.
        /// </summary>
        private void SetArguments()
        {
            List<AbstractSyntaxTreeNode> args = new List<AbstractSyntaxTreeNode>();

            AbstractSyntaxTreeNode functionsArgs = GetFunctionsArgs();

            if (null != functionsArgs)
            {
                int pocet = functionsArgs.Children.Count;
                for (int i = 0; i < pocet; i++)
                {
                    AbstractSyntaxTreeNode chlapec = functionsArgs.Children[i];
                    if (chlapec.GrammarRule.Name.Trim() == "function_arg")
                    {
                        if (chlapec.Children.Count == 0)
                            throw new ApplicationException($"SetArguments: function_arg node has no children, functionName={functionName}, argIndex={i}");
                        args.Add(chlapec.Children.Count > 1 ? chlapec : chlapec.Children[0]);
                    }
                }
            }
            arguments = args;
        }

        /// <summary>
        /// Searches depth-first, child by child, and returns the first 'function_args' node found;
        /// GetFunctionsArgsR repeats the same search below each child.
        /// </summary>
        private AbstractSyntaxTreeNode GetFunctionsArgs()
        {
            int pocet = children.Count;
            for (int i = 0; i < pocet; i++)
            {
                AbstractSyntaxTreeNode chlapec = children[i];
                if (chlapec.GrammarRule.Name.Trim() == "function_args")
                {
                    return chlapec;
                }
                AbstractSyntaxTreeNode fnc = GetFunctionsArgsR(chlapec);
                if (fnc != null)
                    return fnc;
            }
            return null;
        }
        private AbstractSyntaxTreeNode GetFunctionsArgsR(AbstractSyntaxTreeNode node)
        {
            int pocet = node.Children.Count;
            for (int i = 0; i < pocet; i++)
            {
                AbstractSyntaxTreeNode chlapec = node.Children[i];
                if (chlapec.GrammarRule.Name.Trim() == "function_args")
                {
                    return chlapec;
                }
                AbstractSyntaxTreeNode fnc = GetFunctionsArgsR(chlapec);
                if (fnc != null)
                    return fnc;
            }
            return null;
        }
    }
}
