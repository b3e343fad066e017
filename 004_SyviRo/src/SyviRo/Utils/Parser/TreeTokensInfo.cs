#pragma warning disable CS8632

using System;
using System.Collections.Generic;

namespace SyviRo.Utils.Parser;

/// <summary>
/// Object used by the expression parser for caching expressions.
/// </summary>
public class TreeTokensInfo
{
    /// <summary>
    /// Tree to compute the result of the expression.
    /// </summary>
    public AbstractSyntaxTreeNode? Tree;

    /// <summary>
    /// List of the tokensof the expression.
    /// </summary>
    public List<Token>? Tokens;

    public TreeTokensInfo(AbstractSyntaxTreeNode tree, List<Token> tokens)
    {
        this.Tree = tree;
        this.Tokens = tokens;
    }
}
