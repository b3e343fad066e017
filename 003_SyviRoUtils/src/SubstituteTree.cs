using System;
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// A set of find/replace pairs applied in one left-to-right pass: at each position the longest
    /// matching find is replaced, and the replacement is not scanned again. Pairs come from a text
    /// "find|replace|find|replace|" split on the splitter character. The separator given to
    /// Substitute(pairs, separator) is the splitter as its last character, optionally preceded by
    /// flags: '-' ignores case, '*' ignores ASCII case, '+' ignores ASCII case and leaves quoted
    /// strings ('...') untouched.
    /// </summary>
    public class SubstituteTree : ITranslateString
    {
        private sealed class Node
        {
            public Dictionary<char, Node> Next;
            public string Find;
            public string Replace;
        }

        private readonly Node root = new Node();
        private readonly List<string> order = new List<string>();
        private char splitter = '|';
        private CaseCompareEnum ignoreCase;
        private bool skipStrings;
        private bool lastQuoteIsNotString;
        private bool noLeftChars;

        public char Splitter => splitter;
        public CaseCompareEnum IgnoreCase => ignoreCase;
        public bool SkipStrings => skipStrings;
        public bool LastQuoteIsNotString => lastQuoteIsNotString;
        /// <summary>
        /// A find matches only where the character before it is not a letter, digit or '_'.
        /// </summary>
        public bool NoLeftChars => noLeftChars;
        public int Count => order.Count;

        public SubstituteTree(char splitter, CaseCompareEnum ignoreCase, bool skipStrings, bool lastQuoteIsNotString, bool noLeftChars = false)
        {
            this.splitter = splitter;
            this.ignoreCase = ignoreCase;
            this.skipStrings = skipStrings;
            this.lastQuoteIsNotString = lastQuoteIsNotString;
            this.noLeftChars = noLeftChars;
        }

        public SubstituteTree(char splitter, CaseCompareEnum ignoreCase, bool skipStrings) : this(splitter, ignoreCase, skipStrings, false)
        {
        }

        public SubstituteTree(string splitter, bool ignoreCase, bool skipStrings) : this(string.IsNullOrEmpty(splitter) ? '|' : splitter[^1], ignoreCase ? CaseCompareEnum.IgnoreCaseInvariant : CaseCompareEnum.CaseSensitive, skipStrings)
        {
        }

        public SubstituteTree(string splitter, bool ignoreCase) : this(splitter, ignoreCase, false)
        {
        }

        public SubstituteTree(string splitter) : this(splitter, false, false)
        {
        }

        [Obsolete("Use another ctor")]
        public SubstituteTree()
        {
        }

        /// <summary>
        /// An empty tree with the same options; derived trees return their own type.
        /// </summary>
        protected virtual object getNew() => new SubstituteTree(splitter, ignoreCase, skipStrings, lastQuoteIsNotString, noLeftChars);

        private char fold(char c) => ignoreCase switch
        {
            CaseCompareEnum.CaseSensitive => c,
            CaseCompareEnum.IgnoreCaseAscii => c >= 'A' && c <= 'Z' ? (char)(c + 32) : c,
            _ => char.ToLowerInvariant(c),
        };

        private Node getNode(string find, bool create)
        {
            Node node = root;
            foreach (char c in find)
            {
                char k = fold(c);
                if (node.Next == null || !node.Next.TryGetValue(k, out Node next))
                {
                    if (!create) return null;
                    next = new Node();
                    (node.Next ??= new Dictionary<char, Node>())[k] = next;
                }
                node = next;
            }
            return node;
        }

        /// <summary>
        /// Adds a pair; a find already present keeps its first replacement. An empty find is
        /// ignored.
        /// </summary>
        public void AddPair(string find, string replace)
        {
            if (string.IsNullOrEmpty(find)) return;
            Node node = getNode(find, true);
            if (node.Find != null) return;
            node.Find = find;
            node.Replace = replace ?? string.Empty;
            order.Add(find);
        }

        /// <summary>
        /// Adds a pair ahead of the others: a find already present gets this replacement.
        /// </summary>
        public void AddPairToFirst(string find, string replace)
        {
            if (string.IsNullOrEmpty(find)) return;
            Node node = getNode(find, true);
            if (node.Find == null) order.Insert(0, find);
            else
            {
                order.Remove(node.Find);
                order.Insert(0, find);
            }
            node.Find = find;
            node.Replace = replace ?? string.Empty;
        }

        /// <summary>
        /// The pairs in their order.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Pairs
        {
            get
            {
                foreach (string find in order)
                {
                    Node node = getNode(find, false);
                    yield return new KeyValuePair<string, string>(node.Find, node.Replace);
                }
            }
        }

        /// <summary>
        /// Builds a tree of type T from "find|replace|..." pairs; see the class remarks for the
        /// separator.
        /// </summary>
        public static T Substitute<T>(string pairs, string separator) where T : SubstituteTree
        {
            if (string.IsNullOrEmpty(separator)) separator = "|";
            char split = separator[^1];
            CaseCompareEnum cc = CaseCompareEnum.CaseSensitive;
            bool skip = false;
            for (int i = 0; i < separator.Length - 1; i++)
            {
                switch (separator[i])
                {
                    case '-': cc = CaseCompareEnum.IgnoreCaseInvariant; break;
                    case '*': cc = CaseCompareEnum.IgnoreCaseAscii; break;
                    case '+': cc = CaseCompareEnum.IgnoreCaseAscii; skip = true; break;
                }
            }
            var tree = (T)Activator.CreateInstance(typeof(T), split, cc, skip, false, false);
            if (!string.IsNullOrEmpty(pairs))
            {
                string[] parts = pairs.Split(split);
                for (int i = 0; i + 1 < parts.Length; i += 2)
                    tree.AddPair(parts[i], parts[i + 1]);
            }
            return tree;
        }

        /// <summary>
        /// A copy of vcem whose replacements have been run through cim.
        /// </summary>
        public static SubstituteTree SubstituteValues(SubstituteTree vcem, SubstituteTree cim)
        {
            var res = (SubstituteTree)vcem.getNew();
            foreach (var p in vcem.Pairs)
                res.AddPair(p.Key, Substitute(p.Value, cim));
            return res;
        }

        /// <summary>
        /// The pairs of e1 followed by those of e2 (e1 wins on a find present in both), with the
        /// options of e1.
        /// </summary>
        public static SubstituteTree operator +(SubstituteTree e1, SubstituteTree e2)
        {
            var res = (SubstituteTree)e1.getNew();
            foreach (var p in e1.Pairs) res.AddPair(p.Key, p.Value);
            foreach (var p in e2.Pairs) res.AddPair(p.Key, p.Value);
            return res;
        }

        /// <summary>
        /// Applies the tree to text in one pass; null text gives null, a null or empty tree
        /// gives text unchanged.
        /// </summary>
        public static string Substitute(string text, SubstituteTree tree)
        {
            if (string.IsNullOrEmpty(text) || tree == null || tree.order.Count == 0) return text;
            StringBuilder sb = null;
            int copied = 0;
            int i = 0;
            while (i < text.Length)
            {
                Node match = null;
                if (!tree.noLeftChars || i == 0 || !(char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_'))
                {
                    Node node = tree.root;
                    for (int j = i; j < text.Length && node.Next != null; j++)
                    {
                        if (!node.Next.TryGetValue(tree.fold(text[j]), out node)) break;
                        if (node.Find != null) match = node;
                    }
                }
                if (match != null)
                {
                    sb ??= new StringBuilder(text.Length + 16);
                    sb.Append(text, copied, i - copied).Append(match.Replace);
                    i += match.Find.Length;
                    copied = i;
                    continue;
                }
                if (tree.skipStrings && text[i] == '\'')
                {
                    int end = i + 1;
                    while (true)
                    {
                        end = text.IndexOf('\'', end);
                        if (end < 0 || end + 1 >= text.Length || text[end + 1] != '\'') break;
                        end += 2;
                    }
                    if (end >= 0) { i = end + 1; continue; }
                    if (!tree.lastQuoteIsNotString) { i = text.Length; continue; }
                }
                i++;
            }
            if (sb == null) return text;
            sb.Append(text, copied, text.Length - copied);
            return sb.ToString();
        }

        public string Translate(string vcem) => Substitute(vcem, this);

        public ITranslateString CopyTranslationObject()
        {
            var res = (SubstituteTree)getNew();
            foreach (var p in Pairs) res.AddPair(p.Key, p.Value);
            return res;
        }
    }
}
