/*
 * Turns an expression string into an abstract syntax tree, driven by a grammar loaded from XML.
 * BuildTree first applies two character-substitution tables, scans the text into tokens and looks
 * the token key up in a tree cache. On a miss it parses with an explicit-stack backtracking parser
 * against the logical expression rule, and retries with the arithmetic rule when tokens are left
 * over. A fixed sequence of tree passes then flattens helper nonterminals and lets each node type
 * arrange its own children, and the finished tree is stored in the cache. The token stream,
 * current token index and all work stacks are instance state, so parsing runs one at a time under
 * padlock, while the cache is guarded by its own lock. Recursive counterparts of the parser and of
 * several passes sit alongside the stack-based ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;

namespace SyviRo.Utils.Parser {
    /// <summary>
    /// Holds mutable per-parse state (token stream, current index, several stacks) in instance
    /// fields, so the parse and every pass after it share that state through BuildTree rather than
    /// through parameters.
    /// </summary>
    public sealed class Parser {
        #region Fields

        /// <summary>
        /// Handed to every node made by AbstractSyntaxTreeNode.CreateNode, so each created node
        /// receives this evaluator.
        /// </summary>
        private readonly IFunctionEvaluator functionEvaluator;

        /// <summary>
        /// Token list of the parse in progress; the Between, Like and binary-operator passes also
        /// read it after parsing, so it must still be the list of the same expression when those
        /// passes run.
        /// </summary>
        private List<Token> tokenStream;
        /// <summary>
        /// Keyed by Scanner.ToKey of the token list. A hit returns the very same tree instance to
        /// every caller whose expression scans to that key.
        /// </summary>
        private readonly Dictionary<string, AbstractSyntaxTreeNode> dicTreeNodeCache = new Dictionary<string, AbstractSyntaxTreeNode>();
        /// <summary>
        /// Serialises whole parses, because tokenStream, currentTokenIndex and the stacks are
        /// shared instance fields that a second parse would overwrite.
        /// </summary>
        private readonly Lock padlock = new Lock();

        /// <summary>
        /// Index into tokenStream; it may equal tokenStream.Count, which IsOnEnd treats as past the
        /// last token.
        /// </summary>
        private int currentTokenIndex;
        private readonly Grammar grammar;

        /// <summary>
        /// Substitution table built once at type initialisation through
        /// StringExtensions.Substitute; BuildTree applies it only to expressions that contain
        /// "char(", so other input skips the substitution.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly StringExtensions.SubstituteTreeElement unchar = StringExtensions.Substitute("'+char(39)+'|''|'+char(34)+'|\"|'+char(37)+'|%|'+char(33)+'|!|'+char(36)+'|$|'+char(64)+'|@|'+char(58)+'|:|'+char(61)+'|=|'+char(59)+'|;|'+char(92)+'|\\|'+char(39)|'''|'+char(34)|\"'|'+char(37)|%'|'+char(33)|!'|'+char(36)|$'|'+char(64)|@'|'+char(58)|:'|'+char(61)|='|'+char(59)|;'|'+char(92)|\\'|char(39)+'|'''|char(34)+'|'\"|char(37)+'|'%|char(33)+'|'!|char(36)+'|'$|char(64)+'|'@|char(58)+'|':|char(61)+'|'=|char(59)+'|';|char(92)+'|'\\|char(39)+|''''+|char(34)+|'\"'+|char(37)+|'%'+|char(33)+|'!'+|char(36)+|'$'+|char(64)+|'@'+|char(58)+|':'+|char(61)+|'='+|char(59)+|';'+|char(92)+|'\\'+|'+nchar(39)+N'|''|'+nchar(34)+N'|\"|'+nchar(37)+N'|%|'+nchar(33)+N'|!|'+nchar(36)+N'|$|'+nchar(64)+N'|@|'+nchar(58)+N'|:|'+nchar(61)+N'|=|'+nchar(59)+N'|;|'+nchar(92)+N'|\\|'+nchar(39)|'''|'+nchar(34)|\"'|'+nchar(37)|%'|'+nchar(33)|!'|'+nchar(36)|$'|'+nchar(64)|@'|'+nchar(58)|:'|'+nchar(61)|='|'+nchar(59)|;'|'+nchar(92)|\\'|nchar(39)+N'|N'''|nchar(34)+N'|N'\"|nchar(37)+N'|N'%|nchar(33)+N'|N'!|nchar(36)+N'|N'$|nchar(64)+N'|N'@|nchar(58)+N'|N':|nchar(61)+N'|N'=|nchar(59)+N'|N';|nchar(92)+N'|N'\\|nchar(39)+|N''''+|nchar(34)+|N'\"'+|nchar(37)+|N'%'+|nchar(33)+|N'!'+|nchar(36)+|N'$'+|nchar(64)+|N'@'+|nchar(58)+|N':'+|nchar(61)+|N'='+|nchar(59)+|N';'+|nchar(92)+|N'\\'+|", "*|");

        [TaltatiaStaticConstantOK]
        private static readonly StringExtensions.SubstituteTreeElement unchar2 = StringExtensions.Substitute("Replace(/*spec-char*/||/*spec-char*/, '-*ch39*-', char(39))||/*spec-char*/, '-*ch34*-', char(34))||/*spec-char*/, '-*ch37*-', char(37))||/*spec-char*/, '-*ch33*-', char(33))||/*spec-char*/, '-*ch36*-', char(36))||/*spec-char*/, '-*ch64*-', char(64))||/*spec-char*/, '-*ch58*-', char(58))||/*spec-char*/, '-*ch61*-', char(61))||/*spec-char*/, '-*ch59*-', char(59))||/*spec-char*/, '-*ch92*-', char(92))||-*ch39*-|''|-*ch34*-|\"|-*ch37*-|%|-*ch33*-|!|-*ch36*-|$|-*ch64*-|@|-*ch58*-|:|-*ch61*-|=|-*ch59*-|;|-*ch92*-|\\|", "|");

        #endregion Fields

        /// <summary>
        /// Parses the grammar XML from DwEvaluationGrammar.Get on every construction; malformed XML
        /// makes LoadXml throw an XmlException here, before any expression is seen.
        /// </summary>
        public Parser(IFunctionEvaluator functionEvaluator) {
            var doc = new XmlDocument();
            doc.LoadXml(DwEvaluationGrammar.Get());
            grammar = new Grammar(doc);
            this.functionEvaluator = functionEvaluator;
        }

        #region Utils

        /// <summary>
        /// Advances and returns true while a real token follows. From the last token it moves to
        /// Count (past the end) and returns false, and once past the end it stays put. Example with
        /// 3 tokens: index 1 becomes 2 (true), 2 becomes 3 (false), 3 stays 3 (false).
        /// </summary>
        private bool MoveToNextToken() {
            if (currentTokenIndex <= tokenStream.Count - 2) {
                currentTokenIndex++;
                return true;
            } else if (currentTokenIndex == tokenStream.Count - 1) {
                currentTokenIndex++;
                return false;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Takes the dictionary lock, not padlock, so a clear can run while a parse is in progress;
        /// a tree finished after the clear is still added afterwards.
        /// </summary>
        public void ClearTreeCache() {
            lock (dicTreeNodeCache) {
                dicTreeNodeCache.Clear();
            }
        }

        #endregion Utils

        #region Step 1: Tokenization and parsing

        /// <summary>
        /// Public entry that starts from the grammar's starting rule; the cast throws
        /// InvalidCastException if that rule is not a GrammarItemRule.
        /// </summary>
        public void BuildTree(string expression, out AbstractSyntaxTreeNode root, out List<Token> tokens) {
            BuildTree(expression, (GrammarItemRule)grammar.StartingRule, out root, out tokens);
        }

        /// <summary>
        /// Produces the tree and the token list for one expression. Both outputs are set on every
        /// normal return, including cache hits; errors surface as TaltatiaExpressionException apart
        /// from ThreadAbortException and exceptions raised outside the scan step.
        /// </summary>
        private void BuildTree(string expression, GrammarItemRule startingRule, out AbstractSyntaxTreeNode root, out List<Token> tokens) {
            // Null and empty input are rejected with position 0; a whitespace-only string passes
            // through to the scanner.
            if (string.IsNullOrEmpty(expression)) {
                throw new TaltatiaExpressionException("Expression is empty.", expression, 0);
            }

            // Ordinal search is a cheap pre-check so the substitution only runs when its pattern
            // can occur.
            if (expression.IndexOfOrdinal("char(") >= 0)
                expression = expression.Substitute(unchar);
            if (expression.IndexOfOrdinal("/*spec-char*/") >= 0)
                expression = expression.Substitute(unchar2);

            // Scanner errors that are not expression errors are wrapped, so callers only have to
            // handle TaltatiaExpressionException.
            try {
                tokens = Scanner.Scan(expression);
            } catch (TaltatiaExpressionException) {
                throw;
            } catch (ThreadAbortException) {
                throw; // always keep this catch - Without it, a ThreadAbortException thrown in the next clause gets translated to a TaltatiaException
            } catch (Exception e) {
                throw new TaltatiaExpressionException("Invalid expression\r\nError: " + e.Message + "\r\nExpression: " + expression, expression, e);
            }
            // The key comes from the tokens, not the raw text, so two strings that scan to the
            // same key share one cached tree.
            var expressionCacheKey = Scanner.ToKey(tokens);

            // The lookup happens outside padlock, so a cache hit does not wait for another
            // thread's parse.
            lock (dicTreeNodeCache) {
                // try to find the tree in the cache
                if (dicTreeNodeCache.TryGetValue(expressionCacheKey, out var root2)) {
                    root = root2;
                    // Because the tree is shared, every holder of it now sees this latest
                    // expression text.
                    root.expression = expression; // replace the expression in the tree (it can have a slightly different form for which we create a new tree)
                    return;
                }
            }

            // Only null when a caller passes null; the rule is used solely as the root node's
            // rule, since parsing itself starts from LogicalExpressionRule.
            startingRule ??= grammar.StartingRule;

            // Only one parsing at a time to be sure to have the correct instance of the tree for the token indexes used in EvaluateTaltatiaException
            using (padlock.EnterScope()) {
                // Any of these stacks can be left non-empty when an earlier parse threw, so all
                // are cleared before use.
                stackC.Clear();
                caseStack.Clear();
                tempStackOfNodes.Clear();

                // Fresh root per attempt; ParseC attaches nodes beneath it as it creates them.
                root = new AbstractSyntaxTreeNode("Abstract syntax tree", null, startingRule) { expression = expression };
                tokenStream = tokens;
                this.currentTokenIndex = 0;
                // The logical expression rule is tried first; its result is the result of the
                // outermost parser frame.
                ParseResult parseResult = ParseC(root, grammar.LogicalExpressionRule);

                // Both NOACCEPT and EOF count as failure here; the reported position is the
                // original index of the token where parsing stopped, or -1 past the end.
                if (parseResult != ParseResult.ACCEPT) {
                    throw new TaltatiaExpressionException("Invalid expression: " + expression, expression, getCurrentItemIndex());
                }

                // An accepted parse that stopped before the Eof token matched only a prefix, so
                // the whole parse is redone from token 0 on a new root with the arithmetic rule,
                // and the first root is dropped.
                if (tokenStream[currentTokenIndex].TokenType != TokenType.Eof) {
                    // an additional test (if the logical expression fails)

                    root = new AbstractSyntaxTreeNode("Abstract syntax tree", null, startingRule) { expression = expression };
                    tokenStream = tokens;
                    this.currentTokenIndex = 0;
                    parseResult = ParseC(root, grammar.ArithmeticExpressionRule);

                    if (parseResult != ParseResult.ACCEPT) {
                        throw new TaltatiaExpressionException("Invalid Expression: " + expression, expression, getCurrentItemIndex());
                    }
                    // Even the arithmetic rule must consume everything up to Eof; otherwise the
                    // message shows the consumed tokens, an [ERROR] marker and the remaining
                    // tokens, all joined by "|".
                    if (tokenStream[currentTokenIndex].TokenType != TokenType.Eof) // must be end of expression
                    {
                        throw new TaltatiaExpressionException($"Error expression evaluation-nonparsed tokens. The last token:{tokenStream[currentTokenIndex]}\r\n{tokenStream.Take(currentTokenIndex).ToString("|")}[ERROR]{tokenStream.Skip(currentTokenIndex).ToString("|")}", expression, getCurrentItemIndex());
                    }
                }

                // The passes run strictly in this order, each a full traversal reusing stackNodes,
                // and later passes rely on the shapes earlier ones produced. For example, the
                // associativity pass expects binary operators already arranged and freed of
                // single-child nonterminal wrappers between nested operators.
                RemoveEmptyNonterminalsC(root);
                DoRemoveUselessNonterminalsC(root);
                DoArrangeBracketsC(root);
                DoArrangeUnaryOperatorsC(root);
                DoArrangeFunctionsC(root);
                DoArrangeCaseStatementC(root);
                DoArrangeIfConditionC(root);
                DoArrangeBetweenC(root);
                DoArrangeLikeC(root);
                DoArrangeBinaryOperatorsC(root);
                RemoveBinaryOperatorParentUselessNonterminalsC(root);
                DoArrangeAsociativeOperatorsC(root);

                root.SetColumns(); // handling of the children with ColumnName attribute (when there is charindex() before)

                // Two threads can both miss the cache and then parse one after the other under
                // padlock; the second finds the key present, keeps the first tree in the cache,
                // and still returns its own root.
                lock (dicTreeNodeCache) {
                    // save the tree to the cache
                    if (!dicTreeNodeCache.ContainsKey(expressionCacheKey)) dicTreeNodeCache.Add(expressionCacheKey, root);
                }
            }
        }

        /// <summary>
        /// Maps the current token back to its position in the original string for error reports; -1
        /// when the parser is past the last token.
        /// </summary>
        private int getCurrentItemIndex() {
            if (currentTokenIndex < tokenStream.Count) {
                return tokenStream[currentTokenIndex].OriginalIndex;
            } else return -1;
        }

        #region Parser - nonrecursive version

        #region Params

        /// <summary>
        /// One frame of the explicit parse stack, standing in for one call of the recursive
        /// version. LastTokenIndex and LastCountInTempStack are the rollback snapshot, ParentParams
        /// is the frame whose result this one updates when popped, and IndexInParent is its
        /// position among a sequence's elements or a case's alternatives.
        /// </summary>
        private class ParserParams {
            public readonly AbstractSyntaxTreeNode ParentNode;
            public readonly GrammarRule Rule;
            public int LastTokenIndex;
            public int LastCountInTempStack;
            public ParserParams ParentParams;
            /// <summary>
            /// Copied from the RepeatRule; null means repeated items follow each other directly
            /// with no separator token.
            /// </summary>
            public TokenType? Separator;

            /// <summary>
            /// A frame is met twice on the stack: the first time it runs its Parse*C step, which
            /// may push children, and the second time, after those children have popped, its result
            /// is final and it is popped.
            /// </summary>
            public bool IsProcesed;
            public int IndexInParent;
            public bool IsInSequence = false;
            public bool IsInCase = false;
            public bool IsInRepeat = false;
            /// <summary>
            /// Set on the repeat frame once an accepted item has been followed by a consumed
            /// separator, or by nothing when there is no separator; it decides whether a later
            /// failing item still lets the repeat succeed.
            /// </summary>
            public bool IsRepeatOK = false;

            /// <summary>
            /// Defaults to ACCEPT; item, parser-item and repeat frames keep this value until a
            /// child frame overwrites it.
            /// </summary>
            public ParseResult ParseResult = ParseResult.ACCEPT;

            public ParserParams(AbstractSyntaxTreeNode parentNode, GrammarRule rule) {
                ParentNode = parentNode;
                Rule = rule;
            }

            public override string ToString() {
                var ret = Rule.ToString();
                return ret + ", IsInSeq=" + IsInSequence + ", IsInCase=" + IsInCase + ", IsInRepeat=" + IsInRepeat + ", IsProcessed=" + IsProcesed + " (" + ParseResult + ")";
            }
        }

        #endregion

        /// <summary>
        /// Explicit stack of pending and in-progress frames that replaces the call stack of the
        /// recursive parser.
        /// </summary>
        private readonly Stack<ParserParams> stackC = new Stack<ParserParams>();
        /// <summary>
        /// Every node created while parsing is pushed here in creation order, so a failed
        /// alternative is undone by popping down to a saved count and removing each popped node
        /// from its parent's Children.
        /// </summary>
        private readonly Stack<AbstractSyntaxTreeNode> tempStackOfNodes = new Stack<AbstractSyntaxTreeNode>();
        private readonly Stack<AbstractSyntaxTreeNode> parentNodesOfBrackets = new Stack<AbstractSyntaxTreeNode>();
        private readonly Stack<AbstractSyntaxTreeNode> parentNodesOfOperations = new Stack<AbstractSyntaxTreeNode>();
        /// <summary>
        /// One entry per CaseRule being tried; when a case fails while it is the only entry, the
        /// parse throws instead of returning NOACCEPT.
        /// </summary>
        private readonly Stack<CaseRule> caseStack = new Stack<CaseRule>();

        /// <summary>
        /// True once MoveToNextToken has stepped past the last token.
        /// </summary>
        private bool IsOnEnd() {
            return currentTokenIndex >= tokenStream.Count;
        }

        /// <summary>
        /// Runs the frame stack until it is empty. A frame is peeked and, on first sight, processed
        /// by its Parse*C method, which may push child frames. On second sight it is popped, and
        /// its result is combined into its ParentParams according to the IsInRepeat, IsInSequence
        /// and IsInCase flags; that step may push the next repeat item, sequence element or case
        /// alternative. Rollback uses the snapshots saved in the parent frames.
        /// </summary>
        private ParseResult ParseC(AbstractSyntaxTreeNode startNode, GrammarRule startRule) {
            var firstParams = new ParserParams(startNode, startRule);
            stackC.Push(firstParams);

            while (stackC.Count > 0) {
                // Peek rather than pop: the frame must stay under its children until they finish,
                // so their results can be folded into it.
                var parserParams = stackC.Peek();

                // we can process a parserParams only once - only at its first occurrence in the stack
                // sometimes it is necessary to identify children params that cause the parent fails (to process them and then process again the parent, now with known its children states)

                if (!parserParams.IsProcesed) {
                    parserParams.IsProcesed = true;

                    // Any frame reached after the last token fails with EOF, whatever its rule.
                    if (IsOnEnd()) {
                        parserParams.ParseResult = ParseResult.EOF;
                    } else {
                        var rule = parserParams.Rule;

                        if (rule is ItemRule)
                            ParseItemC(parserParams);
                        else if (rule is CaseRule)
                            ParseCaseC(parserParams);
                        else if (rule is SequenceRule)
                            ParseSequenceC(parserParams);
                        else if (rule is RepeatRule)
                            ParseRepeatC(parserParams);
                        else if (rule is ScannerItemRule)
                            ParseScannerItemC(parserParams);
                        else if (rule is ParserItemRule)
                            ParseParserItemC(parserParams);
                        else if (rule is EmptyItemRule)
                            parserParams.ParseResult = ParseResult.ACCEPT;

                        else // never occurs
                            parserParams.ParseResult = ParseResult.NOACCEPT;
                    }
                } else {
                    // rule is processed, the result is known
                    stackC.Pop();

                    // An item of a repeat has finished, so this decides whether the repeat goes
                    // on. Trace with separator ",": item x accepts, the next token is ",", it is
                    // consumed, IsRepeatOK is set and a frame for the next item is pushed. Item y
                    // accepts, the next token is not ",", and the repeat ends with ACCEPT.
                    if (parserParams.IsInRepeat) {
                        var makeChecks = !(parserParams.ParseResult == ParseResult.EOF);

                        // A failing item ends the repeat; it still succeeds if an earlier item
                        // already qualified the repeat through IsRepeatOK, otherwise the repeat
                        // frame fails too.
                        if (parserParams.ParseResult == ParseResult.NOACCEPT) {
                            if (parserParams.ParentParams.IsRepeatOK) {
                                parserParams.ParseResult = ParseResult.ACCEPT;
                                parserParams.ParentParams.ParseResult = ParseResult.ACCEPT;
                                makeChecks = false;
                            } else {
                                parserParams.ParseResult = ParseResult.NOACCEPT;
                                parserParams.ParentParams.ParseResult = ParseResult.NOACCEPT;
                                makeChecks = false;
                            }
                        }

                        // An accepted item that consumed the final token becomes EOF here.
                        if (makeChecks && IsOnEnd()) {
                            parserParams.ParseResult = ParseResult.EOF;
                        }

                        // we are in the repeat rule and the result is recognized as ACCEPT
                        if (makeChecks) {
                            if (parserParams.Separator != null && tokenStream[currentTokenIndex].TokenType == parserParams.Separator) {
                                MoveToNextToken();
                                parserParams.ParentParams.IsRepeatOK = true;
                                makeChecks = true;
                            } else if (parserParams.Separator == null) {
                                parserParams.ParentParams.IsRepeatOK = true;
                                makeChecks = true;
                            } else {
                                // No separator follows, so this item is the last one and the
                                // repeat ends successfully.
                                parserParams.ParseResult = ParseResult.ACCEPT;
                                makeChecks = false;
                            }
                        }

                        if (makeChecks) {
                            // we can process another item of the repeat rule
                            // we will not forget the parent's last parserParams
                            var parserParams2 = new ParserParams(parserParams.ParentNode, parserParams.Rule) { IsInRepeat = true, Separator = parserParams.Separator, ParentParams = parserParams.ParentParams };
                            stackC.Push(parserParams2);
                        }
                    }

                    // Item and parser-item frames have a single child, so their result is simply
                    // that child's result.
                    var parentRule = parserParams.ParentParams?.Rule;
                    if (parentRule is ParserItemRule) {
                        parserParams.ParentParams.ParseResult = parserParams.ParseResult;
                    }

                    if (parentRule is ItemRule) {
                        parserParams.ParentParams.ParseResult = parserParams.ParseResult;
                    }

                    // All alternatives of this case failed; with a single entry left on caseStack
                    // the failure is fatal and throws, otherwise the entry is popped and the
                    // NOACCEPT flows upward.
                    if (parserParams.Rule is CaseRule) {
                        if (parserParams.ParseResult == ParseResult.NOACCEPT) {
                            if (caseStack.Count == 1)   // we are in the last item of the case rule - and the result is NOACCEPT
                            {
                                caseStack.Pop();   // to be cleared in all cases
                                var originalExpression = "null";
                                if (tokenStream != null) originalExpression = tokenStream.ToString("|");
                                throw new TaltatiaExpressionException($"No alternative in the grammar does not match the expression.\r\n{originalExpression}", originalExpression, getCurrentItemIndex());
                            }

                            // we are not in the last item of the case rule
                            else {
                                caseStack.Pop();
                            }
                        }
                    }

                    // After a sequence matches, its optional NextTokens list is a lookahead: the
                    // current token's text must equal one of the entries, and it is not consumed.
                    // Example: with NextTokens {")", ","} and next token "+", the sequence turns
                    // into NOACCEPT and is rolled back.
                    if (parserParams.Rule is SequenceRule rule && parserParams.ParseResult == ParseResult.ACCEPT) {
                        if (rule.NextTokens != null) {
                            if (currentTokenIndex >= tokenStream.Count) {
                                parserParams.ParseResult = ParseResult.NOACCEPT;
                            } else {
                                var accepted = false;
                                for (var i = 0; i < rule.NextTokens.Length; i++) {
                                    if (tokenStream[currentTokenIndex].Text == rule.NextTokens[i]) accepted = true;
                                }
                                if (!accepted) parserParams.ParseResult = ParseResult.NOACCEPT;
                            }

                            if (parserParams.ParseResult == ParseResult.NOACCEPT) // the result of the sequence changed
                            {
                                // Rollback to the sequence's snapshot: nodes created since it
                                // started are detached and the token index is restored.
                                var toRemove = tempStackOfNodes.Count - parserParams.LastCountInTempStack;
                                for (var i = 0; i < toRemove; i++) {
                                    var node = tempStackOfNodes.Pop();
                                    node.Parent.Children.Remove(node);
                                }

                                currentTokenIndex = parserParams.LastTokenIndex;
                                parserParams.ParseResult = ParseResult.NOACCEPT;
                            }
                        }
                    }

                    // A sequence element has finished. If the sequence was still succeeding and
                    // this element failed or hit EOF, the whole sequence is undone to its snapshot
                    // and both frames become NOACCEPT, so an EOF inside a sequence turns into
                    // NOACCEPT.
                    if (parserParams.IsInSequence) {
                        var makeChecks = true;

                        if (parserParams.ParentParams.ParseResult == ParseResult.ACCEPT && (parserParams.ParseResult == ParseResult.NOACCEPT || parserParams.ParseResult == ParseResult.EOF)) {
                            // These checks turn a broken frame or node link into an
                            // ApplicationException that names the missing piece.
                            if (tempStackOfNodes == null) throw new ApplicationException("tempStackOfNodes is null");
                            if (parserParams == null) throw new ApplicationException("parserParams is null");
                            if (parserParams.ParentParams == null) throw new ApplicationException("ParentParams is null");

                            // we must remove parsed children
                            var toRemove = tempStackOfNodes.Count - parserParams.ParentParams.LastCountInTempStack;
                            for (var i = 0; i < toRemove; i++) {
                                var node = tempStackOfNodes.Pop();
                                if (node == null) throw new ApplicationException("node is null");
                                if (node.Parent == null) throw new ApplicationException("node.Parent is null");
                                if (node.Parent.Children == null) throw new ApplicationException("Children is null");
                                node.Parent.Children.Remove(node);
                            }

                            currentTokenIndex = parserParams.ParentParams.LastTokenIndex;
                            parserParams.ParseResult = ParseResult.NOACCEPT;
                            parserParams.ParentParams.ParseResult = parserParams.ParseResult;

                            makeChecks = false; // we will go back in the sequence
                        } else if (parserParams.ParseResult == ParseResult.EOF) {
                            parserParams.ParentParams.ParseResult = parserParams.ParseResult;
                            makeChecks = false;
                        } else if (parserParams.ParseResult == ParseResult.NOACCEPT) {
                            parserParams.ParentParams.ParseResult = parserParams.ParseResult;
                            makeChecks = false;
                        }

                        // The element's result always becomes the sequence's current result, so
                        // the sequence ends up with the result of its last element to finish.
                        parserParams.ParentParams.ParseResult = parserParams.ParseResult;

                        // On success the next element is pushed with IndexInParent + 1; after the
                        // last element nothing is pushed, and the sequence frame itself is popped
                        // next with its final result.
                        if (makeChecks) {
                            var sequenceRule = (SequenceRule)parserParams.ParentParams.Rule;
                            if (parserParams.IndexInParent + 1 < sequenceRule.SequenceRules.Length) {
                                var optionParserParams = new ParserParams(parserParams.ParentNode, sequenceRule.SequenceRules[parserParams.IndexInParent + 1]) { IsInSequence = true, IndexInParent = parserParams.IndexInParent + 1, ParentParams = parserParams.ParentParams };
                                stackC.Push(optionParserParams);
                            }
                        }
                    }

                    // An alternative of a case has finished, and its result becomes the case's
                    // result. ACCEPT stops the search. NOACCEPT detaches nodes created since the
                    // case started and then pushes the next alternative. EOF leaves makeChecks
                    // true as well, so the next alternative is still pushed, but without that node
                    // rollback.
                    if (parserParams.IsInCase) {
                        var makeChecks = true;

                        if (parserParams.ParentParams == null) throw new ApplicationException("parserParams.ParentParams is null");

                        parserParams.ParentParams.ParseResult = parserParams.ParseResult;

                        if (parserParams.ParseResult == ParseResult.ACCEPT) {
                            // this branch succeeded
                            makeChecks = false;
                        } else if (parserParams.ParseResult == ParseResult.NOACCEPT) {
                            // we must remove parsed children
                            var toRemove = tempStackOfNodes.Count - parserParams.ParentParams.LastCountInTempStack;
                            for (var i = 0; i < toRemove; i++) {
                                var node = tempStackOfNodes.Pop();
                                node.Parent.Children.Remove(node);
                            }
                            makeChecks = true;
                        }

                        if (makeChecks) {
                            var caseRule = (CaseRule)parserParams.ParentParams.Rule;
                            // When the last alternative has failed nothing more is pushed, and the
                            // case frame pops with NOACCEPT.
                            if (parserParams.IndexInParent + 1 < caseRule.CaseRules.Length) {
                                var optionParserParams = new ParserParams(parserParams.ParentNode, caseRule.CaseRules[parserParams.IndexInParent + 1]) { IsInCase = true, IndexInParent = parserParams.IndexInParent + 1, ParentParams = parserParams.ParentParams };
                                stackC.Push(optionParserParams);
                            }
                        }
                    }
                }
            }

            // The first frame's result has been written by its children as they popped.
            return firstParams.ParseResult;
        }

        /// <summary>
        /// Creates a node named after the rule, records it for rollback and pushes a child frame
        /// that parses the inner rule beneath that node. The frame's own result is later copied
        /// from that child.
        /// </summary>
        private void ParseItemC(ParserParams parserParams) {
            if (IsOnEnd()) {
                parserParams.ParseResult = ParseResult.EOF;
            } else {
                var rule = (ItemRule)parserParams.Rule;

                var parentNode = parserParams.ParentNode;
                var node = AbstractSyntaxTreeNode.CreateNode(rule.Name, parentNode, rule, functionEvaluator);
                node.TokenIndex = currentTokenIndex;
                tempStackOfNodes.Push(node);

                var innerparserParams = new ParserParams(node, rule.InnerRule) { ParentParams = parserParams };
                stackC.Push(innerparserParams);
            }
        }

        /// <summary>
        /// Saves the rollback snapshot, assumes success, and pushes only the first element; each
        /// later element is pushed by ParseC when the previous one pops with ACCEPT.
        /// </summary>
        private void ParseSequenceC(ParserParams parserParams) {
            if (IsOnEnd()) {
                parserParams.ParseResult = ParseResult.EOF;
            } else {
                parserParams.LastCountInTempStack = tempStackOfNodes.Count;
                parserParams.LastTokenIndex = currentTokenIndex;
                parserParams.ParseResult = ParseResult.ACCEPT;

                var rule = (SequenceRule)parserParams.Rule;

                var parentNode = parserParams.ParentNode;
                var optionParserParams = new ParserParams(parentNode, rule.SequenceRules[0]) { IsInSequence = true, IndexInParent = 0, ParentParams = parserParams };
                stackC.Push(optionParserParams);
            }
        }

        /// <summary>
        /// Unlike the other steps, this has no end-of-input check here; the case is entered on
        /// caseStack and only its first alternative is pushed, with later alternatives pushed by
        /// ParseC on failure.
        /// </summary>
        private void ParseCaseC(ParserParams parserParams) {
            var rule = (CaseRule)parserParams.Rule;
            caseStack.Push(rule);

            parserParams.LastCountInTempStack = tempStackOfNodes.Count;
            parserParams.LastTokenIndex = currentTokenIndex;

            var optionParserParams = new ParserParams(parserParams.ParentNode, rule.CaseRules[0]) { IsInCase = true, IndexInParent = 0, ParentParams = parserParams };
            stackC.Push(optionParserParams);
        }

        /// <summary>
        /// Terminal match: succeeds only when the current token's TokenType equals the rule's. Left
        /// and right bracket tokens become BracketNode, and any other token becomes a node named by
        /// its text. A match consumes one token, and a mismatch creates no node and consumes
        /// nothing.
        /// </summary>
        private void ParseScannerItemC(ParserParams parserParams) {
            if (IsOnEnd()) {
                parserParams.ParseResult = ParseResult.EOF;
            } else {
                var rule = (ScannerItemRule)parserParams.Rule;
                if (tokenStream[currentTokenIndex].TokenType == rule.TokenType) {
                    switch (tokenStream[currentTokenIndex].SpecialType) {
                        case TokenSpecialType.LBracket:
                            var bracketNode = new BracketNode(tokenStream[currentTokenIndex].Text, parserParams.ParentNode, rule) { TokenIndex = currentTokenIndex };
                            tempStackOfNodes.Push(bracketNode);
                            MoveToNextToken();
                            parserParams.ParseResult = ParseResult.ACCEPT;
                            break;
                        case TokenSpecialType.RBracket:
                            var bracketNode2 = new BracketNode(tokenStream[currentTokenIndex].Text, parserParams.ParentNode, rule) { TokenIndex = currentTokenIndex };
                            tempStackOfNodes.Push(bracketNode2);
                            MoveToNextToken();
                            parserParams.ParseResult = ParseResult.ACCEPT;
                            break;
                        default:
                            var node = AbstractSyntaxTreeNode.CreateNode(tokenStream[currentTokenIndex].Text, parserParams.ParentNode, rule, functionEvaluator);
                            node.TokenIndex = currentTokenIndex;
                            tempStackOfNodes.Push(node);
                            MoveToNextToken();
                            parserParams.ParseResult = ParseResult.ACCEPT;
                            break;
                    }
                } else {
                    parserParams.ParseResult = ParseResult.NOACCEPT;
                }
            }
        }

        /// <summary>
        /// An Important parser item gets its own node, and its inner rule parses under it.
        /// Otherwise the inner rule attaches its nodes directly to the current parent, so the rule
        /// leaves no trace in the tree.
        /// </summary>
        private void ParseParserItemC(ParserParams parserParams) {
            if (IsOnEnd()) {
                parserParams.ParseResult = ParseResult.EOF;
            } else {
                var rule = (ParserItemRule)parserParams.Rule;

                var parentNode = parserParams.ParentNode;
                if (rule.Type == GrammarItemRuleSpecialType.Important) {
                    var parserItemNode = AbstractSyntaxTreeNode.CreateNode(rule.Name, parserParams.ParentNode, rule, functionEvaluator);
                    parserItemNode.TokenIndex = currentTokenIndex;
                    tempStackOfNodes.Push(parserItemNode);
                    parentNode = parserItemNode;
                }

                var innerparserParams = new ParserParams(parentNode, rule.ItemRuleToParse) { ParentParams = parserParams };
                stackC.Push(innerparserParams);
            }
        }

        /// <summary>
        /// Pushes only the first item; further items are pushed by ParseC when an item pops, and
        /// they carry the rule's separator.
        /// </summary>
        private void ParseRepeatC(ParserParams parserParams) {
            if (IsOnEnd()) {
                parserParams.ParseResult = ParseResult.EOF;
            } else {
                var rule = (RepeatRule)parserParams.Rule;
                TokenType? separator = rule.ChildrenSeparator;

                var childParserParams = new ParserParams(parserParams.ParentNode, rule.InnerRule) { IsInRepeat = true, Separator = separator, ParentParams = parserParams };
                stackC.Push(childParserParams);
            }
        }

        #endregion

        #region Rekurzivni verze

        /// <summary>
        /// Recursive form of the same parser, where the call stack replaces stackC; it dispatches
        /// on the rule type and returns EOF as soon as the tokens are exhausted.
        /// </summary>
        private ParseResult ParseNextToken(AbstractSyntaxTreeNode parentNode, GrammarRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            var parseResult = ParseResult.ACCEPT;

            if (rule is ItemRule rule2) {
                parseResult = ParseItem(parentNode, rule2);
            } else if (rule is CaseRule rule3) {
                parseResult = ParseCase(parentNode, rule3);
            } else if (rule is SequenceRule rule4) {
                parseResult = ParseSequence(parentNode, rule4);
            } else if (rule is RepeatRule rule5) {
                parseResult = ParseRepeat(parentNode, rule5);
            } else if (rule is ScannerItemRule rule6) {
                parseResult = ParseScannerItem(parentNode, rule6);
            } else if (rule is ParserItemRule rule7) {
                parseResult = ParseParserItem(parentNode, rule7);
            } else if (rule is EmptyItemRule) {
                parseResult = ParseResult.ACCEPT; // handling of the empty rule
            } else // never occurs
            {
                parseResult = ParseResult.NOACCEPT;
            }


            return parseResult;
        }

        /// <summary>
        /// Same as ParseItemC, but the inner result is returned directly instead of being
        /// propagated through a frame.
        /// </summary>
        private ParseResult ParseItem(AbstractSyntaxTreeNode parentNode, ItemRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            var node = AbstractSyntaxTreeNode.CreateNode(rule.Name, parentNode, rule, functionEvaluator);
            node.TokenIndex = currentTokenIndex;
            tempStackOfNodes.Push(node);
            parentNode = node;

            return ParseNextToken(parentNode, rule.InnerRule);
        }

        /// <summary>
        /// Parses the elements in order. The first element that fails or hits EOF rolls the
        /// sequence back to its starting node count and token index, and its result is returned
        /// unchanged, so EOF stays EOF here unlike the stack version.
        /// </summary>
        private ParseResult ParseSequence(AbstractSyntaxTreeNode parentNode, SequenceRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            var oldCountInTempStack = tempStackOfNodes.Count;
            var oldTokenIndex = currentTokenIndex;
            var previousStatus = ParseResult.ACCEPT;

            for (var i = 0; i < rule.SequenceRules.Length; i++) {
                var result = ParseNextToken(parentNode, rule.SequenceRules[i]);
                if (previousStatus == ParseResult.ACCEPT && (result == ParseResult.NOACCEPT || result == ParseResult.EOF)) {
                    // we must remove parsed children
                    var toRemove = tempStackOfNodes.Count - oldCountInTempStack;
                    for (var j = 0; j < toRemove; j++) {
                        var node = tempStackOfNodes.Pop();
                        node.Parent.Children.Remove(node);
                    }
                    currentTokenIndex = oldTokenIndex;

                    return result;
                }

                if (result == ParseResult.EOF)
                    return ParseResult.EOF;
                if (result == ParseResult.NOACCEPT) {
                    return ParseResult.NOACCEPT;
                }

                previousStatus = result;
            }

            var parseResult = ParseResult.ACCEPT;

            // Same lookahead rule as the stack version: the token after the sequence must have
            // text listed in NextTokens, or the sequence is undone.
            if (rule.NextTokens != null) {
                if (currentTokenIndex >= tokenStream.Count) {
                    parseResult = ParseResult.NOACCEPT;
                } else {
                    var accepted = false;
                    for (var i = 0; i < rule.NextTokens.Length; i++) {
                        if (tokenStream[currentTokenIndex].Text == rule.NextTokens[i]) accepted = true;
                    }
                    if (!accepted) parseResult = ParseResult.NOACCEPT;
                }


                if (parseResult == ParseResult.NOACCEPT) {
                    // we must remove parsed children
                    var toRemove = tempStackOfNodes.Count - oldCountInTempStack;
                    for (var j = 0; j < toRemove; j++) {
                        var node = tempStackOfNodes.Pop();
                        node.Parent.Children.Remove(node);
                    }
                    currentTokenIndex = oldTokenIndex;

                    return parseResult;
                }
            }

            return ParseResult.ACCEPT;
        }

        /// <summary>
        /// Tries the alternatives in order and returns on the first ACCEPT. After each NOACCEPT it
        /// detaches the nodes that alternative created, and the token index is left to the failing
        /// sequence to restore.
        /// </summary>
        private ParseResult ParseCase(AbstractSyntaxTreeNode parentNode, CaseRule rule) {
            caseStack.Push(rule);

            var oldCountInTempStack = tempStackOfNodes.Count;

            for (var i = 0; i < rule.CaseRules.Length; i++) {
                var result = ParseNextToken(parentNode, rule.CaseRules[i]);
                if (result == ParseResult.EOF)
                    return ParseResult.EOF;
                if (result == ParseResult.ACCEPT) {
                    caseStack.Pop();
                    return ParseResult.ACCEPT;
                }
                if (result == ParseResult.NOACCEPT) {
                    // we must remove parsed children
                    var toRemove = tempStackOfNodes.Count - oldCountInTempStack;
                    for (var j = 0; j < toRemove; j++) {
                        var node = tempStackOfNodes.Pop();
                        node.Parent.Children.Remove(node);
                    }
                }
            }

            // Every alternative failed; as in the stack version, the failure throws when this is
            // the only case on caseStack.
            if (caseStack.Count == 1) // we are in the last item of the case rule - and the result is NOACCEPT
            {
                caseStack.Pop();   // to be cleared in all cases
                var originalExpression = "null";
                if (tokenStream != null) originalExpression = tokenStream.ToString("|");
                throw new TaltatiaExpressionException($"No alternative in the grammar does not match the expression.\r\n{originalExpression}", originalExpression, getCurrentItemIndex());
            }

            // we are not in the last item of the case rule
            caseStack.Pop();
            return ParseResult.NOACCEPT;
        }

        /// <summary>
        /// Same terminal matching as ParseScannerItemC, returning the result instead of storing it
        /// in a frame.
        /// </summary>
        private ParseResult ParseScannerItem(AbstractSyntaxTreeNode parentNode, ScannerItemRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            if (tokenStream[currentTokenIndex].TokenType == rule.TokenType) {
                switch (tokenStream[currentTokenIndex].SpecialType) {
                    case TokenSpecialType.LBracket:
                        var bracketNode = new BracketNode(tokenStream[currentTokenIndex].Text, parentNode, rule) { TokenIndex = currentTokenIndex };
                        tempStackOfNodes.Push(bracketNode);
                        MoveToNextToken();
                        return ParseResult.ACCEPT;
                    case TokenSpecialType.RBracket:
                        var bracketNode2 = new BracketNode(tokenStream[currentTokenIndex].Text, parentNode, rule) { TokenIndex = currentTokenIndex };
                        tempStackOfNodes.Push(bracketNode2);
                        MoveToNextToken();
                        return ParseResult.ACCEPT;
                    default:
                        var node = AbstractSyntaxTreeNode.CreateNode(tokenStream[currentTokenIndex].Text, parentNode, rule, functionEvaluator);
                        node.TokenIndex = currentTokenIndex;
                        tempStackOfNodes.Push(node);
                        MoveToNextToken();
                        return ParseResult.ACCEPT;
                }
            }
            return ParseResult.NOACCEPT;
        }

        /// <summary>
        /// Same Important-node rule as ParseParserItemC.
        /// </summary>
        private ParseResult ParseParserItem(AbstractSyntaxTreeNode parentNode, ParserItemRule rule) {
            if (currentTokenIndex >= tokenStream.Count) return ParseResult.EOF;

            if (rule.Type == GrammarItemRuleSpecialType.Important) {
                var node = AbstractSyntaxTreeNode.CreateNode(rule.Name, parentNode, rule, functionEvaluator);
                node.TokenIndex = currentTokenIndex;
                tempStackOfNodes.Push(node);
                parentNode = node;
            }

            return ParseNextToken(parentNode, rule.ItemRuleToParse);
        }

        /// <summary>
        /// Loops over items. A failing item ends the loop with ACCEPT only if an earlier item was
        /// followed by a separator, or by anything when there is no separator. An accepted item
        /// that leaves no tokens returns EOF. A missing separator ends the repeat with ACCEPT.
        /// </summary>
        private ParseResult ParseRepeat(AbstractSyntaxTreeNode parentNode, RepeatRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            TokenType? separator = rule.ChildrenSeparator;
            var oneOK = false;

            while (true) {
                var result = ParseInsideRepeat(parentNode, rule);
                if (result == ParseResult.EOF)
                    return ParseResult.EOF;

                if (result == ParseResult.NOACCEPT) {
                    if (oneOK) {
                        return ParseResult.ACCEPT;
                    } else {
                        return ParseResult.NOACCEPT;
                    }
                }

                if (currentTokenIndex >= tokenStream.Count)
                    return ParseResult.EOF;

                if (separator != null && tokenStream[currentTokenIndex].TokenType == separator) {
                    MoveToNextToken();
                    oneOK = true;
                } else if (separator == null) {
                    oneOK = true;
                } else {
                    break;
                }
            }
            return ParseResult.ACCEPT;
        }

        /// <summary>
        /// One repeat item, parsed under the same parent as all its siblings.
        /// </summary>
        private ParseResult ParseInsideRepeat(AbstractSyntaxTreeNode parentNode, RepeatRule rule) {
            if (currentTokenIndex >= tokenStream.Count)
                return ParseResult.EOF;

            return ParseNextToken(parentNode, rule.InnerRule);
        }

        #endregion Recursive version

        #endregion Step 1 Tokenization and parsing

        #region Building the tree of Abstract Syntax Tree

        #region Nonrecursion version

        /// <summary>
        /// Shared work stack for every tree pass; each pass clears it first. Children are pushed in
        /// index order, so the last child is popped first and the tree is walked depth-first from
        /// right to left.
        /// </summary>
        private readonly Stack<AbstractSyntaxTreeNode> stackNodes = new Stack<AbstractSyntaxTreeNode>();

        /// <summary>
        /// Starts at the root's first child only, so a root without children is left as it is.
        /// </summary>
        public void RemoveEmptyNonterminalsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            if (root.Children.Count > 0) {
                stackNodes.Push(root.Children[0]);
            }

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                RemoveEmptyNonterminalsC1(node);
            }
        }

        /// <summary>
        /// Drops non-important nonterminal children that have no terminal or important descendant.
        /// After a removal the node itself is pushed again, because the next child has slid into
        /// the freed index that the loop has already passed. Example: children [A empty, B] → A
        /// removed, the loop ends with Count 1, and B is handled when the node is popped again.
        /// </summary>
        public void RemoveEmptyNonterminalsC1(AbstractSyntaxTreeNode node) {
            for (var i = 0; i < node.Children.Count; i++) {
                if (node.Children[i] is NonterminalNode && !node.Children[i].IsImportant && !HasTerminals(node.Children[i])) // must be indirect, because of a cycle if the node is an important parent
                {
                    node.Children.RemoveAt(i);
                    stackNodes.Push(node);
                } else {
                    stackNodes.Push(node.Children[i]);
                }
            }
        }

        /// <summary>
        /// Two complete traversals: first nested nonterminal chains are collapsed, then
        /// single-terminal wrappers are replaced by their terminal.
        /// </summary>
        public void DoRemoveUselessNonterminalsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoRemoveUselessNonterminalsC1(node);
            }

            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                SolveTerminalsC(node);
            }
        }

        /// <summary>
        /// A node whose only child is a non-important nonterminal takes over that child's children.
        /// They are appended after the child, then the child at index 0 is removed, and the node is
        /// pushed again so a chain collapses step by step. Example: N→M→[a, b] gives [M, a, b] and
        /// then [a, b].
        /// </summary>
        public void DoRemoveUselessNonterminalsC1(AbstractSyntaxTreeNode node) {
            if (node.Children.Count == 1) {
                if (node.Children[0] is NonterminalNode && !node.Children[0].IsImportant) {
                    var newChildren = new AbstractSyntaxTreeNode[node.Children[0].Children.Count];
                    for (var i = 0; i < node.Children[0].Children.Count; i++) {
                        newChildren[i] = node.Children[0].Children[i];
                    }
                    for (var i = 0; i < newChildren.Length; i++) {
                        var child = newChildren[i];
                        child.Parent = node;
                        node.Children.Add(child);
                    }
                    node.Children[0].Children.Clear();

                    node.Children.RemoveAt(0);
                    stackNodes.Push(node);
                }
            }

            for (var i = 0; i < node.Children.Count; i++) {
                stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// A non-important nonterminal holding exactly one non-nonterminal child is replaced by
        /// that child in the same slot of its parent, and the child is then visited. Any other node
        /// just passes its children on.
        /// </summary>
        private void SolveTerminalsC(AbstractSyntaxTreeNode node) {
            if (node.Children.Count == 1 && node is NonterminalNode && !node.IsImportant) {
                var child = node.Children[0];
                if (!(child is NonterminalNode)) {
                    var index = node.Parent.Children.IndexOf(node);
                    if (index > -1) {
                        child.Parent = node.Parent;
                        node.Parent.Children[index] = child;

                        stackNodes.Push(child);
                    }
                }
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Only nodes whose TokenType is LBracket are asked to arrange; right brackets are left to
        /// that step. Children are pushed after Arrange, so the walk continues over the rearranged
        /// children.
        /// </summary>
        public void DoArrangeBracketsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeBracketsC1(node);
            }
        }

        public void DoArrangeBracketsC1(AbstractSyntaxTreeNode node) {
            if (node is BracketNode bracketNode && bracketNode.TokenType == TokenType.LBracket) // we process only left brackets
            {
                bracketNode.Arrange();
                for (var i = 0; i < bracketNode.Children.Count; i++) stackNodes.Push(bracketNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Lets each UnaryOperatorNode arrange itself, then walks the children it has after
        /// arranging.
        /// </summary>
        private void DoArrangeUnaryOperatorsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeUnaryOperatorsC1(node);
            }
        }

        private void DoArrangeUnaryOperatorsC1(AbstractSyntaxTreeNode node) {
            if (node is UnaryOperatorNode unaryOperatorNode) {
                unaryOperatorNode.Arrange();
                for (var i = 0; i < unaryOperatorNode.Children.Count; i++) stackNodes.Push(unaryOperatorNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Lets each FunctionNode arrange itself; as in the other passes, children are read only
        /// after Arrange has run.
        /// </summary>
        private void DoArrangeFunctionsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeFunctionsC1(node);
            }
        }

        private void DoArrangeFunctionsC1(AbstractSyntaxTreeNode node) {
            if (node is FunctionNode functionNode) {
                functionNode.Arrange();
                for (var i = 0; i < functionNode.Children.Count; i++) stackNodes.Push(functionNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Lets each CaseStatementNode arrange itself, then continues into its post-arrangement
        /// children.
        /// </summary>
        private void DoArrangeCaseStatementC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeCaseStatementC1(node);
            }
        }

        private void DoArrangeCaseStatementC1(AbstractSyntaxTreeNode node) {
            if (node is CaseStatementNode caseStatementNode) {
                caseStatementNode.Arrange();
                for (var i = 0; i < caseStatementNode.Children.Count; i++) stackNodes.Push(caseStatementNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Lets each IfConditionNode arrange itself, then continues into its post-arrangement
        /// children.
        /// </summary>
        private void DoArrangeIfConditionC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeIfConditionC1(node);
            }
        }

        private void DoArrangeIfConditionC1(AbstractSyntaxTreeNode node) {
            if (node is IfConditionNode ifConditionNode) {
                ifConditionNode.Arrange();
                for (var i = 0; i < ifConditionNode.Children.Count; i++) stackNodes.Push(ifConditionNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// BetweenNode arranges itself with the token stream as well, so tokenStream must still
        /// hold this expression's tokens when the pass runs.
        /// </summary>
        private void DoArrangeBetweenC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeBetweenC1(node);
            }
        }

        private void DoArrangeBetweenC1(AbstractSyntaxTreeNode node) {
            if (node is BetweenNode betweenNode) {
                betweenNode.Arrange(tokenStream);
                for (var i = 0; i < betweenNode.Children.Count; i++) stackNodes.Push(betweenNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// LikeNode, like BetweenNode, receives the token stream when it arranges.
        /// </summary>
        private void DoArrangeLikeC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeLikeC1(node);
            }
        }

        private void DoArrangeLikeC1(AbstractSyntaxTreeNode node) {
            if (node is LikeNode likeNode) {
                likeNode.Arrange(tokenStream);
                for (var i = 0; i < likeNode.Children.Count; i++) stackNodes.Push(likeNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }


        private void DoArrangeBinaryOperatorsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeBinaryOperatorsC1(node);
            }
        }

        /// <summary>
        /// An already arranged operator is skipped together with its whole subtree. After Arrange
        /// the node must have at least two children; the right child is pushed first so the left
        /// child is visited first.
        /// </summary>
        private void DoArrangeBinaryOperatorsC1(AbstractSyntaxTreeNode node) {
            if (node is BinaryOperatorNode binaryOperatorNode) {
                if (!binaryOperatorNode.IsArranged) {
                    binaryOperatorNode.Arrange(tokenStream);
                    stackNodes.Push(binaryOperatorNode.Children[1]);
                    stackNodes.Push(binaryOperatorNode.Children[0]);
                }
            } else {
                for (var i = 0; i < node.Children.Count; i++) stackNodes.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Removes a nonterminal wrapper that holds exactly one binary operator directly under
        /// another binary operator, so nested operators become direct children of each other.
        /// </summary>
        public void RemoveBinaryOperatorParentUselessNonterminalsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                RemoveBinaryOperatorParentUselessNonterminalsC1(node);
            }
        }

        /// <summary>
        /// The operator is inserted at the wrapper's index and the wrapper is then removed, which
        /// keeps the child order. Example: parent [W, op, X] with W→[B] becomes [B, W, op, X] and
        /// then [B, op, X].
        /// </summary>
        public void RemoveBinaryOperatorParentUselessNonterminalsC1(AbstractSyntaxTreeNode node) {
            if (node is BinaryOperatorNode && node.Parent is NonterminalNode && node.Parent.Children.Count == 1 && node.Parent.Parent is BinaryOperatorNode) {
                var nonterminalParent = node.Parent;
                var parent = nonterminalParent.Parent;
                var index = parent.Children.IndexOf(nonterminalParent);
                parent.Children.Insert(index, node);
                node.Parent = parent;

                parent.Children.Remove(nonterminalParent);
            }

            for (var i = 0; i < node.Children.Count; i++) {
                stackNodes.Push(node.Children[i]);
            }
        }

        private void DoArrangeAsociativeOperatorsC(AbstractSyntaxTreeNode root) {
            stackNodes.Clear();
            stackNodes.Push(root);

            while (stackNodes.Count > 0) {
                var node = stackNodes.Pop();
                DoArrangeAsociativeOperatorsC1(node);
            }
        }

        /// <summary>
        /// ArrangeAsociativeC returns the node whose children the walk continues with, so the
        /// traversal follows the tree as it is after rearrangement, not the node it started from.
        /// </summary>
        private void DoArrangeAsociativeOperatorsC1(AbstractSyntaxTreeNode node) {
            var arrangedNode = node;

            if (node is BinaryOperatorNode binaryOperatorNode) {
                if (!binaryOperatorNode.IsArrangedAsociative) {
                    arrangedNode = binaryOperatorNode.ArrangeAsociativeC();
                }
            }

            foreach (var child in arrangedNode.Children) {
                stackNodes.Push(child);
            }
        }

        #endregion Nonrecursion version

        #region Recursive version

        /// <summary>
        /// Recursive counterpart of the wrapper removal above, with the same insert-then-remove
        /// step.
        /// </summary>
        public void RemoveBinaryOperatorParentUselessNonterminalsR(AbstractSyntaxTreeNode node) {
            if (node is BinaryOperatorNode && node.Parent is NonterminalNode && node.Parent.Children.Count == 1 && node.Parent.Parent is BinaryOperatorNode) {
                var nonterminalParent = node.Parent;
                var parent = nonterminalParent.Parent;
                var index = parent.Children.IndexOf(nonterminalParent);
                parent.Children.Insert(index, node);
                node.Parent = parent;

                parent.Children.Remove(nonterminalParent);
            }

            for (var i = 0; i < node.Children.Count; i++) {
                RemoveBinaryOperatorParentUselessNonterminalsR(node.Children[i]);
            }
        }

        /// <summary>
        /// Like the stack version, begins at the root's first child only.
        /// </summary>
        public void RemoveEmptyNonterminals(AbstractSyntaxTreeNode root) {
            if (root.Children.Count > 0) RemoveEmptyNonterminalsR(root.Children[0]);
        }

        /// <summary>
        /// After a removal the node is scanned again by recursion, covering the child that slid
        /// into the removed index.
        /// </summary>
        public void RemoveEmptyNonterminalsR(AbstractSyntaxTreeNode node) {
            for (var i = 0; i < node.Children.Count; i++) {
                if (node.Children[i] is NonterminalNode && !node.Children[i].IsImportant && !HasTerminals(node.Children[i])) // must be indirect, because of a cycle if the node is an important parent
                {
                    node.Children.RemoveAt(i);
                    RemoveEmptyNonterminalsR(node);
                } else {
                    RemoveEmptyNonterminalsR(node.Children[i]);
                }
            }
        }

        /// <summary>
        /// True as soon as any descendant is a TerminalNode or is marked important; a nonterminal
        /// with no children returns false. Example: X→Y→[] is false, X→Y→[t] is true.
        /// </summary>
        public bool HasTerminals(AbstractSyntaxTreeNode node) {
            var ret = false;
            for (var i = 0; i < node.Children.Count; i++) {
                var child = node.Children[i];
                if (child is TerminalNode || child.IsImportant) {
                    ret = true;
                    break;
                } else {
                    ret = ret || HasTerminals(child);
                }
            }
            return ret;
        }

        /// <summary>
        /// Collapses nonterminal chains first, then replaces single-terminal wrappers, matching the
        /// order used by the stack version.
        /// </summary>
        public void DoRemoveUselessNonterminals(AbstractSyntaxTreeNode root) {
            DoRemoveUselessNonterminalsR(root);
            SolveTerminalsR(root);
        }

        /// <summary>
        /// Same collapse as DoRemoveUselessNonterminalsC1, with the node reprocessed by recursion
        /// instead of a re-push.
        /// </summary>
        public void DoRemoveUselessNonterminalsR(AbstractSyntaxTreeNode node) {
            if (node.Children.Count == 1) {
                if (node.Children[0] is NonterminalNode && !node.Children[0].IsImportant) {
                    // there is a problem for C# if we go thru the Children collection and add a new item =>
                    // System.InvalidOperationException : 'Collection was modified; enumeration operation may not execute.'

                    var newChildren = new AbstractSyntaxTreeNode[node.Children[0].Children.Count];
                    for (var i = 0; i < node.Children[0].Children.Count; i++) {
                        newChildren[i] = node.Children[0].Children[i];
                    }
                    for (var i = 0; i < newChildren.Length; i++) {
                        var child = newChildren[i];
                        child.Parent = node;
                        node.Children.Add(child);
                    }
                    node.Children[0].Children.Clear();

                    node.Children.RemoveAt(0);
                    DoRemoveUselessNonterminalsR(node);
                }
            }

            for (var i = 0; i < node.Children.Count; i++) {
                DoRemoveUselessNonterminalsR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of SolveTerminalsC; the replacing child is visited in place of the
        /// removed wrapper.
        /// </summary>
        private void SolveTerminalsR(AbstractSyntaxTreeNode node) {
            if (node.Children.Count == 1 && node is NonterminalNode && !node.IsImportant) {
                var child = node.Children[0];
                if (!(child is NonterminalNode)) {
                    var index = node.Parent.Children.IndexOf(node);
                    if (index > -1) {
                        child.Parent = node.Parent;
                        node.Parent.Children[index] = child;

                        SolveTerminalsR(child);
                    }
                }
            } else {
                for (var i = 0; i < node.Children.Count; i++) SolveTerminalsR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the unary-operator pass.
        /// </summary>
        private void DoArrangeUnaryOperatorsR(AbstractSyntaxTreeNode node) {
            if (node is UnaryOperatorNode unaryOperatorNode) {
                unaryOperatorNode.Arrange();
                for (var i = 0; i < unaryOperatorNode.Children.Count; i++) DoArrangeUnaryOperatorsR(unaryOperatorNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeUnaryOperatorsR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the if-condition pass.
        /// </summary>
        private void DoArrangeIfConditionR(AbstractSyntaxTreeNode node) {
            if (node is IfConditionNode ifConditionNode) {
                ifConditionNode.Arrange();
                for (var i = 0; i < ifConditionNode.Children.Count; i++) DoArrangeIfConditionR(ifConditionNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeIfConditionR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the between pass; it reads tokenStream in the same way.
        /// </summary>
        private void DoArrangeBetweenR(AbstractSyntaxTreeNode node) {
            if (node is BetweenNode betweenNode) {
                betweenNode.Arrange(tokenStream);
                for (var i = 0; i < betweenNode.Children.Count; i++) DoArrangeBetweenR(betweenNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeBetweenR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the like pass; it reads tokenStream in the same way.
        /// </summary>
        private void DoArrangeLikeR(AbstractSyntaxTreeNode node) {
            if (node is LikeNode likeNode) {
                likeNode.Arrange(tokenStream);
                for (var i = 0; i < likeNode.Children.Count; i++) DoArrangeLikeR(likeNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeLikeR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the case-statement pass.
        /// </summary>
        private void DoArrangeCaseStatementR(AbstractSyntaxTreeNode node) {
            if (node is CaseStatementNode caseStatementNode) {
                caseStatementNode.Arrange();
                for (var i = 0; i < caseStatementNode.Children.Count; i++) DoArrangeCaseStatementR(caseStatementNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeCaseStatementR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the binary-operator pass; it visits the left child and then the right
        /// child of each newly arranged operator.
        /// </summary>
        private void DoArrangeBinaryOperatorsR(AbstractSyntaxTreeNode node) {
            if (node is BinaryOperatorNode binaryOperatorNode) {
                if (!binaryOperatorNode.IsArranged) {
                    binaryOperatorNode.Arrange(tokenStream);
                    DoArrangeBinaryOperatorsR(binaryOperatorNode.Children[0]);
                    DoArrangeBinaryOperatorsR(binaryOperatorNode.Children[1]);
                }
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeBinaryOperatorsR(node.Children[i]);
            }
        }

        /// <summary>
        /// The children are copied before ArangeAsociative runs, so recursion visits the node's
        /// original children even if arranging changes its list; the stack version instead follows
        /// the children of the node that ArrangeAsociativeC returns.
        /// </summary>
        private void DoArrangeAsociativeOperatorsR(AbstractSyntaxTreeNode node) {
            var childrenList = new List<AbstractSyntaxTreeNode>();
            foreach (var child in node.Children) {
                childrenList.Add(child);
            }

            if (node is BinaryOperatorNode binaryOperatorNode) {
                if (!binaryOperatorNode.IsArrangedAsociative) {
                    binaryOperatorNode.ArangeAsociative();
                }
            }

            for (var i = 0; i < childrenList.Count; i++) {
                DoArrangeAsociativeOperatorsR(childrenList[i]);
            }
        }

        /// <summary>
        /// Recursive form of the bracket pass, again arranging only left-bracket nodes.
        /// </summary>
        public void DoArrangeBracketsR(AbstractSyntaxTreeNode node) {
            if (node is BracketNode bracketNode && bracketNode.TokenType == TokenType.LBracket) {
                bracketNode.Arrange();
                for (var i = 0; i < bracketNode.Children.Count; i++) DoArrangeBracketsR(bracketNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeBracketsR(node.Children[i]);
            }
        }

        /// <summary>
        /// Recursive form of the function pass.
        /// </summary>
        private void DoArrangeFunctionsR(AbstractSyntaxTreeNode node) {
            if (node is FunctionNode functionNode) {
                functionNode.Arrange();
                for (var i = 0; i < functionNode.Children.Count; i++) DoArrangeFunctionsR(functionNode.Children[i]);
            } else {
                for (var i = 0; i < node.Children.Count; i++) DoArrangeFunctionsR(node.Children[i]);
            }
        }

        #endregion Recursive version

        #endregion Building the tree of Abstract Syntax Tree
    }
}
