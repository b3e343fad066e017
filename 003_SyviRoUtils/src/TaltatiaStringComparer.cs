/*
 * Orders and matches strings using a caller-supplied table of characters and character sequences
 * instead of plain code points. The constructor turns the table into an array indexed by first
 * character, where each slot holds a chain of entries with a cluster number, a position number and
 * an equality group. compare walks both strings entry by entry, deciding first by cluster and
 * keeping the first position difference as a weaker result. Compare can run that walk twice, the
 * first time skipping characters marked invalid for sorting. Equals and GetHashCode look only at
 * equality groups, so strings that Equals matches get the same hash.
 */
using System;
using System.Collections.Generic;

// ReSharper disable TailRecursiveCall

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>TaltatiaStringComparer</c> is also a <c>StringComparer</c> that can compare 2 strings in a special order,
    /// in a way that "char by char" order matters rather than string to string. this is useful in
    /// situations where some special chars should be marked as less of or greater than a typical one like letters or numbers.
    /// This is also possible to tell a char to be ignored if possible and be mentioned as last option.
    /// </summary>
    public class TaltatiaStringComparer : IComparer<string>, IEqualityComparer<string>
    {
        #region Private fields

        /// <summary>
        /// Indexed by a character's code. Each slot heads a chain of the entries that start with
        /// that character, linked through next.
        /// </summary>
        private taltatiaStringChar[] orderedDictionary = null;
        
        // ReSharper disable once InconsistentNaming
        private int maxOrderedDictionary = 0;
        /// <summary>
        /// Set when at least one invalid sort character appears in the table, which makes Compare
        /// run its extra skipping pass.
        /// </summary>
        private readonly bool wasInvalidSortChar = false;

        #endregion

        #region Constructors

        protected TaltatiaStringComparer()
        {
            
        }

        /// <summary>
        /// Each table item is the characters to match followed by one marker character. A null or
        /// empty item starts a new equality group, a one-character item is skipped, and an item
        /// ending in 'b' starts a new cluster. For example, ["a.", "á.", "|b", "ch.", "c."] puts a
        /// and á in cluster 1 at positions 1 and 2. It then puts ch and c in cluster 2 at positions
        /// 3 and 4, chained under 'c' in that order.
        /// </summary>
        public TaltatiaStringComparer(ICollection<string> orderedChars, ICollection<char> invalidSortChars) : this()
        {
            initOrderedDictionary(orderedChars);
            
            int cdx = 1; //when to increase the comparer index of all chars (acdx) in a cluster like æ, ʒ, ᶎ 
            int cdx2 = 1; //when to increase the comparer index of all chars (acdx2) 
            int lastCdx = 0; //the last cdx to check if should be increased or not!
            int equalKey = 0; //the key to consider all chars in the list as the same!
            foreach (string item in orderedChars)
            {
                if (string.IsNullOrEmpty(item))
                {
                    equalKey++;
                    //empty string or null skipped
                    continue;
                }

                int charsCount = item.Length - 1;
                if (charsCount == 0)
                {
                    //1 char only skipped
                    continue;
                }

                if (item[charsCount] == 'b')
                {
                    //ignore children not counted!
                    cdx++;
                    continue;
                }

                // Entries are keyed by their first character only; longer sequences are told apart
                // later through chr.
                int key = item[0];
                taltatiaStringChar taltatiaChar = new taltatiaStringChar()
                {
                    cdx1 = cdx,
                    cdx2 = cdx2,
                    length = charsCount,
                    chr = charsCount == 1 ? null : item.Substring(0, charsCount),
                    charKey = key,
                    equalKey = equalKey,
                };
                
                taltatiaStringChar found = getFromOrderedDictionary(key);
                if (found != null)
                {
                    // If this item opens a new cluster and the existing head came from the cluster
                    // that last added a head, the item is dropped instead of chained.
                    if (cdx != lastCdx && found.cdx1 == lastCdx)
                    {
                        //skip if not the first char of the cluster.
                        continue;
                    }
                    
                    //go to very latest taltatiaChar
                    while (found.next != null)
                        found = found.next;
                    // Later items that share a first character go at the end of the chain, so
                    // items listed earlier in the table are tried first.
                    found.next = taltatiaChar;
                }
                else
                {
                    addToOrderedDictionary(key, taltatiaChar);
                    lastCdx = cdx;
                }
                
                // Position numbers count only entries that were actually stored.
                cdx2++;
            }

            // Only the head entry of each listed character is flagged; characters missing from the
            // table are ignored.
            foreach (char ignoredChar in invalidSortChars)
            {
                int ignoredCharKey = ignoredChar;
                taltatiaStringChar taltatiaChar = getFromOrderedDictionary(ignoredCharKey);
                if (taltatiaChar == null)
                    //char not found so continue till next invalid char
                    continue;
                wasInvalidSortChar = true;
                taltatiaChar.isValidSortChar = false;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sizes the array to one past the largest first-character code in the table. Lookups of
        /// larger codes fall outside it and return null.
        /// </summary>
        private void initOrderedDictionary(ICollection<string> orderedChars)
        {
            //Reset orderedDictionary properties
            foreach (string item in orderedChars)
            {
                if (string.IsNullOrEmpty(item))
                {
                    //empty string or null skipped
                    continue;
                }

                int key = item[0];
                if (key < 0)
                {
                    //invalid char key skipped
                    continue;
                }
                    
                if (maxOrderedDictionary == 0 || maxOrderedDictionary < key)
                    maxOrderedDictionary = key;
            }

            maxOrderedDictionary++;
            orderedDictionary = new taltatiaStringChar[maxOrderedDictionary];
        }

        private void addToOrderedDictionary(int charKey, taltatiaStringChar taltatiaChar)
        {
            orderedDictionary[charKey] = taltatiaChar;
        }

        private taltatiaStringChar getFromOrderedDictionary(int charKey)
        {
            if (charKey >= maxOrderedDictionary)
                return null;
            return orderedDictionary[charKey];
        }

        /// <summary>
        /// Returns ±2 for a difference in cluster, length or unmapped text, ±1 when only position
        /// numbers differ, and 0 when the strings are equal; null sorts first. Once either side
        /// reaches a character with no entry, the rest of both strings from the current indexes is
        /// compared ordinally. The sign of that comparison, scaled to 2, is returned, and any
        /// earlier position result is discarded.
        /// </summary>
        private int compare(string x, string y, bool testIgnoredChars, out bool wasIgnoredChar)
        {
            wasIgnoredChar = false;

            if (x == null)
            {
                if (y == null)
                    //when both x and y are null they are the same!
                    return 0;
                //now x is null so is before y
                return -2;
            }
            
            if (y == null)
            {
                //y is null so is before x
                return 2;
            }

            if (object.Equals(x, y))
                //they are simply the same
                return 0;

            int i = 0; //counter of x chars
            int j = 0; //counter of y chars

            string sx = x;
            string sy = y;
            int xLength = sx.Length;
            int yLength = sy.Length;

            int result = 0;

            taltatiaStringChar xChar;
            taltatiaStringChar yChar;
            while (true)
            {
                xChar = null;
                // Finds the next usable entry in x. When testIgnoredChars is set, it steps over
                // invalid sort characters and records that one was seen.
                while (i < xLength)
                {
                    int xCharKey = sx[i];
                    xChar = getFromOrderedDictionary(xCharKey);
                    if (xChar == null)
                    {
                        int variableDifRes = string.Compare(x.Substring(i), y.Substring(j), StringComparison.Ordinal);
                        if (variableDifRes < 0)
                            variableDifRes = -2;
                        else if (variableDifRes > 0)
                            variableDifRes = 2;
                        return variableDifRes;
                    }

                    if (testIgnoredChars && !xChar.isValidSortChar)
                    {
                        xChar = null;
                        wasIgnoredChar = true;
                        i++;
                        continue;
                    }
                    break;
                }
                

                yChar = null;
                while (j < yLength )
                {
                    int yCharKey = sy[j];
                    yChar = getFromOrderedDictionary(yCharKey);
                    if (yChar == null)
                    {
                        int variableDifRes = string.Compare(x.Substring(i), y.Substring(j), StringComparison.Ordinal);
                        if (variableDifRes < 0)
                            variableDifRes = -2;
                        else if (variableDifRes > 0)
                            variableDifRes = 2;
                        return variableDifRes;
                    }

                    if (testIgnoredChars && !yChar.isValidSortChar)
                    {
                        yChar = null;
                        wasIgnoredChar = true;
                        j++;
                        continue;
                    }
                    break;
                }
                

                // If x runs out first, it sorts before y. If both run out, the first position
                // difference met along the way decides; with the table above, "a" against "á"
                // gives -1.
                if (xChar == null)
                {
                    return yChar == null ? result : -2;
                }

                if (yChar == null)
                {
                    return  2;
                }

                int count = 1;
                int x1;
                int x2;
                // A single one-character entry needs no matching. Otherwise the chain is searched
                // for the first multi-character entry whose text sits at position i, with a
                // one-character entry as the fallback. Listing ch before c therefore makes "ch"
                // match as one unit.
                if (xChar.next == null && xChar.length == 1)
                {
                    x1 = xChar.cdx1;
                    x2 = xChar.cdx2;
                }
                else
                {
                    x1 = -1;
                    x2 = -1;
                    int altX1 = -1;
                    int altX2 = -1;
                    //multiple char keys in one parent char.
                    for (;xChar != null; xChar = xChar.next)
                    {
                        if (xChar.length == 1)
                        {
                            altX1 = xChar.cdx1;
                            altX2 = xChar.cdx2;
                            continue;
                        }
                        int charCount = xChar.length;
                        if (xLength < i + charCount || !x.Substring(i, charCount).EqualsOrdinal(xChar.chr))
                            continue;
                        x1 = xChar.cdx1;
                        x2 = xChar.cdx2;
                        count = xChar.length;
                        break;
                    }

                    if (x1 == -1)
                    {
                        x1 = altX1;
                        x2 = altX2;
                    }

                    // With no matching entry and no fallback, an ordinal comparison of the
                    // remaining text decides.
                    if (x1 == -1 || x2 == -1)
                    {
                        int variableDifRes = string.Compare(x.Substring(i), y.Substring(j), StringComparison.Ordinal);
                        if (variableDifRes < 0)
                            variableDifRes = -2;
                        else if (variableDifRes > 0)
                            variableDifRes = 2;
                        return variableDifRes;
                    }
                }

                int yCount = 1;
                int y1;
                int y2;
                if (yChar.next == null && yChar.length == 1)
                {
                    y1 = yChar.cdx1;
                    y2 = yChar.cdx2;
                }
                else
                {
                    y1 = -1;
                    y2 = -1;
                    int altY1 = -1;
                    int altY2 = -1;
                    //multiple char keys in one parent char.
                    for (; yChar != null; yChar = yChar.next)
                    {
                        if (yChar.length == 1)
                        {
                            altY1 = yChar.cdx1;
                            altY2 = yChar.cdx2;
                            continue;
                        }
                        int charCount = yChar.length;
                        if (yLength < j + charCount || !y.Substring(j, charCount).EqualsOrdinal(yChar.chr))
                            continue;
                        y1 = yChar.cdx1;
                        y2 = yChar.cdx2;
                        yCount = yChar.length;
                        break;
                    }

                    if (y1 == -1)
                    {
                        y1 = altY1;
                        y2 = altY2;
                    }

                    if (y1 == -1 || y2 == -1)
                    {
                        int variableDifRes = string.Compare(x.Substring(i), y.Substring(j), StringComparison.Ordinal);
                        if (variableDifRes < 0)
                            variableDifRes = -2;
                        else if (variableDifRes > 0)
                            variableDifRes = 2;
                        return variableDifRes;
                    }
                }
                
                // A difference in cluster numbers decides at once. Position numbers only set the
                // weaker result, and only the first time they differ.
                if (x1 < y1)
                    return -2;
                if (x1 > y1)
                    return 2;
                if (result == 0)
                {
                    if (x2 < y2)
                        result = -1;
                    if (x2 > y2)
                        result = 1;
                }
                
                // Each index advances by the length matched in its own string.
                i += count;
                j += yCount;
            }
        }

        #endregion

        #region IComparer implementation

        /// <summary>
        /// When the table has invalid sort characters, a first pass skips them. Its result stands
        /// unless it is 0 after skipping something, in which case a full pass over every character
        /// breaks the tie. For example, with '-' marked invalid, "ab" and "a-b" tie on the first
        /// pass and are then ordered by the second.
        /// </summary>
        public int Compare(string x, string y)
        {
            bool wasIgnoredChar;
            if (wasInvalidSortChar)
            {
                int invalidSortCompare = compare(x, y, true, out wasIgnoredChar);
                if (invalidSortCompare != 0 || !wasIgnoredChar) return invalidSortCompare;
            }
            return compare(x, y, false, out wasIgnoredChar);
        }

        #endregion

        #region IEqualsComparer implementation

        public bool Equals(string x, string y)
        {
            if (x == null)
            {
                if (y == null)
                    //both null!
                    return true;
                    
                //x is null & y is not!
                return false;
            }
            
            if (y == null)
            {
                //y is null & x is not!
                return false;
            }
            
            // An ordinal match counts as equal before the equalKey check.
            if (x.EqualsOrdinal(y))
                return true;

            // Strings of different lengths cannot be equal here, because characters are matched
            // one position at a time and multi-character entries play no part.
            if (x.Length != y.Length)
                return false;

            string sx = x;
            string sy = y;
            int xyLength = sx.Length;
            for (int i = 0; i < xyLength; i++)
            {
                int xCharKey = sx[i];
                int yCharKey = sy[i];

                taltatiaStringChar xChar = getFromOrderedDictionary(xCharKey);
                taltatiaStringChar yChar = getFromOrderedDictionary(yCharKey);
                    
                // Positions where either char has no entry must hold the same char.
                if (xChar != null && yChar != null)
                {
                    // Characters in the same equality group, meaning between the same pair of
                    // empty table items, count as equal. For example, the table ["a.", "A.", "",
                    // "b."] puts a and A in group 0 and b in group 1, so "ab" equals "Ab".
                    if (xChar.equalKey != yChar.equalKey)
                        return false;
                }
                else if (xCharKey != yCharKey)
                    return false;
            }

            return true;
        }

        #endregion

        #region IEqualityComparer implementation

        public int GetHashCode(string obj)
        {
            // Null maps to -1 and empty text to 0. Every other result is non-negative, because the
            // shifted part keeps only 31 bits and the values mixed in are small.
            if (obj == null)
            {
                //null maximum hashcode
                return -1;
            }

            if (string.IsNullOrEmpty(obj))
            {
                //empty text minimum hashcode
                return 0;
            }

            string targetString = obj;
            int count = targetString.Length;
            int hash = 0;
            
            for (int i = 0; i < count; i++)
            {
                int key = targetString[i];
                taltatiaStringChar taltatiaChar = getFromOrderedDictionary(key);
                if (taltatiaChar != null)
                    key = taltatiaChar.equalKey;
                
                // Rotates the hash left by seven bits within 31 bits, then mixes in the
                // character's equality group, or its code when it has no entry. For example,
                // unmapped "ab" gives 97, then (97 << 7) ^ 98 = 12514.
                int temp = (hash & 0x7F000000) >> 24;
                hash = (hash & 0x00FFFFFF) << 7;
                hash ^= temp;
                hash ^= key;
            }

            return hash;
        }

        #endregion

        #region taltatiaStringChar

        /// <summary>
        /// One table entry. cdx1 is its cluster and cdx2 its position in the table. length and chr
        /// hold its characters, with chr null for a single character. charKey is its first
        /// character, equalKey its equality group, and next the following entry with the same first
        /// character.
        /// </summary>
        internal class taltatiaStringChar
        {
            internal int cdx1;
            internal int cdx2;
            internal int length;
            internal string chr;
            internal taltatiaStringChar next;
            internal int charKey;
            internal int equalKey;
            internal bool isValidSortChar = true;

            public override string ToString()
            {
                return length == 1 ? ((char) charKey).ToString() : chr;
            }
        }
        #endregion
    }   
}
