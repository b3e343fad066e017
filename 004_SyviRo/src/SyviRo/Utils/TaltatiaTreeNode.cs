using System;

namespace SyviRo.Utils {
    /// <summary>
    /// A generic tree node with parent/children navigation and optional disposable-value cleanup.
    /// </summary>
    [Obsolete]
    public class TaltatiaTreeNode<T> : IDisposable, ITaltatiaTreeItem {
        private bool _IsDisposed;

        /// <summary>Order in which child nodes/value are disposed when disposing the tree.</summary>
        private TreeTraversalType _DisposeTraversal = TreeTraversalType.BottomUp;

        /// <summary>Current node's value.</summary>
        private T _value;

        /// <summary>Current node's parent.</summary>
        private TaltatiaTreeNode<T>? _parent;

        /// <summary>This node's children.</summary>
        private TaltatiaTreeNodeList<T> _children;

        /// <summary>True if already disposed.</summary>
        public bool IsDisposed => _IsDisposed;

        #region Properties

        /// <summary>Order in which child nodes/value are disposed when disposing the tree.</summary>
        public TreeTraversalType DisposeTraversal {
            get => this._DisposeTraversal;
            set => this._DisposeTraversal = value;
        }

        /// <summary>Current node's parent.</summary>
        public TaltatiaTreeNode<T>? Parent {
            get => _parent;
            set {
                // The early return for the same parent stops the setter and TaltatiaTreeNodeList.Add
                // from calling each other without end.
                if (value == _parent) return;
                // The node leaves its old parent's list before joining the new one, so it sits in
                // at most one Children list through this setter.
                _parent?.Children.Remove(this);
                // The Contains check keeps the node from being added twice when the setter is
                // reached from TaltatiaTreeNodeList.Add, which has already inserted it.
                _ = value?.Children.Contains(this) == false ? value.Children.Add(this) : null;
                // The field is set last, so while Add runs, _parent still holds the old value and
                // the equality guard does not yet match.
                _parent = value;
            }
        }

        /// <summary>This node's children.</summary>
        public TaltatiaTreeNodeList<T> Children { get => _children; private set => _children = value; }

        /// <summary>Current node's value.</summary>
        public T Value {
            get => _value!;
            set => _value = value!;
        }

        /// <summary>True if this node is collapsed in UI.</summary>
        public bool Collapsed { get; set; }

        /// <summary>Visible text in UI.</summary>
        public string? Text { get; set; }

        /// <summary>The least-derived branch of the tree that includes this node.</summary>
        public TaltatiaTreeNode<T>? Root {
            get {
                TaltatiaTreeNode<T>? rootNode = this;
                while (rootNode.Parent is not null) rootNode = rootNode.Parent;
                return rootNode;
            }
        }

        /// <summary>Depth of this node in the tree.
        /// <list type="table">
        /// <listheader><term>Term</term><description>Description</description></listheader>
        /// <item><term>0</term><description>Root node with no parent.</description></item>
        /// <item><term>1</term><description>Child of root.</description></item>
        /// <item><term>...</term><description></description></item>
        /// </list>
        /// </summary>
        public int Depth {
            get {
                int ret = 0;
                // Counts parent links. Example: root to child to grandchild gives 2 for the
                // grandchild.
                TaltatiaTreeNode<T> p = this;
                while (p.Parent is not null) {
                    p = p.Parent;
                    ret++;
                }
                return ret;
            }
        }

        #endregion

        #region Constructors

        /// <summary>Initializes a new tree instance with the specified value.</summary>
        public TaltatiaTreeNode(T Value) {
            _children = new TaltatiaTreeNodeList<T>(this);
            _value = Value;
        }

        /// <summary>Initializes a new tree instance with a display text and value.</summary>
        public TaltatiaTreeNode(string Text, T Value) {
            this.Text = Text;
            _children = new TaltatiaTreeNodeList<T>(this);
            _value = Value;
        }

        #endregion

        #region Methods

        /// <summary>Disposes this node, its children recursively and the value (if disposable).</summary>
        /// <remarks>See also <see cref="Disposing"/>.</remarks>
        public void Dispose() {
            // A second Dispose is ignored instead of throwing.
            if (_IsDisposed) return;
            OnDisposing();
            // Children are disposed only when this node's value is disposable; with a
            // non-disposable value the subtree is left untouched.
            if (_value is IDisposable value) {
                // BottomUp disposes all children before this node's value, TopDown after it.
                if (DisposeTraversal == TreeTraversalType.BottomUp) {
                    foreach (TaltatiaTreeNode<T> child in Children) child.Dispose();
                }
                value.Dispose();
                if (DisposeTraversal == TreeTraversalType.TopDown) {
                    foreach (TaltatiaTreeNode<T> child in Children) child.Dispose();
                }
            }
            // The flag is set only after the children and value are disposed, so an exception part
            // way leaves the node not marked disposed.
            _IsDisposed = true;
        }

        /// <summary>Occurs just before this instance is disposed.</summary>
        /// <remarks>If the instance contains a disposable <see cref="Value"/> it will also be disposed along with all recursive nodes contained within <see cref="Children"/>.</remarks>
        public event EventHandler? Disposing;

        /// <summary>Event raised when the node is clicked.</summary>
        public event ClickEventHandler? NodeClick;

        /// <summary>Raises the <see cref="Disposing"/> event.</summary>
        protected void OnDisposing() {
            Disposing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raises the <see cref="NodeClick"/> event.</summary>
        protected void OnNodeClick() {
            if (NodeClick is not null) {
                TaltatiaTreeNode<T>? r = this;
                // Builds a backslash-separated path from the root down. Example: root "A", child
                // "B", clicked "C" gives "A\B\C".
                string path = r.Text!;
                while (r.Parent is not null) {
                    r = r.Parent;
                    path = $"{r.Text}\\{path}";
                }
                // Collapsed carries the inverted current state, the state the click is expected to
                // switch to.
                NodeClickedEventArgs e = new () { Collapsed = !Collapsed, NodePath = path };
                NodeClick(this, e);
            }
        }

        /// <summary>Checks whether disposed and throws if so.</summary>
        public void CheckDisposed() {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
        }

        #endregion

        #region ITaltatiaTreeItem implementation

        public LockTreeItemDelegate? LockTreeItem {
            get; set;
        }

        public bool ExpandedTreeItem {
            get => !Collapsed;
            set => Collapsed = !value;
        }

        public ITaltatiaTreeItem? GetFirstChildTreeItem() {
            try {
                // The caller's lock delegate brackets each read; with no delegate set, reads are
                // not locked.
                LockTreeItem?.Invoke(LockTreeItemActionType.EnterReadLock);
                if (Children.Count == 0) return null;
                return Children[0];
            } finally {
                LockTreeItem?.Invoke(LockTreeItemActionType.ExitReadLock);
            }
        }

        public ITaltatiaTreeItem? GetNextTreeItem() {
            try {
                LockTreeItem?.Invoke(LockTreeItemActionType.EnterReadLock);
                if (Parent is null) return null;
                int cnt = Parent.Children.Count;
                // The node finds its own position by scanning the parent's children by reference,
                // so each call is linear in the sibling count.
                for (int i = 0; i < cnt; i++) {
                    if (Parent.Children[i] == this) {
                        // The last sibling has no next item, which ends the sibling loop during
                        // traversal.
                        if ((i + 1) == cnt) return null;
                        return Parent.Children[i + 1];
                    }
                }
                return null;
            } finally {
                LockTreeItem?.Invoke(LockTreeItemActionType.ExitReadLock);
            }
        }

        public string GetTreeItemText() {
            try {
                LockTreeItem?.Invoke(LockTreeItemActionType.EnterReadLock);
                return Text!;
            } finally {
                LockTreeItem?.Invoke(LockTreeItemActionType.ExitReadLock);
            }
        }

        public int GetTreeItemPicture() {
            return 1;
        }

        public object? GetTreeItemObject() {
            return null;
        }

        public long GetTreeItemObjectNumber() {
            return -1;
        }

        public void RefreshTreeChildrens() {
        }

        public bool GetTreeItemEnable() {
            return true;
        }

        #endregion
    }

    /// <summary>Event args for node click event.</summary>
    public class NodeClickedEventArgs : EventArgs {
        public string NodePath { get; set; } = default!;
        public bool Collapsed { get; set; }
    }
}
