using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// Extensions methods, for easy use of arrays.
    /// </summary>
    public static partial class PBArrayExtensions
    {
        /// <summary>
        /// Returns the element count of any one-based array, or 0 for null, so callers can loop
        /// from 1 to this value without a null check.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int UpperBoundAny(IPBArray? a) => a?.Count ?? 0;
        #region ToString
        /// <summary>
        /// Concatenate items with a limied. The <paramref name="valueSeparator"/> should not be empty.
        /// If <see langword="null"/> <paramref name="nullValue"/> is used for this item, otherwise an empty string is use".
        /// </summary>
        public static String ToString<T>(this IEnumerable<T> collection, string valueSeparator, string? nullValue = "")
        {
            // Joins the items with the separator. A null collection gives an empty string, and an
            // empty separator joins the items with nothing between them.
            var sb = new StringBuilder();
            var first = true;
            if (collection is not null)
            {
                foreach (var val in collection)
                {
                    if (first)
                        first = false;
                    else if (!string.IsNullOrEmpty(valueSeparator))
                        sb.Append(valueSeparator);

                    // A null item adds nullValue in its place, but the separator before it is
                    // still written, so positions are kept: [a, null, b] with "," gives "a,,b".
                    if (val is not null)
                        sb.Append(val.ToString());
                    else if (!string.IsNullOrEmpty(nullValue))
                        sb.Append(nullValue);
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Concatenate items with a comma ','. If <see langword="null"/> an empty string (<see cref="string.Empty"/>) is used".
        /// </summary>
        public static String ToString(this IEnumerable<int> collection, bool clustered)
        {
            // Packs runs of consecutive integers into "from-to" ranges. The input must be in
            // ascending order, because only a step of exactly +1 extends a run: 1,2,3,5,7,8 gives
            // "1-3,5,7-8".
            if (!clustered)
                return collection.ToString(",");

            // טיפול מיוחד במערך של המספרים כקבוצות
            var sb = new StringBuilder();
            var first = true;
            var inCluster = false;
            int b = 0;

            // A run is only written out once it ends. While inCluster is set, nothing is appended,
            // and b holds the last value of the run so far.
            foreach (var val in collection)
            {
                if (!first)
                {
                    // Overflow is not checked here. When b is int.MaxValue, b + 1 wraps to
                    // int.MinValue.
                    if (val == b + 1)
                        inCluster = true;
                    else
                    {
                        // A run has just ended, so this closes it with "-" and its last value
                        // before starting the next item.
                        if (inCluster)
                        {
                            sb.Append("-");
                            sb.Append(b.ToString());
                            sb.Append(",");
                        }
                        else
                            sb.Append(",");
                        inCluster = false;
                    }
                }

                if (!inCluster)
                    sb.Append(val.ToString());

                b = val;
                first = false;
            }
            // This closes a run that is still open when the input ends. Without it, "1,2,3" would
            // come out as "1".
            if (inCluster)
            {
                sb.Append("-");
                sb.Append(b.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same as ToString(true). Unsorted input is not rejected, and it yields fewer merged
        /// ranges.
        /// </summary>
        public static string ToClusters(this IEnumerable<int> sortedNumbers) => sortedNumbers.ToString(true);

        /// <summary>
        /// Expands text produced by ToClusters back into integers. Empty entries between commas are
        /// skipped, so "1,,3" gives 1, 3.
        /// </summary>
        public static IEnumerable<int> FromClusters(this string? items)
        {
            if (string.IsNullOrEmpty(items))
                return Enumerable.Empty<int>();
            return FromClusters(items.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
        /// <summary>
        /// This method is lazy, so parsing happens while the result is enumerated, and int.Parse
        /// throws on bad text at that point. Whitespace around numbers is accepted, but a leading
        /// minus sign is taken as the range dash.
        /// </summary>
        public static IEnumerable<int> FromClusters(this IEnumerable<string> items)
        {
            foreach (var item in items)
            {
                var p = item.IndexOf('-');
                if (p < 0)
                    yield return int.Parse(item);
                else
                {
                    var from = int.Parse(item.Substring(0, p));
                    var to = int.Parse(item.Substring(p + 1));
                    // A range whose start is greater than its end, such as "5-3", yields nothing.
                    // A range that ends at int.MaxValue never finishes, because i++ overflows.
                    for (var i = from; i <= to; i++)
                        yield return i;
                }
            }
        }
        #endregion

        #region ToString - PairCluster - NOT TESTED
        /// <summary>
        /// Concatenate items with comma ','. If <see langword="null"/> an empty string (<see cref="string.Empty"/>) is used".
        /// </summary>
        public static String ToString(this IEnumerable<KeyValuePair<int, int>> collection, bool clustered)
        {
            // Each pair is written as "Value:Key". A run continues only when the Key and the Value
            // both step by +1, and the range end written is the last Key: (1,10),(2,11),(3,12)
            // gives "10:1-3".
            if (!clustered)
                return collection.ToString(",");

            // טיפול מיוחד במערך של המספרים כקבוצות
            var sb = new StringBuilder();
            var first = true;
            var inCluster = false;
            int b = 0;
            int x = 0;

            foreach (var item in collection)
            {
                var val = item.Key;
                var xVal = item.Value;
                if (!first)
                {
                    // Both parts must advance together. If only the Key advances, a new
                    // "Value:Key" entry is started.
                    if (val == b + 1 && xVal == x + 1)
                        inCluster = true;
                    else
                    {
                        if (inCluster)
                        {
                            sb.Append("-");
                            sb.Append(b.ToString());
                            sb.Append(",");
                        }
                        else
                            sb.Append(",");
                        inCluster = false;
                    }
                }

                if (!inCluster)
                {
                    // The Value is written before the Key. FromClustersPairs relies on this order
                    // when it reads the text back.
                    sb.Append(xVal.ToString());
                    sb.Append(":");
                    sb.Append(val.ToString());
                }

                b = val;
                x = xVal;
                first = false;
            }
            if (inCluster)
            {
                sb.Append("-");
                sb.Append(b.ToString());
            }
            return sb.ToString();
        }
        /// <summary>
        /// parse ranges of 'V:X-Y,V:X-Y,V:X-Y...'. separator is fixed as ','
        /// </summary>
        public static IEnumerable<KeyValuePair<int, int>> FromClusterPairs(this string? items)
        {
            if (string.IsNullOrEmpty(items))
                return Enumerable.Empty<KeyValuePair<int, int>>();
            // Separates on ',' and drops empty entries. Each entry is then read as "Value:Key" or
            // "Value:KeyFrom-KeyTo".
            return FromClustersPairs(items.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
        public static IEnumerable<KeyValuePair<int, int>> FromClustersPairs(this string[] items)
        {
            var len = items.Length;
            for (var i = 0; i < len; i++)
            {
                var pair = items[i];
                // If there is no ':', pp is -1. Substring(0, -1) then throws, so every entry must
                // contain a colon.
                var pp = pair.IndexOf(':');
                var item = pair.Substring(pp + 1);
                var val = int.Parse(pair.Substring(0, pp));
                var p = item.IndexOf('-');
                if (p < 0)
                {
                    yield return new KeyValuePair<int, int>(int.Parse(item), val);
                }
                else
                {
                    var from = int.Parse(item.Substring(0, p));
                    var to = int.Parse(item.Substring(p + 1));

                    // Inside a range the Value goes up by one for each Key, which mirrors how
                    // ToString(clustered: true) merges pairs. "10:1-3" gives (1,10),(2,11),(3,12).
                    for (var j = from; j <= to; j++)
                        yield return new KeyValuePair<int, int>(j, val++);
                }
            }
        }
        #endregion

        #region Equals
        /// <summary>
        /// השוואת 2 אוספים.
        /// </summary>
        public static bool EqualsAll<T>(this IEnumerable<T> a, IEnumerable<T> b, Func<T, T, bool>? equalityComparer = null)
        {
            // If both are the same reference, or both are null, the answer is true. If exactly one
            // is null, the answer is false.
            if (object.Equals(a, b))
                return true;
            if (a is null || b is null)
                return false;

            using (var enumA = a.GetEnumerator())
            using (var enumB = b.GetEnumerator())
            {
                // Both sequences are walked in step. If they have different lengths, false is
                // returned as soon as one ends before the other, and true is returned only when
                // both end together.
                for (; ; )
                {
                    var moveA = enumA.MoveNext();
                    var moveB = enumB.MoveNext();
                    if (moveA != moveB)
                        return false;
                    if (!moveA)
                        return true;

                    var va = enumA.Current;
                    var vb = enumB.Current;
                    // For value types this compares boxed copies, so it never matches and the
                    // check falls through to the comparisons below.
                    if ((object?)va == (object?)vb)
                        continue; // same reference
                    if (va is null || vb is null)
                        return false; // not same reference but one is null

                    if (equalityComparer is not null)
                    {
                        // given a comparer
                        if (!equalityComparer(va, vb))
                            return false;
                    }
                    else
                    {
                        // try IComparable
                        if (va is IComparable vaSouldCompare && vb is IComparable vbShouldCompare)
                        {
                            // When no comparer is given, CompareTo takes precedence over Equals,
                            // so two items that sort equal count as equal. Mixed IComparable types
                            // may throw.
                            if (vaSouldCompare.CompareTo(vbShouldCompare) != 0)
                                return false;
                        }
                        else
                        {
                            // or just Equals
                            if (!va.Equals(vb))
                                return false;
                        }
                    }
                }
            }
        }
        #endregion

        #region Concat (AnyVersion to handle null)
        /// <summary>
        /// Concatenates two sequences.
        /// </summary>
        public static IEnumerable<T>? PBConcat<T>(this IEnumerable<T>? first, IEnumerable<T>? second)
        {
            // A null input is treated as an empty sequence, and the other input is returned as is,
            // without copying. The result is null only when both inputs are null.
            if (first is null)
                return second;
            else if (second is null)
                return first;
            return Enumerable.Concat(first, second);
        }
        #endregion

        #region GoThrought
        /// <summary>
        /// Executes an 'click' of the result calculation by applying each of item in the sequence to the given method,
        /// starting by the first item with the same default value in the sequence.
        /// </summary>
        public static TResult? GoThrought<T, TResult>(this IEnumerable<T> collection, Func<T, TResult?, TResult?> func)
        {
            // This is a left fold that starts from default(TResult). An empty collection returns
            // that default.
            var result = default(TResult);
            foreach (var item in collection)
                result = func(item, result);
            return result;
        }
        /// <summary>
        /// Executes an 'click' of the result calculation by applying each of item in the sequence to the given method,
        /// starting by the first item with the same default value in the sequence.<br/>
        /// Returns the 'result calculation' by applying the given method to the last iterated item.<br/>
        /// The iteration item index (0-based) is passed as `int` param to both functions.
        /// </summary> 
        public static TResult2? GoThrought<T, TResult, TResult2>(this IEnumerable<T> collection, Func<T, int, TResult?, TResult?> func, Func<int, TResult?, TResult2?> final)
        {
            var result = default(TResult);
            var i = 0;
            foreach (var item in collection)
            {
                result = func(item, i, result);
                i++;
            }
            // final receives the number of items seen, which is 0 for an empty collection, along
            // with the folded result.
            return final(i, result);
        }
        #endregion

        #region Dictionary
        /// <summary>
        /// Makes a shallow copy. The values are shared, and the new dictionary uses the default key
        /// comparer, not the one from the source.
        /// </summary>
        public static Dictionary<TKey, TValue> Clone<TKey, TValue>(this Dictionary<TKey, TValue> dictionary) where TKey : notnull
        {
            int len = dictionary.Count;
            // Avoids a capacity of 0, so the empty copy still starts with room for one entry.
            if (len <= 0)
                len = 1;
            var d = new Dictionary<TKey, TValue>(len);
            foreach (var kvp in dictionary)
                d.Add(kvp.Key, kvp.Value);
            return d;
        }
        #endregion

        #region Split
        public static string?[] Split(this string? str, char separator)
        {
            // These overloads wrap the char or string in an array so the call goes to the BCL
            // array overloads of string.Split.
            return str.Split(new char[] { separator });
        }
        public static string?[] Split(this string? str, char separator, int count)
        {
            return str.Split(new char[] { separator }, count);
        }
        public static string?[] Split(this string? str, char separator, int count, StringSplitOptions options)
        {
            return str.Split(new char[] { separator }, count, options);
        }
        public static string?[] Split(this string? str, char separator, StringSplitOptions options)
        {
            return str.Split(new char[] { separator }, options);
        }
        public static string?[] Split(this string? str, string separator, int count, StringSplitOptions options = StringSplitOptions.None)
        {
            return str.Split(new string[] { separator }, count, options);
        }
        public static string?[] Split(this string? str, string separator, StringSplitOptions options = StringSplitOptions.None)
        {
            return str.Split(new string[] { separator }, options);
        }
        #endregion

        #region Methods for String Extensions
        /// <summary>
        /// Returns the index of the specified string in the array ignoring case differences, or 0 if not found in the array.
        /// </summary>
        public static int IndexInArray(PBArray<string>? array, string data)
        {
            if (array is null)
                return 0;
            return array.IndexOf(data, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the index of the specified object in the array, or 0 if not found in the array.
        /// </summary>
        public static int IndexInArray<T>(PBArray<T>? array, T data)
        {
            if (array is null)
                return 0;
            return array.IndexOf(data);
        }
        /// <summary>
        /// Returns the index of the specified object in the array by using equality function, or 0 if not found in the array.
        /// </summary>
        public static int IndexInArray<T, TData>(PBArray<T>? array, Func<T, TData, bool> equalsFunc, TData data)
        {
            if (array is null)
                return 0;
            return array.IndexOf(equalsFunc, data);
        }
        /// <summary>
        /// Returns the index of the specified object in the array by using key getter function, using comparer (if <see langword="[null]"/>
        /// is using ignore case comparer). Returns 0 if not found in the array.
        /// </summary>
        public static int IndexInArray<T>(PBArray<T>? array, Func<T, string> getDataFunc, string data, StringComparer? comparer = null)
        {
            if (array is null)
                return 0;
            // When no comparer is given, the comparison ignores case, unlike
            // IndexInArrayCaseSensitive.
            comparer ??= StringComparer.OrdinalIgnoreCase;
            return array.IndexOf(getDataFunc, data, comparer);
        }
        /// <summary>
        /// Returns the index of the specified object in the array by using key getter function, using comparer (if <see langword="[null]"/>
        /// is using default EqualityComparer{TData}.Default property. Returns 0 if not found in the array.
        /// </summary>
        public static int IndexInArray<T, TData>(PBArray<T>? array, Func<T, TData> getDataFunc, TData data, IEqualityComparer<TData> comparer)
        {
            if (array is null)
                return 0;
            return array.IndexOf(getDataFunc, data, comparer);
        }
        /// <summary>
        /// Returns the index of the specified object in the array by using key getter function, using string comparer (if <see langword="[null]"/>
        /// is using StringComparer.Ordinal. Returns 0 if not found in the array.
        /// </summary>
        public static int IndexInArrayCaseSensitive<T>(PBArray<T>? array, Func<T, string> getDataFunc, string data, StringComparer? comparer = null)
        {
            if (array is null)
                return 0;
            comparer ??= StringComparer.Ordinal;
            return array.IndexOf(getDataFunc, data, comparer);
        }
        /// <summary>
        /// Returns the index of the specified string in the array using stirng comparison, or 0 if not found in the array.
        /// </summary>
        public static int IndexInArrayCaseSensitive(PBArray<string>? array, string data)
        {
            if (array is null)
                return 0;
            return array.IndexOf(data, StringComparison.Ordinal);
        }
        /// <summary>
        /// Creaet an array with few elements by separating the current string using comma char (,).
        /// If the string is null returns an empty array.
        /// </summary>
        public static PBArray<string> StringToArray(string? data)
        {
            // A null or empty input gives an empty array instead of a single empty element.
            if (string.IsNullOrEmpty(data))
            {
                return new PBArray<string>();
            }
            else
            {
                // The one-based indexing means a1[count] is the last element.
                var a1 = new PBArray<string>(data.Split(',', StringSplitOptions.None));
                var count = a1.Count;
                // Only one trailing empty entry is dropped, so "a,b," gives [a, b] but "a,b,,"
                // gives [a, b, ""].
                if (count > 0 && string.IsNullOrEmpty(a1[count]))
                    a1.RemoveAt(count);
                return a1;
            }
        }
        /// <summary>
        /// Creaet an array with few elements by separating the current string using <paramref name="separator"/>.
        /// If the string is null returns an empty array.
        /// </summary>
        public static PBArray<string> StringToArray(string? data, string separator, bool trim = false)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(separator))
            {
                return new PBArray<string>();
            }
            else
            {
                var a1 = new PBArray<string>(data.Split(separator, StringSplitOptions.None));
                var count = a1.Count;
                if (count > 0 && string.IsNullOrEmpty(a1[count]))
                    a1.RemoveAt(count--);
                if (trim)
                {
                    for (var i = 1; i <= count; i++)
                        a1[i] = StringExtensions.PBTrim(a1[i]);
                }
                return a1;
            }
        }
        public static void StringToArray(string? data, out PBArray<string> array, string separator = ",")
        {
            array = StringToArray(data, separator);
        }
        /// <summary>
        /// Appends string which is splitted by <paramref name="separator"/> to the given array as is.
        /// The <paramref name="separator"/> should not be empty.
        /// </summary>
        public static void AppendStringToArray(string? data, PBArray<string> array, string separator = ",")
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(separator))
                return;

            var tmp = data.Split(separator, StringSplitOptions.None);
            var tmpLen = tmp.Length;
            // Drops one trailing empty entry, which matches StringToArray, before the remaining
            // entries are appended from position 1 onward.
            if (tmpLen > 0 && string.IsNullOrEmpty(tmp[tmpLen - 1]))
                tmpLen--;
            array.AddRange(tmp, 1, tmpLen);
        }
        /// <summary>
        /// Concatenate elements in the array into a single string (what have been parsed). 
        /// If some of the items are null or empty the final string should have more than one separator.
        /// </summary>
        public static void ArrayToString(PBArray<string> array, out string data)
        {
            data = array.ToString(",", true);
        }
        /// <summary>
        /// Concatenate elements in the array into a single string (what have been parsed). 
        /// If some of the items are null or empty the final string should have more than one separator.
        /// </summary>
        public static void ArrayToString<T>(PBArray<T> array, Func<T, string> toStringFunc, out string data)
        {
            data = array.ToString(",", toStringFunc, true);
        }
        /// <summary>
        /// Concatenate elements in the array into a single string (what have been parsed).
        /// If some of the items are null or empty the final string should have more than one separator.
        /// </summary>
        public static void ArrayToString(PBArray<string> array, out string data, string separator, bool addLastSeparator)
        {
            data = array.ToString(separator, addLastSeparator);
        }
        #endregion

        #region GenericKeyedCollection
        public static GenericKeyedCollection<TKey, TItem> ToGenericKeyedCollection<TKey, TItem>(this ICollection<TItem> collection, Func<TItem, TKey> getKeyMethod)
            where TKey : notnull
        {
            var ret = new GenericKeyedCollection<TKey, TItem>(getKeyMethod);
            foreach (var item in collection)
                ret.Add(item);

            return ret;
        }
        public static GenericKeyedCollection<TKey, TItem> ToGenericKeyedCollection<TColItem, TKey, TItem>(this ICollection<TColItem> collection, Func<TColItem, TItem> getItemMethod, Func<TItem, TKey> getKeyMethod)
            where TKey : notnull
        {
            var ret = new GenericKeyedCollection<TKey, TItem>(getKeyMethod);
            foreach (var item in collection)
                ret.Add(getItemMethod(item));
            return ret;
        }
        #endregion

        /// <summary>
        /// Trims the list's spare capacity. An empty list is kept at capacity 1 instead of 0.
        /// </summary>
        public static void OptimizeCapacity<T>(this List<T>? list)
        {
            if (list is not null)
            {
                var c = list.Count;
                list.Capacity = c > 0 ? c : DEFAULT_OPTIMIZED_COLLECTION_CAPACITY;
            }
        }

        #region Dictionaries
        /// <summary>
        /// A capacity of 1 makes an emptied collection take almost no space.
        /// </summary>
        private const int DEFAULT_OPTIMIZED_COLLECTION_CAPACITY = 1; // כדי שיתפסו מקום זעיר

        /// <summary>
        /// A Dictionary cannot shrink in place, so it is rebuilt with capacity equal to its count
        /// and the ref is pointed at the new one. An empty dictionary is left as it is, and the
        /// default key comparer is used.
        /// </summary>
        public static void OptimizeCapacity<TKey, TVal>(ref Dictionary<TKey, TVal>? dict) where TKey : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey, TVal>(c);
                foreach (var item in dict)
                    d.Add(item.Key, item.Value);
                dict = d;
            }
        }
        /// <summary>
        /// The inner dictionaries are rebuilt first, and then the outer one. Each deeper overload
        /// below repeats this one level further down.
        /// </summary>
        public static void OptimizeCapacity<TKey1, TKey2, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, TVal>>? dict) where TKey1 : notnull where TKey2 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, TVal>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    // The ref goes to a local copy, because a dictionary value cannot be passed by
                    // ref. The rebuilt inner dictionary is stored in d.
                    OptimizeCapacity<TKey2, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TVal>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TVal>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TKey4, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, TVal>>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull where TKey4 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, TVal>>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TKey4, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TKey4, TKey5, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, TVal>>>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull where TKey4 : notnull where TKey5 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, TVal>>>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TKey4, TKey5, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TKey4, TKey5, TKey6, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, TVal>>>>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull where TKey4 : notnull where TKey5 : notnull where TKey6 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, TVal>>>>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TKey4, TKey5, TKey6, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TKey4, TKey5, TKey6, TKey7, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, Dictionary<TKey7, TVal>>>>>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull where TKey4 : notnull where TKey5 : notnull where TKey6 : notnull where TKey7 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, Dictionary<TKey7, TVal>>>>>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TKey4, TKey5, TKey6, TKey7, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        public static void OptimizeCapacity<TKey1, TKey2, TKey3, TKey4, TKey5, TKey6, TKey7, TKey8, TVal>(ref Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, Dictionary<TKey7, Dictionary<TKey8, TVal>>>>>>>>? dict) where TKey1 : notnull where TKey2 : notnull where TKey3 : notnull where TKey4 : notnull where TKey5 : notnull where TKey6 : notnull where TKey7 : notnull where TKey8 : notnull
        {
            if (dict is null)
                return;
            var c = dict.Count;
            if (c > 0)
            {
                var d = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, Dictionary<TKey4, Dictionary<TKey5, Dictionary<TKey6, Dictionary<TKey7, Dictionary<TKey8, TVal>>>>>>>>(c);
                foreach (var item in dict)
                {
                    var x = item.Value;
                    OptimizeCapacity<TKey2, TKey3, TKey4, TKey5, TKey6, TKey7, TKey8, TVal>(ref x);
                    d.Add(item.Key, x);
                }
                dict = d;
            }
        }
        #endregion

        /// <summary>
        /// Slot positions are kept, so a null list at index i becomes an empty array at index i and
        /// the other indexes do not shift.
        /// </summary>
        public static T[][] ToArray<T>(this IList<T>[] lists)
        {
            var ret = new T[lists.Length][];
            for (var i = 0; i < lists.Length; i++) // array should contains null items to get the right index/position but lint always false...
                ret[i] = lists[i] is not null ? [.. lists[i]!] : [];

            return ret;
        }
    }
}
