using System;

namespace SyviRo.Utils {

    /// <summary>
    /// Generic tree node, a convenience subclass of <see cref="TaltatiaTreeNode{T}"/>.
    /// </summary>
    [Obsolete]
    public class TaltatiaGenericTree<T> : TaltatiaTreeNode<T> {
        /// <summary>
        /// Both constructors pass through to the base node; the tree is just its root node.
        /// </summary>
        public TaltatiaGenericTree(string RootText, T RootValue) : base(RootText, RootValue) {
        }

        public TaltatiaGenericTree(T RootValue) : base(RootValue) {
        }
    }

}
