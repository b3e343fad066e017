/*
 * Builds, copies and walks the nodes of a parsed expression tree. It serves three uses: evaluating
 * a value or only its type, translating the expression into C# source text, and collecting the
 * identifier names it depends on. CreateNode picks the node subclass from the grammar rule, and
 * the text constructor links each new node into its parent's children. Column data is kept only on
 * the root: SetColumns must run there before IsDependOnColumn. Evaluation runs through
 * EvaluateContext, which switches to an explicit stack for expressions of more than 400 tokens.
 */
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils.Parser
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    
    public class AbstractSyntaxTreeNode
    {
        /// <summary>
        /// Token kinds whose text ToCsharp writes out itself for a terminal node; tokens of any
        /// other kind add nothing of their own to the output.
        /// </summary>
        [TaltatiaStaticConstantOK]
        protected static readonly IReadOnlyCollection<TokenType> keyWords;
        protected GrammarItemRule grammarRule;
        protected AbstractSyntaxTreeNode parent;
        /// <summary>
        /// Filled only on the root, and only by SetColumns(); it stays null until then.
        /// </summary>
        private Dictionary<string, object> columnsDictionary;
        protected string text;

        static AbstractSyntaxTreeNode()
        {
            keyWords = new HashSet<TokenType> { 
                TokenType.Identificator, TokenType.RealNumber, TokenType.String, TokenType.Null,
				TokenType.For, TokenType.All, TokenType.Page, TokenType.Group, TokenType.Distinct
			};
		}


		public List<AbstractSyntaxTreeNode> Children
		{
			get => children;
			set => children = value;
		}
		public virtual TokenType TokenType
		{
			get => TokenType.NonTerminal;
		}
		public Dictionary<string, object> ColumnsDictionary
		{
			get
			{
				// Only the root holds the collected names, so asking a child node is treated as a
				// usage error instead of returning null.
				if (parent != null)
					throw new InvalidOperationException("ColumnsDictionary can be accessed on root only");
				return columnsDictionary;
			}
		}
		public void SetColumns()
		{
			if (parent != null)
				throw new InvalidOperationException("SetColumns can be processed on root only");
			// A new dictionary is made on each call, so names collected by an earlier call do not
			// carry over.
			columnsDictionary = new Dictionary<string, object>();
			SetColumns(columnsDictionary);
		}
		public bool IsDependOnColumn(string columnName)
		{
			if (parent != null)
				throw new InvalidOperationException("IsDependOnColumn can be processed on root only");
			// SetColumns() must have run on this root first.
			if (columnsDictionary == null)
				throw new NullReferenceException("ColumnsDictionary is null");
			return columnsDictionary.ContainsKey(columnName);
		}
		public int TokenIndex
		{
			get => tokenIndex;
			// The raw index is always kept in tokenIndexAll, which GetIndex uses for the source
			// position. TokenIndex itself is kept only for scanner rules whose token is an
			// identifier, number or string; for every other node it reads -1.
			set
			{
				tokenIndexAll = value;
				if (this.GrammarRule is ScannerItemRule rule)
				{
					switch (rule.TokenType)
					{
						case TokenType.Identificator:
						case TokenType.RealNumber:
						case TokenType.String:
							tokenIndex = value;
							break;
						default:
							tokenIndex = -1;
							break;
					}
				}
				else
				{
					tokenIndex = -1;
				}
			}
		}


		private int tokenIndex = -1;
        private int tokenIndexAll = -1;
		protected List<AbstractSyntaxTreeNode> children = new List<AbstractSyntaxTreeNode>();
        internal string expression = null;
        public bool IsImportant = false;

        protected bool isArranged = false;
        /// <summary>
        /// Copy constructor: each child is cloned recursively with the new node as its parent.
        /// Unlike the text constructor, it does not add itself to the parent's children.
        /// columnsDictionary is assigned by reference, so the copy and the source share one
        /// dictionary object.
        /// </summary>
        public AbstractSyntaxTreeNode(AbstractSyntaxTreeNode astn, AbstractSyntaxTreeNode parent)
        {
            this.parent = parent;
            if (astn != null)
            {
                foreach (var child in astn.children)
                {
                    children.Add(child.Clone(this));
                }

                isArranged = astn.isArranged;
                grammarRule = astn.grammarRule;
                tokenIndex = astn.tokenIndex;
                tokenIndexAll = astn.tokenIndexAll;
                text = astn.text;
                columnsDictionary = astn.columnsDictionary;
            }
        }

        public virtual AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
        {
            return new AbstractSyntaxTreeNode(this, newParent);
        }


        /// <summary>
        /// Registers the new node at the end of the parent's children, so tree order follows
        /// creation order.
        /// </summary>
        public AbstractSyntaxTreeNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule grammarRule)
        {
            this.parent = parent;
            this.grammarRule = grammarRule;
            this.text = text;
			if (parent == null) return;
			parent.children?.Add(this);
        }

        public virtual string GetText(List<Token> tokens)
        {
            return text;
        }

        /// <summary>
        /// Maps the node back to its start position in the source text through the token list; the
        /// result is -1 when there are no tokens or the index is out of range.
        /// </summary>
        public int GetIndex(List<Token> tokens)
        {
            if (tokens != null && tokenIndexAll >= 0 && tokenIndexAll < tokens.Count)
                return tokens[tokenIndexAll].StartIndex;
            else return -1;
        }

        public GrammarItemRule GrammarRule
        {
            get => grammarRule;
        }
        public AbstractSyntaxTreeNode Parent
        {
            get
            {
                return parent;
            }
	        set => parent = value;
        }
        public bool IsArranged
        {
            get => isArranged;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(grammarRule.Name);
            stringBuilder.Append(": ");
            stringBuilder.Append(text);
            foreach (var astn in Children)
            {
                // Replacing each line break in a child's whole text with a break plus two spaces
                // indents every level of nesting once more. A grandchild therefore ends up four
                // spaces in.
                stringBuilder.Append(("\r\n" + astn).Replace("\r\n", "\r\n  "));
            }
            
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns C# source for this subtree, and every fragment ends with a space; that is why
        /// callers Trim() the results of children. A "function_arg" node handles the For, Group,
        /// Page, All and Distinct keywords against its enclosing FunctionNode. Any other node
        /// writes its own terminal text, if it is a keyword token, then the text of all its
        /// children.
        /// </summary>
        public virtual string ToCsharp(List<Token> tokens, Dictionary<string, ExpressionVariable> expressionVarDict, string DsIdent, string DetailIdent, int row, ITaltatiaData data, bool isGroupHeader, HashSet<string> computes, IEvaluatorContext context, string columnPrefix)
		{
			var sb = new StringBuilder();

			if (this.GrammarRule.Name.Trim() == "function_arg")
			{
				var funNode = GetFunctionNode();
				int count = Children.Count;
				int counter = 0;
				var sbDistinctParams = new StringBuilder();
				var distinctFound = false;
				// The index is advanced by hand because the Group case consumes two children: the
				// keyword and the group operand after it.
				for (var i = 0; i < count;)
				{
					var child = Children[i];
                    if (child is TerminalNode tn)
					{
						switch (tn.TokenType)
						{
							case TokenType.For:
                                // A For keyword followed by an identifier is rejected; a lone For
                                // is simply skipped.
                                if (i + 1 < count && 
                                    Children[i + 1].TokenType == TokenType.Identificator)
                                    throw new TaltatiaExpressionException("'for selected' is not supported in reports", this, tokens);
                                i++;
								continue;
							case TokenType.Group:
								if (funNode != null)
								{

									if (funNode.FunctionName.Trim().EqualsIgnoreCase("sum") ||
										funNode.FunctionName.Trim().EqualsIgnoreCase("cumulativesum") ||
										funNode.FunctionName.Trim().EqualsIgnoreCase("avg") ||
										funNode.FunctionName.Trim().EqualsIgnoreCase("max") ||
										funNode.FunctionName.Trim().EqualsIgnoreCase("min"))
									{
										// For the aggregates, the group name goes in front of the
										// arguments already written. counter marks the comma,
										// which is where distinct parameters are later inserted.
										// For example, if the group operand is the number 2, its
										// C# "2m " is trimmed and loses its "m", which gives
										// "group_2,".
										var str = sb.ToString().Trim();
										sb.Clear();
										sb.Append("group_" + Children[i + 1].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix).Trim().RemoveFromEnd("m") + ",");
										counter = sb.Length - 1;
										sb.Append(str);
									}
									if (funNode.FunctionName.Trim().EqualsIgnoreCase("count"))
									{
										// For count, the group reference replaces everything
										// written so far, and counter points at its end.
										sb.Clear();
										sb.Append("group_" + Children[i + 1].ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix).Trim().RemoveFromEnd("m"));
										counter = sb.Length;
									}

								}
								i += 2;
								continue;
							case TokenType.Page:
								if (funNode.FunctionName.Trim().EqualsIgnoreCase("count"))
									sb.Append(", page");
								i += 1;
								continue;
							case TokenType.All:
								if (funNode != null)
								{

									if (funNode.FunctionName.Trim().EqualsIgnoreCase("count"))
									{
										// With All, count uses the data source identifier in place
										// of the arguments written so far.
										sb.Clear();
										sb.Append(DsIdent);
									}
								}
								i += 1;
								continue;
							case TokenType.Distinct:
								distinctFound = true;
								i += 1;
								continue;
						}
					}

					if (!distinctFound)
						sb.Append(child.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix).Trim() + " ");
					else
						sbDistinctParams.Append((counter == 0 ? "" : ", ") + child.ToCsharp(tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix).Trim() + "+ \".\" +  ");
					i++;
				}

				if (distinctFound)
				{
					// The trailing join is removed and the buffer is inserted at counter. Example:
					// sb "group_g" (counter 7) plus distinct x gives ", x+ \".\" +", which trims
					// to ", x" and produces "group_g, x". When counter is 0 the parts get no
					// leading comma, and ", " is added after them.
					var bb = sbDistinctParams.ToString().TrimEnd();
					sb.Insert(counter, bb.RemoveFromEnd("+ \".\" +") + (counter == 0 ? ", " : ""));
				}
			}
			else
			{
                

                if (this is TerminalNode tnode)
				{
					
                    if (keyWords.Contains(tnode.TokenType))
                    {
                        var append = true;
                        var str = tnode.GetText(tokens).RemoveFromEnd("\r\n").Replace("\r\n", " ");
                        // Double quotes become single quotes, except for a String token whose text
                        // does not start with a double quote.
                        if (tnode.TokenType != TokenType.String || str.StartsWithOrdinal('"'))
                            str = str.Replace("\"", "'");
                        if (tnode.TokenType == TokenType.Identificator)
                        {
                            // An identifier that names a stored expression is translated once into
                            // a variable "<name>Var". It is evaluated in type-only mode to learn
                            // its data type, and the output then references the variable in
                            // parentheses.
                            var treeTokensInfo = data.GetExpressionTree(str);
                            if (treeTokensInfo != null && expressionVarDict != null)
                            {
                                var expressionVarName = str + "Var";
                                if (!expressionVarDict.ContainsKey(expressionVarName))
                                {
                                    var ev = treeTokensInfo.Tree.EvaluateTree(treeTokensInfo.Tokens, true, 0, data, null, context, 1);//Process expression to get return data type
                                    expressionVarDict.Add(expressionVarName,
                                        new ExpressionVariable(expressionVarName, ev.DataType, treeTokensInfo.Tree.ToCsharp(treeTokensInfo.Tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix)));
                                }
                                sb.Append("(");
                                if (expressionVarDict != null)
                                    sb.Append(expressionVarName);
                                else
                                    sb.Append(treeTokensInfo.Tree.ToCsharp(treeTokensInfo.Tokens, expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
                                sb.Append(")");
                                append = false;
                            }
                            else
                            {
                                // A plain identifier becomes a lower-case column access. For
                                // example, "Amount" with DsIdent "ds" and columnPrefix "c_" gives
                                // ds.c_amount.
                                str = str.ToLowerInvariant();
                                if(!string.IsNullOrEmpty(DsIdent))
									str = DsIdent.Trim() + "." + columnPrefix + str;
                            }
                        } 
                        else if(tnode.TokenType == TokenType.RealNumber)
						{
							sb.Append(str);
                            // The "m" suffix makes numbers C# decimal literals; the Group case
                            // above strips it again from group names.
                            sb.Append("m");
							append = false;
                        }

                        if (append)
                        {
                            var a = '"';
                            var b = '\'';
                            // Escapes double quotes, then turns single quotes into double ones. So
                            // a string written as "abc" first becomes 'abc' and comes out as the
                            // literal "abc".
                            str = str.Replace("\"", "\\\"");
							sb.Append(str.Replace(b, a));
                        }
                    } 
                }
               
                foreach (var child in Children)
                {
                    sb.Append(child.ToCsharp(tokens,  expressionVarDict, DsIdent, DetailIdent, row, data, isGroupHeader, computes, context, columnPrefix));
				}
			}

			if (isGroupHeader)
			{
				// In group headers the generated LineThrough comparisons are rewritten to compare
				// against IIF(LineThrough == 1, 1, LineThrough + 1) instead.
				sb.Replace(")  == LineThrough", ") == (Int32)IIF(LineThrough == 1, 1, LineThrough + 1)");
				sb.Replace("LineThrough == (", "(Int32)IIF(LineThrough == 1, 1, LineThrough + 1) == (");
			}


			return sb + " ";
        }

        /// <summary>
        /// Index of the first child that SetColumns visits; subclasses can override it to skip
        /// leading children.
        /// </summary>
        public virtual int FirstColumnNode => 0;
        
        /// <summary>
        /// Walks the subtree breadth-first with a queue and adds the text of each identifier token
        /// as a key with a null value. A repeated name is added only once. The queue is created
        /// only when a node actually has children to visit.
        /// </summary>
        public void SetColumns(Dictionary<string, object> dictionary)
        {
            Queue<AbstractSyntaxTreeNode> nodesQueue = null;
            var node = this;
            while (true)
            {
                if (node.GrammarRule is ScannerItemRule refTok && refTok.TokenType == TokenType.Identificator)
                {
                    var str = node.GetText(null);
                    if (!dictionary.ContainsKey(str))
                        dictionary.Add(str, null);
                }
                var count = node.Children.Count;
                for (var i = node.FirstColumnNode; i < count; i++)
                {
                    if (nodesQueue == null)
                        nodesQueue = new Queue<AbstractSyntaxTreeNode>();
                    nodesQueue.Enqueue(node.Children[i]);
                }
                if (nodesQueue != null && nodesQueue.Count > 0)
                    node = nodesQueue.Dequeue();
                else return;
            }
        }

        /// <summary>
        /// Debug description in the form text[NodeType,ruleName] = value. The value is evaluated
        /// with no data; any exception other than ThreadAbortException leaves "Cannot be
        /// calculated".
        /// </summary>
        public string GetInfo(List<Token> tokens, HashSet<string> computes)
        {
            string ret = "Cannot be calculated";
			try
			{
                ret = EvaluateTree(tokens, false, 0, null, computes, null).DataContent.ToString();
            }
			catch (ThreadAbortException)
			{
				throw;
			}
			catch {}
            return string.Format("{0}[{1},{2}] = {3}", GetText(tokens), this.GetType().Name, grammarRule.Name, ret);
        }

        public static AbstractSyntaxTreeNode CreateNode(string text, AbstractSyntaxTreeNode parentNode, GrammarItemRule grammarRule, IFunctionEvaluator functionEvaluator)
        {
            // Operator rules are cast to ScannerItemRule, so a binary or unary rule of another
            // type throws InvalidCastException. Rules with no special type become terminal or
            // nonterminal nodes, depending on whether they come from the scanner.
            switch (grammarRule.Type)
            {
                case GrammarItemRuleSpecialType.BinaryOperator:
                    return new BinaryOperatorNode(text, parentNode, (ScannerItemRule)grammarRule);

                case GrammarItemRuleSpecialType.Function:
                    return new FunctionNode(text, parentNode, grammarRule, functionEvaluator);

                case GrammarItemRuleSpecialType.UnaryOperator:
                    return new UnaryOperatorNode(text, parentNode, (ScannerItemRule)grammarRule);

                case GrammarItemRuleSpecialType.IfCondition:
                    return new IfConditionNode(text, parentNode, grammarRule);

                case GrammarItemRuleSpecialType.Between:
                    return new BetweenNode(text, parentNode, grammarRule);

                case GrammarItemRuleSpecialType.Like:
                    return new LikeNode(text, parentNode, grammarRule);

                case GrammarItemRuleSpecialType.CaseWhen:
                    return new CaseStatementNode(text, parentNode, grammarRule);

                default:

                    if (grammarRule is ScannerItemRule scannerRule)
                    {
                        TerminalNode ret = new TerminalNode(text, parentNode, scannerRule);
                        ret.IsImportant = scannerRule.Type == GrammarItemRuleSpecialType.Important;
                        return ret;
                    }
                    else
                    {
                        var nonTerminal = new NonterminalNode(text, parentNode, grammarRule);
                        nonTerminal.IsImportant = grammarRule.Type == GrammarItemRuleSpecialType.Important;
                        return nonTerminal;
                    }
            }
        }
        /// <summary>
        /// Each call builds a fresh EvaluateContext, so cached sub-results are never shared between
        /// calls.
        /// </summary>
        public EvaluatorValue EvaluateTree(List<Token> tokens, bool onlyType, int row, ITaltatiaData data, HashSet<string> computes, IEvaluatorContext context, int level = 1)
        {
            EvaluateContext ev = new EvaluateContext(tokens, data, computes, context, onlyType, row);
            return getEvaluateTree(ev, onlyType, row, checkLevel(level));
        }
        internal EvaluatorValue getEvaluateTree(EvaluateContext ev, bool onlyType, int row, int level)
        {
            // A context is reused only for the same mode and, when values are computed, the same
            // row. Otherwise a new context is built, which keeps the cached results of one row
            // from being used for another.
            if (ev.onlyType != onlyType || (ev.row != row && !onlyType))
            {
                EvaluateContext newev = new EvaluateContext(ev, onlyType, row);
                return getEvaluateTree(newev, onlyType, row, checkLevel(level));
            }
            else if (ev.tokens.Count <= 400)
            {
                return evaluateTree(ev, checkLevel(level));
            }
            else if (ev.prepared.TryGetValue(this, out EvaluatorValue result))
                return result;
            else
            {
                ev.prepareStack.Push(this);
                while (ev.prepareStack.Count > 0)
                {
                    var p = ev.prepareStack.Pop();
                    ev.evalStack.Push(p);
                    p.prepareEvaluateTree(ev);
                }
                while (ev.evalStack.Count > 0)
                {
                    var p = ev.evalStack.Pop();
                    if (!ev.prepared.TryGetValue(p, out result))
                        result = p.evaluateTree(ev, checkLevel(level));
                    if (p == this)
                        return result;
                    else
                        ev.prepared[p] = result;
                }
                result = evaluateTree(ev, checkLevel(level));
                return result;
            }
        }
        /// <summary>
        /// The base node evaluates only its first child, so it queues only that child; subclasses
        /// that read more children override both methods.
        /// </summary>
        internal virtual void prepareEvaluateTree(EvaluateContext ev)
        {
            if (Children.Count > 0)
                ev.prepareStack.Push(Children[0]);
        }
        internal virtual EvaluatorValue evaluateTree(EvaluateContext ev, int level)
        {
            // A node with no children evaluates to a Bool with no value.
            return (Children.Count > 0) ? Children[0].getEvaluateTree(ev, ev.onlyType, ev.row, checkLevel(level)) : new EvaluatorValue(EvaluatorValueType.Bool, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static int checkLevel(int level)
        {
	        // Each nesting step adds one to the level. More than 4000 levels raises "Expression is
	        // too complex".
	        if (level > 4000) throw new ApplicationException("Expression is too complex");
	        return unchecked(level + 1);
        }
        public static EvaluatorValue GetReturnedValue(EvaluatorValueType type, object value = null)
        {
            return new EvaluatorValue(type, value);
        }

        /// <summary>
        /// Looks through at most 20 ancestors for the nearest FunctionNode and returns null if it
        /// reaches the root or the limit first.
        /// </summary>
        private FunctionNode GetFunctionNode()
        {
            var node = this;
            for (var i = 0; i < 20; i++)
            {
                if (node.Parent is FunctionNode res)
                {
                    return res;
                }
                node = node.Parent;
                if (node == null)
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Holds one evaluation's inputs and caches: prepared maps nodes to finished results, and
        /// the two stacks drive the iterative pass in getEvaluateTree.
        /// </summary>
        internal class EvaluateContext
        {
            public readonly List<Token> tokens;
            public readonly ITaltatiaData data;
            public readonly HashSet<string> computes;
            public readonly IEvaluatorContext context;
            public readonly bool onlyType;
            public readonly int row;

            public readonly Dictionary<AbstractSyntaxTreeNode, EvaluatorValue> prepared = new Dictionary<AbstractSyntaxTreeNode, EvaluatorValue>();
            public readonly Stack<AbstractSyntaxTreeNode> prepareStack = new Stack<AbstractSyntaxTreeNode>();
            public readonly Stack<AbstractSyntaxTreeNode> evalStack = new Stack<AbstractSyntaxTreeNode>();

            public EvaluateContext(List<Token> tokens, ITaltatiaData data, HashSet<string> computes, IEvaluatorContext context, bool onlyType, int row)
            {
                this.tokens = tokens;
                this.data = data;
                this.computes = computes;
                this.context = context;
                this.onlyType = onlyType;
                this.row = row;
            }

            public EvaluateContext(EvaluateContext ev, bool onlyType, int row)
                : this(ev.tokens, ev.data, ev.computes, ev.context, onlyType, row)
            {
                // Results that hold only types do not depend on the row, so a type-only context
                // starts from a Clone of the prepared results of the one it derives from. A value
                // context starts empty.
                if (onlyType)
                {
                    prepared = ev.prepared.Clone();
                }
            }
        }
    }
    
    public struct PropertyItem
    {
        public readonly string Text;
        public readonly string NodePropertyItem;
        public readonly string Type;

        public PropertyItem(string text, string nodePropertyItem, string type)
        {
            this.Text = text;
            this.NodePropertyItem = nodePropertyItem;
            this.Type = type;
        }
    }
}
