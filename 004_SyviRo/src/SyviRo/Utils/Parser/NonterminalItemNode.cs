/*
 * Defines a NonterminalNode subtype with no behaviour of its own; its Clone override makes copied
 * trees keep the NonterminalItemNode type for this node.
 */
using SyviRo.Utils.Properties;

namespace SyviRo.Utils.Parser
{
public class NonterminalItemNode : NonterminalNode
{
    public NonterminalItemNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule)
            : base(text, parent, rule)
    { }

    public NonterminalItemNode(NonterminalItemNode nonterminalItemNode, AbstractSyntaxTreeNode parent)
            : base(nonterminalItemNode, parent)
    { }

    public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
    {
        NonterminalItemNode node = new NonterminalItemNode(this, newParent);
        return node;
    }
}
}
