/*
 * Two- and three-key maps built by nesting standard dictionaries. The first key selects an inner
 * dictionary, which the setters and Add create on the first write for that key, and the remaining
 * keys are resolved inside it. The three-key type nests the two-key type, so each of its
 * operations delegates one level down. Remove drops an outer entry once its inner map becomes
 * empty. Reads through the indexers throw for missing keys, while the TryGetValue variants return
 * false.
 */
using System.Collections.Generic;


namespace SyviRo.Utils
{
    public class Dictionary<TKey1, TKey2, TValue> : System.Collections.Generic.Dictionary<TKey1, System.Collections.Generic.Dictionary<TKey2, TValue>>, IDictionary<TKey1, TKey2, TValue>
    {
        public Dictionary()
        {
        }

        public Dictionary(int capacity) : base(capacity)
        {
        }

        public Dictionary<TKey1, TKey2, TValue> Clone()
        {
            int minCount = this.Count;
            // The capacity follows the current outer count but is raised to 1, so cloning an empty
            // map still requests a capacity of 1.
            if (minCount <= 0) minCount = 1;
            Dictionary<TKey1, TKey2, TValue> newDict = new Dictionary<TKey1, TKey2, TValue>(minCount);
            // The outer map is new. Each inner dictionary is passed to PBArrayExtensions.Clone,
            // and the result is added under the same key.
            foreach (var kvp in this)
                newDict.Add(kvp.Key, PBArrayExtensions.Clone(kvp.Value));
            return newDict;
        }

        /// <summary>
        /// The getter indexes both levels directly, so a missing key1 or key2 throws
        /// KeyNotFoundException. The setter creates the inner map for a new key1, then adds or
        /// overwrites key2.
        /// </summary>
        public new TValue this[TKey1 key1, TKey2 key2]
        {
            get => base[key1][key2];
            set
            {
                Dictionary<TKey2, TValue>? dict;
                if (!base.TryGetValue(key1, out dict))
                {
                    dict = new Dictionary<TKey2, TValue>();
                    base.Add(key1, dict);
                }
                dict[key2] = value;
            }
        }

        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            Dictionary<TKey2, TValue>? dict;
            if (!base.TryGetValue(key1, out dict))
            {
                dict = new Dictionary<TKey2, TValue>();
                base.Add(key1, dict);
            }
            // Unlike the indexer setter, this throws ArgumentException when key2 already exists
            // under key1.
            dict.Add(key2, value);
        }

        public bool ContainsKey(TKey1 key1, TKey2 key2)
        {
            Dictionary<TKey2, TValue>? dict;
            // The && skips the inner lookup when key1 has no inner map.
            return base.TryGetValue(key1, out dict) && dict.ContainsKey(key2);
        }

        public bool Remove(TKey1 key1, TKey2 key2)
        {
            bool ok = false;
            int count = 0;
            Dictionary<TKey2, TValue>? dict;
            if (base.TryGetValue(key1, out dict))
            {
                ok = dict.Remove(key2);
                count = dict.Count;
            }
            // When key1 is absent, count stays 0 and base.Remove finds nothing to remove.
            // Otherwise the outer entry goes only if the inner map is now empty. Example: removing
            // (k, a) from {k: {a: 1}} returns true and also deletes k.
            if (count == 0) base.Remove(key1);
            return ok;
        }

        public bool TryGetValue(TKey1 key1, TKey2 key2, out TValue? value)
        {
            if (base.TryGetValue(key1, out Dictionary<TKey2, TValue>? dict))
                return dict.TryGetValue(key2, out value);
            // Reached only when key1 is absent. When key1 exists, the inner TryGetValue sets the
            // out value.
            value = default(TValue);
            return false;
        }

        public TValue? TryGetValueOrDefault(TKey1 key1, TKey2 key2)
        {
            return (this.TryGetValue(key1, key2, out TValue? value) ? value : default(TValue));
        }

        public TValue? TryGetValueOrDefault(TKey1 key1, TKey2 key2, TValue? defa)
        {
            // defa is returned only when the key pair is missing; a stored value equal to default
            // is still returned as stored.
            return (this.TryGetValue(key1, key2, out TValue? value)) ? value : defa;
        }
    }

    public class Dictionary<TKey1, TKey2, TKey3, TValue> : System.Collections.Generic.Dictionary<TKey1, Dictionary<TKey2, TKey3, TValue>>, IDictionary<TKey1, TKey2, TKey3, TValue>
    {
        public Dictionary()
        {
        }

        public Dictionary(int capacity) : base(capacity)
        {
        }

        public Dictionary<TKey1, TKey2, TKey3, TValue> Clone()
        {
            int minCount = this.Count;
            if (minCount <= 0) minCount = 1;
            Dictionary<TKey1, TKey2, TKey3, TValue> newDict = new Dictionary<TKey1, TKey2, TKey3, TValue>(minCount);
            // Each middle map is copied with the two-key Clone, so cloning recurses one level
            // further.
            foreach (var kvp in this)
                newDict.Add(kvp.Key, kvp.Value.Clone());
            return newDict;
        }

        /// <summary>
        /// Works on a whole innermost dictionary: the getter returns the one stored under key1 and
        /// key2, and the setter replaces it, creating the key1 entry first if needed.
        /// </summary>
        public new System.Collections.Generic.Dictionary<TKey3, TValue> this[TKey1 key1, TKey2 key2]
        {
            get => base[key1][key2];
            set
            {
                Dictionary<TKey2, TKey3, TValue>? dict;
                if (!base.TryGetValue(key1, out dict))
                {
                    dict = new Dictionary<TKey2, TKey3, TValue>();
                    base.Add(key1, dict);
                }
                dict[key2] = value;
            }
        }

        public TValue this[TKey1 key1, TKey2 key2, TKey3 key3]
        {
            get => base[key1][key2][key3];
            set
            {
                Dictionary<TKey2, TKey3, TValue>? dict;
                if (!base.TryGetValue(key1, out dict))
                {
                    dict = new Dictionary<TKey2, TKey3, TValue>();
                    base.Add(key1, dict);
                }
                dict[key2, key3] = value;
            }
        }

        public void Add(TKey1 key1, TKey2 key2, TKey3 key3, TValue value)
        {
            Dictionary<TKey2, TKey3, TValue>? dict;
            if (!base.TryGetValue(key1, out dict))
            {
                dict = new Dictionary<TKey2, TKey3, TValue>();
                base.Add(key1, dict);
            }
            dict.Add(key2, key3, value);
        }

        public bool ContainsKey(TKey1 key1, TKey2 key2)
        {
            Dictionary<TKey2, TKey3, TValue>? dict;
            return base.TryGetValue(key1, out dict) && dict.ContainsKey(key2);
        }

        public bool ContainsKey(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            Dictionary<TKey2, TKey3, TValue>? dict;
            return base.TryGetValue(key1, out dict) && dict.ContainsKey(key2, key3);
        }

        public bool Remove(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            bool ok = false;
            int count = 0;
            Dictionary<TKey2, TKey3, TValue>? dict;
            if (base.TryGetValue(key1, out dict))
            {
                ok = dict.Remove(key2, key3);
                // The middle Remove already drops key2 once its last key3 is gone. So removing the
                // only entry (a, b, c) leaves the middle map empty, and this step then drops a
                // too.
                count = dict.Count;
            }
            if (count == 0) base.Remove(key1);
            return ok;
        }

        public bool TryGetValue(TKey1 key1, TKey2 key2, TKey3 key3, out TValue? value)
        {
            if (base.TryGetValue(key1, out Dictionary<TKey2, TKey3, TValue>? dict))
                return dict.TryGetValue(key2, key3, out value);
            value = default(TValue);
            return false;
        }
    }
}
