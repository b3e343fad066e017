using System.Collections.Generic;

namespace SyviRo.Utils {

    /// <summary>
    /// A list of <see cref="TaltatiaTreeNode{T}"/> that relays addition to the parent node.
    /// </summary>
    [System.Obsolete]
    public class TaltatiaTreeNodeList<T> : List<TaltatiaTreeNode<T>> {

        /// <summary>Parent node of the list.</summary>
        public TaltatiaTreeNode<T> Parent;

        /// <summary>Initializes a new node list instance.</summary>
        public TaltatiaTreeNodeList(TaltatiaTreeNode<T> Parent) {
            this.Parent = Parent;
        }

        /// <summary>Adds an existing tree node to the list, registering this list's parent as the node's parent.</summary>
        /// <returns>The node that was just added.</returns>
        public TaltatiaTreeNode<T> Add(TaltatiaTreeNode<T> Node) {
            // The node is inserted before Parent is set, so the Parent setter's Contains check
            // sees it and does not add it again.
            base.Add(Node);
            // Setting Parent also removes the node from its previous parent's list.
            Node.Parent = Parent;
            return Node;
        }

        /// <summary>Adds a new tree node with the specified text to the list, registering this list's parent as the node's parent.</summary>
        /// <returns>The node that was just added.</returns>
        public TaltatiaTreeNode<T> Add(string node_text, T Value) {
            // A new node has no parent yet, so the Parent setter only records this list's owner.
            TaltatiaTreeNode<T> node = new TaltatiaTreeNode<T>(node_text, Value);
            base.Add(node);
            node.Parent = Parent;
            return node;
        }

        /// <summary>Adds a new tree node to the list, registering this list's parent as the node's parent.</summary>
        /// <returns>The node that was just added.</returns>
        public TaltatiaTreeNode<T> Add(T Value) {
            // Routes through Add(TaltatiaTreeNode) so the parent link is set the same way.
            return Add(new TaltatiaTreeNode<T>(Value));
        }

        /// <summary>Returns the number of nodes in the list.</summary>
        public override string ToString() {
            return "Count=" + Count;
        }

    }

}
