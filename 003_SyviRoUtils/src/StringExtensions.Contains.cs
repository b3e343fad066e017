/*
 * Extension helpers for strings: presence tests for a substring or character, membership tests of
 * a string in a sequence or params list by ordinal or case-insensitive equality, and text
 * utilities for character translation, splitting on separators, counting words and tokens, tag
 * stripping and FNV-1a hashing. The In forms call the Contains forms with receiver and argument
 * swapped. Each collection Not form returns the opposite of its positive twin. The class also
 * holds static caches and substitution trees set up during type initialization, plus a nested tree
 * subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Collections;

namespace SyviRo.Utils;

public static partial class StringExtensions
{
    /// <summary>
    /// Null and empty strings both yield false, so callers need no separate null check.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool ContainsChar(this string str, char ch) => !string.IsNullOrEmpty(str) && str.IndexOf(ch) >= 0;

    /// <summary>
    /// Two nulls give false, as if the text contained the fragment, while exactly one null gives
    /// true. With both non-null this is the negation of an ordinal IndexOf, so an empty s2 always
    /// counts as contained and gives false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotContainsOrdinal(this string s1, string s2) => (s1 != null || s2 != null) && (s1 == null || s2 == null || s1.IndexOf(s2, StringComparison.Ordinal) < 0);

    /// <summary>
    /// Same null rules as NotContainsOrdinal, but the search uses OrdinalIgnoreCase, which folds
    /// case per character without culture rules.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotContainsIgnoreCase(this string s1, string s2) => (s1 != null || s2 != null) && (s1 == null || s2 == null || s1.IndexOf(s2, StringComparison.OrdinalIgnoreCase) < 0);

    /// <summary>
    /// Exact inverse of ContainsChar: null or empty text counts as not containing any character.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotContainsChar(this string str, char ch) => string.IsNullOrEmpty(str) || str.IndexOf(ch) < 0;

    /// <summary>
    /// Walks the sequence once and stops at the first element EqualsOrdinal accepts. An empty
    /// sequence gives false, and a null sequence throws when foreach starts.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool ContainsOrdinal(this IEnumerable<string> items, string item)
    {
        foreach (var item1 in items)
            if (EqualsOrdinal(item, item1)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool ContainsOrdinal(this IEnumerable<string> items, string item, out int index)
    {
        // index counts the elements already rejected, so on a hit it is the zero-based position of
        // the first match; e.g. for ["a","b","c"] and "b" it is 1 on return.
        index = 0;
        foreach (var item1 in items)
        {
            if (EqualsOrdinal(item, item1)) return true;
            ++index;
        }

        // A miss overwrites the running count with -1, so callers can test index alone.
        index = -1;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool InOrdinal(this string item, IEnumerable<string> items) => items.ContainsOrdinal(item);

    /// <summary>
    /// With no extra arguments the params array is empty and the result is false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool InOrdinal(this string item, params string[] items)
    {
        foreach (var item1 in items)
            if (EqualsOrdinal(item, item1)) return true;
        return false;
    }

    /// <summary>
    /// Returns false at the first match, so the result is always the opposite of ContainsOrdinal
    /// for the same inputs, including true for an empty sequence.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotContainsOrdinal(this IEnumerable<string> items, string item)
    {
        foreach (var item1 in items)
            if (EqualsOrdinal(item, item1)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotInOrdinal(this string item, IEnumerable<string> items) => items.NotContainsOrdinal(item);

    /// <summary>
    /// Mirror of InOrdinal with params: true when the array is empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotInOrdinal(this string item, params string[] items)
    {
        foreach (var item1 in items)
            if (EqualsOrdinal(item, item1)) return false;
        return true;
    }

    /// <summary>
    /// Case-insensitive twin of ContainsOrdinal; EqualsIgnoreCase decides which strings count as
    /// equal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool ContainsIgnoreCase(this IEnumerable<string> items, string item)
    {
        foreach (var item1 in items)
            if (EqualsIgnoreCase(item, item1)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool ContainsIgnoreCase(this IEnumerable<string> items, string item, out int index)
    {
        // Same counting as the ordinal overload: the zero-based position of the first match, or -1
        // when there is none.
        index = 0;
        foreach (var item1 in items)
        {
            if (EqualsIgnoreCase(item, item1)) return true;
            ++index;
        }

        index = -1;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool InIgnoreCase(this string item, IEnumerable<string> items) => items.ContainsIgnoreCase(item);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool InIgnoreCase(this string item, params string[] items)
    {
        foreach (var item1 in items)
            if (EqualsIgnoreCase(item, item1)) return true;
        return false;
    }

    /// <summary>
    /// Returns false on the first case-insensitive match and true otherwise, the inverse of
    /// ContainsIgnoreCase.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotContainsIgnoreCase(this IEnumerable<string> items, string item)
    {
        foreach (var item1 in items)
            if (EqualsIgnoreCase(item, item1)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotInIgnoreCase(this string item, IEnumerable<string> items) => items.NotContainsIgnoreCase(item);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool NotInIgnoreCase(this string item, params string[] items)
    {
        foreach (var item1 in items)
            if (EqualsIgnoreCase(item, item1)) return false;
        return true;
    }

    /// <summary>
    /// Replaces each character of str found in originalChars with the character at the same index
    /// in translationChars; e.g. "abc" with "ab" and "xy" gives "xyc". Any null argument, or tables
    /// of different lengths, returns null instead of throwing.
    /// </summary>
    public static string? Translate(this string? str, string? originalChars, string? translationChars)
    {
        if (str == null || originalChars == null || translationChars == null || originalChars.Length != translationChars.Length) return null;
        // The array feeds IndexOfAny, which jumps straight to the next character that needs
        // replacing.
        var chars = originalChars.ToCharArray();

        // The builder is created only after the first hit, so a string with nothing to translate
        // comes back as the same instance without allocation.
        StringBuilder? stringBuilder = null;

        var start = 0;
        while (true)
        {
            var pos = str.IndexOfAny(chars, start);
            if (pos < 0)
            {
                // A null builder here means no character matched on the first pass.
                if (stringBuilder == null) return str;
                stringBuilder.Append(str.Substring(start));
                return stringBuilder.ToString();
            }

            stringBuilder ??= new StringBuilder(str.Length + 1);

            stringBuilder.Append(str.Substring(start, pos - start));

            var ch = str[pos];
            // If a character appears more than once in originalChars, IndexOf picks its first
            // occurrence, so later duplicates in the table are never used.
            var p = originalChars.IndexOf(ch);
            var tch = translationChars[p];

            stringBuilder.Append(tch);
            // Resuming after the replaced character lets the unchanged run up to the next hit be
            // copied in one Append.
            start = pos + 1;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string ToStringInvariant(this Guid guid) => guid.ToString("D", NumberFormatInfo.InvariantInfo);

    /// <summary>
    /// Returns the pieces of str between separators and, in parallel, the separator that ended each
    /// piece. Every separator added comes with a value, and the final remainder adds one more, so
    /// values always has one entry more than valueSeparators.
    /// </summary>
    public static void Split(this string str, string[] separators, out string[] values, out string[] valueSeparators)
    {
        if (string.IsNullOrEmpty(str))
        {
            // Null or empty input gives a single value equal to the input, with null staying null,
            // and no separators.
            values = [str];
            valueSeparators = [];
            return;
        }

        var valueList = new List<string>();
        var valueSeparatorList = new List<string>();

        // pos starts at 1 and a non-positive result from PBPosAny ends the loop, so the positions
        // passed to PBPosAny and PBMid count from 1.
        var pos = 1;
        while (true)
        {
            var nPos = PBPosAny(str, separators, pos, int.MaxValue, out var ind);
            if (nPos > 0)
            {
                valueList.Add(PBMid(str, pos, nPos - pos));
                // ind indexes the separator PBPosAny matched, so the recorded separator and the
                // skip length below belong to that same separator.
                valueSeparatorList.Add(separators[ind]);

                // Skips past the separator so the next search starts at the first character of the
                // following piece.
                pos = nPos + separators[ind].Length;
            }
            else
            {
                // The text after the last separator becomes the final value.
                valueList.Add(PBMid(str, pos));
                break;
            }
        }

        values = valueList.ToArray();
        valueSeparators = valueSeparatorList.ToArray();
    }

    /// <summary>
    /// A word is a maximal run of letters, digits or underscores, and anything else separates
    /// words. beforeWord gets each word's start index and the count so far; afterWord gets the
    /// index just past the word and the new count. E.g. "a, b" calls beforeWord(0,0),
    /// afterWord(1,1), beforeWord(3,1), afterWord(4,2) and returns 2.
    /// </summary>
    public static int WordCount(this string? str, Action<int, int>? beforeWord, Action<int, int>? afterWord)
    {
        if (IsEmpty(str)) return 0;

        var n = 0;

        var i = 0; // start (inclusive) of the next word

        while (true)
        {
            while (i < str.Length && str[i] != '_' && !char.IsLetterOrDigit(str[i])) ++i;
            // When trailing separators run to the end, this also fires once with i equal to
            // str.Length; "a " gives beforeWord(0,0) and beforeWord(2,1) for one word.
            beforeWord?.Invoke(i, n);

            // Both exits are needed: this one stops after trailing separators, and the one below
            // stops after a word that ends the string.
            if (i == str.Length) break;

            while (i < str.Length && (str[i] == '_' || char.IsLetterOrDigit(str[i]))) ++i;
            ++n;
            afterWord?.Invoke(i, n);

            if (i == str.Length) break;
        }

        return n;
    }

    public static int WordCount(this string str) => WordCount(str, null, null);

    /// <summary>
    /// Counts runs of characters other than space, tab, LF and CR; e.g. "ab  c\n" gives 2. Null or
    /// empty returns 1, but a string of only those separators returns 0.
    /// </summary>
    public static int EstimateTokenCount(this string? str)
    {
        if (string.IsNullOrEmpty(str)) return 1;
        var length = 0;
        // Despite its name, true means the scan is inside a run of non-separators. It turns false
        // at each separator, so the next non-separator starts a new count.
        var previousWasSeparator = false;
        for (var i = 0; i < str.Length; i++)
        {
            var c = str[i];
            var isSeparator = c is ' ' or '\t' or '\n' or '\r';
            if (isSeparator) { previousWasSeparator = false; }
            else if (!previousWasSeparator) { length++; previousWasSeparator = true; }
        }
        return length;
    }

    /// <summary>
    /// Accepts words of 2 to 6 characters that are either all upper-case letters, such as "NASA",
    /// or end with a dot and have only letters and dots before it, such as "e.g.". Digits fail both
    /// tests, and a null word throws at word.Length.
    /// </summary>
    public static bool CanBeAbbreviation(this string word)
    {
        switch (word.Length)
        {
            case < 2 or > 6:
                return false;
            
            // все буквы заглавные
            case var _ when word.All(char.IsUpper):
            // если заканчивается на точку, и все символы до неё - буквы или точки
            case var _ when word[..^1].All(c => c == '.' || char.IsLetter(c)) && word.EndsWith("."):
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Repeatedly deletes the span from the last startTag to the first endTag after it, tags
    /// included, so nested pairs go innermost first. E.g. with "&lt;" and "&gt;",
    /// "a&lt;b&lt;c&gt;d&gt;e" becomes "a&lt;bd&gt;e" and then "ae".
    /// </summary>
    public static string RemoveBetweenDifferentTags(this string text, string startTag, string endTag)
    {
        // With equal tags the end search from startIndex would match the start tag itself, so the
        // text is returned unchanged.
        if (startTag == endTag) return text;

        var current = text;

        while (current.Contains(startTag) && current.Contains(endTag))
        {
            var startIndex = current.LastIndexOf(startTag);
            // IndexOf gives -1 when no endTag follows the last startTag; adding endTag.Length to
            // it produces the endIndex that the next check compares with startIndex.
            var endIndex = current.IndexOf(endTag, startIndex) + endTag.Length;

            if (endIndex <= startIndex) return current;

            current = current.Remove(startIndex, endIndex - startIndex);
        }

        return current;
    }

    /// <summary>
    /// Count defaults to the rest of the string from startIndex.
    /// </summary>
    public static int IndexOfAny(this string text, IReadOnlyCollection<char> anyOf, int startIndex = 0) => text.IndexOfAny(anyOf, startIndex, text.Length - startIndex);

    /// <summary>
    /// A linear scan that calls anyOf.Contains for each character, so the cost per character
    /// depends on the collection, e.g. constant for a HashSet and linear for a List. The end is
    /// clamped to text.Length, so an oversized count does not run past the string.
    /// </summary>
    public static int IndexOfAny(this string text, IReadOnlyCollection<char> anyOf, int startIndex, int count)
    {
        var max = Math.Min(text.Length, startIndex + count);

        for (var i = startIndex; i < max; i++)
        {
            if (anyOf.Contains(text[i])) return i;
        }

        return -1;
    }

    /// <summary>
    /// 64-bit FNV-1a over UTF-16 code units: each whole char, not each byte, is XORed in before the
    /// multiply. Null gives 0 and the empty string gives the FNV offset basis. The final cast
    /// reinterprets the bits, so results may be negative.
    /// </summary>
    public static long Hash64(this string? input)
    {
        if (input == null) return 0;

        const ulong fnvPrime = unchecked(1099511628211UL);
        ulong hashedValue = 14695981039346656037UL;

        var charsLength = input.Length;

        for (var i = 0; i < charsLength; i++)
        {
            // Wraparound on the multiply is part of the algorithm, so this arithmetic must stay
            // unchecked.
            unchecked
            {
                hashedValue ^= input[i];
                hashedValue *= fnvPrime;
            }
        }

        return (long)hashedValue;
    }

    #region Mht

    /// <summary>
    /// Runs str through the substitution table read from TaltatiaConstants.StringToMhtSubstLazy.
    /// </summary>
    public static string? StringToMht(string str)
    {
        var subs = TaltatiaConstants.StringToMhtSubstLazy.Value;

        return Substitute(str, subs);
    }

    #endregion

    [TaltatiaStaticConstantOK]
    private static MD5? md5Cache = null;

    [TaltatiaStaticConstantOK]
    private static readonly Lock md5CacheLock = new Lock();

    [TaltatiaStaticConstantOK]
    private static readonly ConcurrentDictionary<string, Regex> pbFindRegularRegex = new ConcurrentDictionary<string, Regex>();

    /// <summary>
    /// Static initializers like this run before the class is first used. An exception from
    /// Substitute or subRozklad here would surface as a TypeInitializationException on every
    /// StringExtensions member.
    /// </summary>
    [TaltatiaStaticConstantOK]
    private static readonly SubstituteTreeElement rozklSub = Substitute(subRozklad(), "|");

    [TaltatiaStaticConstantOK]
    private static readonly SubstituteTreeElement rozklSub2 = Substitute("oro|oxo|aro|axo|ora|oxa|ara|axa|xrx|xox|crx|cox|xrc|xoc|crc|coc|", "|");

    [TaltatiaStaticConstantOK]
    private static readonly SubstituteTreeElement rozklSub3 = Substitute("aa|o|cc|x|", "|");

    [TaltatiaStaticConstantOK]
    private static TaltatiaLazyDictionary<string, (SubstituteTreeElement, int)> forSortLazyDic = new TaltatiaLazyDictionary<string, (SubstituteTreeElement, int)>(getSubForSort);

    [TaltatiaStaticConstantOK]
    private static readonly Lock levenArrayPadlock = new Lock();

    [TaltatiaStaticConstantOK]
    private static int[]? levenArray0 = null;

    [TaltatiaStaticConstantOK]
    private static int[]? levenArray1 = null;

    /// <summary>
    /// The constructors only forward to SubstituteTree; this type's own behavior is in getNew and
    /// the + operator.
    /// </summary>
    public sealed class SubstituteTreeElement : SubstituteTree
    {
        public SubstituteTreeElement(char splitter, CaseCompareEnum ignoreCase, bool skipStrings, bool lastQuoteIsNotString, bool noLeftChars = false) : base(splitter, ignoreCase, skipStrings, lastQuoteIsNotString, noLeftChars)
        {
        }

        public SubstituteTreeElement(char splitter, CaseCompareEnum ignoreCase, bool skipStrings) : base(splitter, ignoreCase, skipStrings)
        {
        }

        public SubstituteTreeElement(string splitter, bool ignoreCase, bool skipStrings) : base(splitter, ignoreCase, skipStrings)
        {
        }

        public SubstituteTreeElement(string splitter, bool ignoreCase) : base(splitter, ignoreCase)
        {
        }

        public SubstituteTreeElement(string splitter) : base(splitter)
        {
        }

        [Obsolete("Use another ctor")]
        public SubstituteTreeElement()
        {
        }

        /// <summary>
        /// Combines two trees with the base SubstituteTree operator and casts the result back; the
        /// cast throws InvalidCastException if the base result is not a SubstituteTreeElement.
        /// </summary>
        public static SubstituteTreeElement operator +(SubstituteTreeElement e1, SubstituteTreeElement e2) => (SubstituteTreeElement)((SubstituteTree)e1 + (SubstituteTree)e2);

        /// <summary>
        /// Copies Splitter, IgnoreCase, SkipStrings, LastQuoteIsNotString and NoLeftChars into a
        /// new instance, so objects the base class obtains through getNew are of this derived type.
        /// </summary>
        protected override object getNew() => new SubstituteTreeElement(Splitter, IgnoreCase, SkipStrings, LastQuoteIsNotString, NoLeftChars);
    }
}
