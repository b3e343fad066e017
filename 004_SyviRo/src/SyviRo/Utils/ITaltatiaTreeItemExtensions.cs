using System;
using System.Collections.Generic;

namespace SyviRo.Utils {
    /// <summary>
    /// Extension methods for <see cref="ITaltatiaTreeItem"/>.
    /// </summary>
    public static class ITaltatiaTreeItemExtensions {

        /// <summary>
        /// Visits every item in the tree (depth-first) and invokes <paramref name="action"/> for each visited item.
        /// </summary>
        /// <param name="root">The root <see cref="ITaltatiaTreeItem"/> passed as the first argument to <paramref name="action"/>.</param>
        /// <param name="action">The action to perform, receiving the root and the current item.</param>
        /// <param name="where">Optional filter predicate. Only items for which the predicate returns <c>true</c> are visited (including their descendants).</param>
        public static void ForEachTreeItem(this ITaltatiaTreeItem root, Action<ITaltatiaTreeItem, ITaltatiaTreeItem> action, Func<ITaltatiaTreeItem, bool>? where = null) {
            // The root is both the fixed first argument and the starting item, so the root itself
            // is passed to action as the first visited item.
            ForEachTreeItem(root, root, action, where);
        }

        /// <summary>
        /// Visits the tree rooted at <paramref name="item"/> (depth-first) and invokes <paramref name="action"/> for each visited item.
        /// </summary>
        /// <param name="root">The root <see cref="ITaltatiaTreeItem"/> passed as the first argument to <paramref name="action"/>.</param>
        /// <param name="item">The starting item of the traversal.</param>
        /// <param name="action">The action to perform, receiving the root and the current item.</param>
        /// <param name="where">Optional filter predicate. Only items for which the predicate returns <c>true</c> are visited (including their descendants).</param>
        public static void ForEachTreeItem(this ITaltatiaTreeItem root, ITaltatiaTreeItem item, Action<ITaltatiaTreeItem, ITaltatiaTreeItem> action, Func<ITaltatiaTreeItem, bool>? where = null) {
            // A rejected item is skipped together with its whole subtree, so a filter cannot reach
            // descendants below a failing parent.
            if (where is null || where(item)) {
                action(root, item);
                // The action runs before the children are fetched, so an action that adds or
                // removes children changes what is visited next.
                item = item.GetFirstChildTreeItem();
                while (item is not null) {
                    ForEachTreeItem(root, item, action, where);
                    // Siblings are walked through GetNextTreeItem, so each step costs whatever the
                    // item's sibling lookup costs.
                    item = item.GetNextTreeItem();
                }
            }
        }

        /// <summary>
        /// Flattens the tree starting at <paramref name="root"/> into a <see cref="List{ITaltatiaTreeItem}"/>.
        /// </summary>
        /// <param name="root">The root <see cref="ITaltatiaTreeItem"/>.</param>
        /// <param name="whereTree">Optional filter predicate controlling which items are traversed.</param>
        /// <returns>A list of all items (optionally filtered) found in the tree.</returns>
        public static List<ITaltatiaTreeItem> TreeToList(this ITaltatiaTreeItem root, Func<ITaltatiaTreeItem, bool>? whereTree = null) {
            List<ITaltatiaTreeItem> ret = [];
            // The filter prunes traversal: a rejected item and all its descendants are left out of
            // the list.
            ForEachTreeItem(root, (r, i) => ret.Add(i), whereTree);
            return ret;
        }

        /// <summary>
        /// Flattens the tree starting at <paramref name="root"/> into a <see cref="List{ITaltatiaTreeItem}"/>, filtering both traversal and inclusion.
        /// </summary>
        /// <param name="root">The root <see cref="ITaltatiaTreeItem"/>.</param>
        /// <param name="whereTree">Predicate controlling which items are descended into during traversal.</param>
        /// <param name="whereAll">Predicate controlling which items are added to the resulting list.</param>
        /// <returns>A list of all items found in the tree that satisfy <paramref name="whereAll"/>.</returns>
        public static List<ITaltatiaTreeItem> TreeToList(this ITaltatiaTreeItem root, Func<ITaltatiaTreeItem, bool> whereTree, Func<ITaltatiaTreeItem, bool>? whereAll) {
            List<ITaltatiaTreeItem> ret = [];
            // whereTree decides which subtrees are entered; whereAll only decides which entered
            // items are added. Example: with whereTree always true and whereAll matching leaves,
            // every leaf is listed.
            ForEachTreeItem(root, (r, i) => {
                // whereAll is invoked without a null check, so passing null throws on the first
                // visited item.
                if (whereAll!(i)) ret.Add(i);
            }, whereTree);
            return ret;
        }

    }

}
