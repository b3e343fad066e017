/*
 * Defines the plain inner node of the syntax tree, which relies entirely on AbstractSyntaxTreeNode
 * behaviour. Clone copies the node through the copy constructor and then explicitly sets Parent to
 * the new parent.
 */
using SyviRo.Utils.Properties;

namespace SyviRo.Utils.Parser
{
public class NonterminalNode : AbstractSyntaxTreeNode
{
	public NonterminalNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule) : base(text, parent, rule)
    { }

	public NonterminalNode(NonterminalNode nonterminalNode, AbstractSyntaxTreeNode parent) : 
		    base(nonterminalNode, parent)
	{ }

	public NonterminalNode(string text, AbstractSyntaxTreeNode parent, GrammarItemRule rule, string help, string comment) :
			base(text, parent, rule)
	{ }

	public override AbstractSyntaxTreeNode Clone(AbstractSyntaxTreeNode newParent)
	{
		NonterminalNode node = new NonterminalNode(this, newParent) { Parent = newParent };
        return node;
	}
}
}
