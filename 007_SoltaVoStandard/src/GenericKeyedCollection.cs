/*
 * Wraps KeyedCollection so that each item's key comes from a delegate given at construction rather
 * than from a subclass override. The base class calls GetKeyForItem whenever it stores or indexes
 * an item, so every lookup, whether by key or by item, goes through that one delegate. The
 * item-based members find stored entries by matching key, not by reference.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;

namespace SoltaVo.Standard
{
    public class GenericKeyedCollection<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        /// <summary>
        /// The only public constructor takes this delegate, and the parameterless constructor is
        /// private.
        /// </summary>
        private Func<TItem, TKey> getKeyMethod = null;

        protected override TKey GetKeyForItem(TItem item)
        {
            return this.getKeyMethod(item);
        }

        public TKey GetKey(TItem item)
        {
            return this.getKeyMethod(item);
        }

        public GenericKeyedCollection(Func<TItem, TKey> getKeyMethod)
        {
            this.getKeyMethod = getKeyMethod;
        }

        /// <summary>
        /// Returns the stored item whose key equals the given item's key, which may be a different
        /// instance. It throws when no such key is stored, as the base key indexer does.
        /// </summary>
        public TItem this[TItem item]
        {
            get
            {
                return base[GetKeyForItem(item)];
            }
        }
        #region Private
        private GenericKeyedCollection()
        { }
        #endregion
        public bool ContainsKey(TKey key)
        {
            return base.Contains(key);
        }
        public bool ContainsItem(TItem item)
        {
            return base.Contains(GetKeyForItem(item));
        }

        public bool Contains(TItem item)
        {
            return base.Contains(GetKeyForItem(item));
        }

        /// <summary>
        /// Checks for the key and then indexes, so a present key costs two lookups. item is default
        /// when the key is absent.
        /// </summary>
        public bool TryGetValue(TKey key, out TItem item)
        {
            if (base.Contains(key))
            {
                item = base[key];
                return true;
            }
            item = default;
            return false;
        }

        /// <summary>
        /// Rejects a key that differs from the one the delegate derives, because the base class
        /// always stores the item under the derived key.
        /// </summary>
        public void Add(TKey key, TItem item)
        {
            if (!GetKeyForItem(item).Equals(key))
                throw new ApplicationException(String.Format("Keys not match [{0}] != [{1}]", GetKeyForItem(item), key));

            base.Add(item);
        }

        /// <summary>
        /// Writes the count, then one "key =&gt; item" line per entry in index order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            int count = this.Count;
            str.Append("GenericKeyedCollection Count=");
            str.Append(count);
            str.AppendLine();
            for (int i = 0; i < count; i++)
            {
                str.Append(GetKeyForItem(this[i]).ToString());
                str.Append(" => ");
                str.AppendLine(this[i].ToString());
            }

            return str.ToString();
        }

    }
}
