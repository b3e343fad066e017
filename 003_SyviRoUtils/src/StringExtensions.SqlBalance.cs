/*
 * Provides string helpers built around a SQL-aware scanner. SearchSqlBalance walks the text one
 * character at a time. It skips quoted strings and comments, tracks parenthesis depth, and either
 * finds the first key at depth zero or, in marker-selected modes, returns a bracket level, a
 * left-bracket position or a SELECT position, calling itself for the sub-results it needs.
 * SqlSelectToVariables, SqlSelectColumns and SqlSelectColumnAlias use its 1-based positions to
 * split a SELECT into clauses, columns and aliases. The other methods handle '^'-separated fields,
 * mask formatting, label cleanup, a null marker, base64 file conversion, a date-dependent
 * checksum, and syllable splitting driven by a pattern string that runs parallel to the text.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyviRo.Utils
{
    /// <summary>
    /// Rozšíření pro typ string.<br />
    /// Extension for the string type.
    /// </summary>
    public static partial class StringExtensions
    {
        /// <summary>
        /// SQLBalanceSearch aka SQLFindText
        /// </summary>
        /// <param name="text">aka searchedText - Prohledávaný text</param>
        /// <param name="index">out - Index v pohledávaném poli, kde objekt byl najit (jde o pole searchString)</param>
        /// <param name="startPosition">Začínající pozice</param>
        /// <param name="endPosition">Končící pozice, neplatí-li tato podmínka (endPosition > 0)</param>
        /// <param name="isTextUpper">true - velkými písmeny, false - jinak</param>
        /// <param name="isSearchStringUpper">true - velkými písmeny, false - jinak</param>
        /// <param name="searchString">aka key</param>
        /// <param name="leftChars">Levý znak</param>
        /// <param name="rightChars">Pravý znak</param>
        /// <param name="commentStart">Blokový komentář (od jeho začátku)</param>
        /// <param name="commentEnd">Blokový komentář (do jeho konce)</param>
        /// <param name="findSaldo">Salda</param>
        /// <returns></returns>
        public static int SearchSqlBalance(this string text, out int index, int startPosition, int endPosition, bool isTextUpper, bool isSearchStringUpper, string[] searchString, string[]? leftChars = null, string[]? rightChars = null, string[]? commentStart = null, string[]? commentEnd = null, bool findSaldo = false)
        {
            // Set first so that every early return below leaves the out index at 0, meaning no key
            // matched.
            index = 0;

            // Positions here are 1-based, so a zero or negative start is treated as the first
            // character.
            if (startPosition <= 0)
                startPosition = 1;

            // Each validation failure in this block returns 0, which is the same value as "not
            // found".
            if (string.IsNullOrEmpty(text))
                return 0;

            if (searchString == null)
                return 0;

            int k = searchString.Length;

            // Null boundary arrays fall back to the standard bracket arrays, but an explicitly
            // empty array stops the search with 0.
            leftChars ??= TaltatiaConstants.StandardLeftBracketStringArray;
            rightChars ??= TaltatiaConstants.StandardRightBracketStringArray;

            if (leftChars.Length == 0)
                return 0;

            if (rightChars.Length == 0)
                return 0;

            // Every entry is checked, including a trailing option marker, so an empty key anywhere
            // makes the whole search return 0.
            for (var ci = 0; ci < k; ci++)
            {
                if (string.IsNullOrEmpty(searchString[ci]))
                    return 0;
            }

            // Start and end markers are paired by index, which is why the two arrays must have
            // equal length and no empty entries.
            commentStart ??= TaltatiaConstants.StandardSqlCommentStartStringArray;

            commentEnd ??= TaltatiaConstants.StandardSqlCommentEndStringArray;

            if (commentStart.Length != commentEnd.Length)
                return 0;

            int lt = commentStart.Length;

            for (var dt = 0; dt < lt; dt++)
            {
                if (string.IsNullOrEmpty(commentStart[dt]))
                    return 0;

                if (string.IsNullOrEmpty(commentEnd[dt]))
                    return 0;
            }

            bool findLenght = false;
            bool findLeftBracketPosition = false;
            bool findSelectForBracketLevel = false;
            bool findInComments = false;

            // A mode marker counts only when it is the single key. Among several keys it would
            // just be searched for as text.
            if (k == 1)
            {
                findLenght = searchString[0].EqualsOrdinal("#BRACKETS_LEVEL;");
                findLeftBracketPosition = searchString[0].EqualsOrdinal("#LEFT_BRACKET;");
                findSelectForBracketLevel = searchString[0].EqualsOrdinal("#SELECT_BY_LEVEL;");
            }

            // Only the last entry is checked for an option marker. Decrementing k keeps the marker
            // out of the key search, so at most one option applies per call.
            if (k > 1)
            {
                if (searchString[k - 1].EqualsOrdinal("#NO_SALDO;"))
                {
                    findSaldo = false;
                    k--;
                }
                else if (searchString[k - 1].EqualsOrdinal("#FIND_IN_COMMENT;"))
                {
                    findInComments = true;
                    k--;
                }
            }

            int r_LastLeftBracketPosition = 0;
            int parenthesisLevelR = 0;

            // In left-bracket mode the start position carries the target level instead of a place:
            // a start of 3 means level 2. The scan then always begins at the first character.
            if (findLeftBracketPosition)
            {
                parenthesisLevelR = startPosition - 1;
                r_LastLeftBracketPosition = 0;
                startPosition = 1;
            }

            int sampleLen = text.Length;

            // Select mode first finds the bracket level from the start position, then a
            // left-bracket position at level + 1. The main loop compares against both of these.
            if (findSelectForBracketLevel)
            {
                int ch;
                parenthesisLevelR = SearchSqlBalance(text, out ch, startPosition, endPosition, isTextUpper, isSearchStringUpper, TaltatiaConstants.FindBracketsLevelStringArray, leftChars, rightChars, commentStart, commentEnd, findSaldo);

                int ci;
                r_LastLeftBracketPosition = SearchSqlBalance(text, out ci, parenthesisLevelR + 1, endPosition, isTextUpper, isSearchStringUpper, TaltatiaConstants.FindLeftBracketPositionStringArray, leftChars, rightChars, commentStart, commentEnd, findSaldo);
            }

            // Scan state: r__sel_poz is the last accepted SELECT position, lastLeftBracketSaldo is
            // the running balance ('(' adds 1 and ')' subtracts 1, only when findSaldo is true),
            // commentIndex is the active comment pair or -1, and checkBracketLevel is the comment
            // nesting depth.
            int r__sel_poz = 0;
            int lastLeftBracketSaldo = 0;
            bool isOpenString = false;
            int commentIndex = -1;
            int checkBracketLevel = 0;

            if (startPosition > sampleLen)
                return 0;

            // parenthesisLevel is the 0-based index of the current character, so 1-based position
            // p is text[p - 1].
            int parenthesisLevel = startPosition - 1;

            // endPosition is an inclusive 1-based limit. For example, 5 scans indexes 0 to 4, and
            // zero or a negative value scans to the end of the text.
            while (parenthesisLevel < endPosition || endPosition <= 0)
            {
                // Reaching the end of the text gives the same mode result as reaching endPosition
                // after the loop. A key search that gets this far returns 0.
                if (parenthesisLevel == sampleLen)
                {
                    if (findLenght)
                        return lastLeftBracketSaldo;

                    if (findLeftBracketPosition)
                        return r_LastLeftBracketPosition;

                    if (findSelectForBracketLevel)
                        return r__sel_poz;

                    return 0;
                }

                char sampleChar;

                // Inside a comment the text is only searched for the pair's markers. Ordinary
                // characters are skipped unless findInComments is set.
                if (commentIndex != -1)
                {
                    var endString = commentStart[commentIndex];

                    var endStringLenght = endString.Length;
                    if (endStringLenght == 2 && endString[0] == '/' && endString[1] == '*' && parenthesisLevel + 1 < sampleLen && text[parenthesisLevel] == '/' && text[parenthesisLevel + 1] == '*')
                    {
                        checkBracketLevel++;
                        parenthesisLevel += 2;
                        continue;
                    }

                    var startString = commentEnd[commentIndex];
                    var a = 0;
                    var b = startString.Length;
                    var c2 = parenthesisLevel;

                    while (c2 != sampleLen && a != b)
                    {
                        if (text[c2] != startString[a])
                            break;
                        ++c2;
                        ++a;
                    }

                    // When findInComments is set, a non-marker character falls through. It can
                    // then match a key and is counted for brackets like code outside comments.
                    if (a != b)
                    {
                        if (!findInComments)
                        {
                            ++parenthesisLevel;
                            continue;
                        }
                    }
                    else
                    {
                        if (--checkBracketLevel <= 0)
                        {
                            checkBracketLevel = 0;
                            commentIndex = -1;
                        }

                        parenthesisLevel += b;
                        continue;
                    }
                }

                // A single quote toggles string state, so a doubled quote inside a literal, as in
                // 'it''s', closes and reopens the string and nothing in it is searched or counted.
                sampleChar = text[parenthesisLevel];
                if (commentIndex == -1)
                {

                    if (sampleChar == '\'')
                        isOpenString = !isOpenString;

                    if (isOpenString)
                    {
                        ++parenthesisLevel;
                        continue;
                    }

                    // Comment starts are compared case-sensitively, and the first matching pair in
                    // array order wins. Entering a comment consumes its start marker and sets
                    // depth 1.
                    for (int i = 0; i < lt; ++i)
                    {
                        var startString = commentStart[i];

                        var a = 0;
                        var b = startString.Length;
                        var c2 = parenthesisLevel;

                        while (c2 != sampleLen && a != b)
                        {
                            if (text[c2] != startString[a])
                                break;
                            ++c2;
                            ++a;
                        }

                        if (a == b)
                        {
                            parenthesisLevel += b;
                            commentIndex = i;
                            checkBracketLevel++;
                            break;
                        }
                    }

                    if (commentIndex != -1)
                    {
                        continue;
                    }

                    // The balance goes negative on a ')' that closes more than was opened. That
                    // ends the search at the next character outside strings and comments, so keys
                    // after the enclosing group are never matched.
                    if (lastLeftBracketSaldo < 0)
                    {
                        if (findLenght)
                            return lastLeftBracketSaldo;

                        return 0;
                    }
                }

                // Keys are tried only at depth zero and before the current character is counted. A
                // key starting with '(' therefore still matches at depth zero.
                if (lastLeftBracketSaldo == 0 && !findLenght && !findLeftBracketPosition && !findSelectForBracketLevel)
                {
                    // Keys are tried in array order at each position. The leftmost position wins,
                    // and at the same position the earlier key wins.
                    for (var i = 0; i < k; ++i)
                    {
                        var startString = searchString[i];

                        var a = 0;
                        var b = startString.Length;
                        var c2 = parenthesisLevel;

                        while (c2 != sampleLen && a != b)
                        {
                            char textPossition = text[c2];
                            char stringLeftPart = startString[a];

                            // Case-insensitive search needs isTextUpper false and
                            // isSearchStringUpper true with upper-case keys. Then only the text
                            // side is upper-cased before comparing.
                            if (!isTextUpper) textPossition = char.ToUpperInvariant(textPossition);
                            if (!isSearchStringUpper) stringLeftPart = char.ToUpperInvariant(stringLeftPart);

                            if (stringLeftPart != textPossition)
                                break;
                            ++c2;
                            ++a;
                        }

                        if (a == b)
                        {
                            bool flag = true;
                            // Key i uses boundary entry i, or the last entry when the array is
                            // shorter. An empty entry disables that side's check.
                            var str2 = rightChars[i >= rightChars.Length ? rightChars.Length - 1 : i];

                            // ReSharper disable once StringLiteralTypo
                            if (!string.IsNullOrEmpty(str2) && c2 != sampleLen)
                            {
                                // The character right after the match must be one of the boundary
                                // entry's characters. A match ending at the end of the text skips
                                // this check.
                                var ch = text[c2];
                                var d = str2.Length;
                                a = 0;
                                while (a != d && ch != str2[a])
                                    ++a;
                                if (a == d)
                                    flag = false;
                            }
                            if (flag)
                            {
                                // ReSharper disable once StringLiteralTypo
                                var str3 = leftChars[i >= leftChars.Length ? leftChars.Length - 1 : i];
                                // ReSharper disable once StringLiteralTypo
                                if (!string.IsNullOrEmpty(str3) && parenthesisLevel != 0)
                                {
                                    // The character just before the match must be in the left
                                    // boundary entry. A match at the very first character skips
                                    // this check.
                                    var ch = text[parenthesisLevel - 1];
                                    var d = str3.Length;
                                    a = 0;
                                    while (a != d && ch != str3[a])
                                        ++a;
                                    if (a == d)
                                        flag = false;
                                }
                            }
                            if (flag)
                            {
                                // Both results are 1-based: index is the key's number in
                                // searchString, and the return value is the match position.
                                index = i + 1;
                                return parenthesisLevel + 1;
                            }
                        }
                    }
                }

                if (commentIndex != -1 && !findInComments)
                {
                    ++parenthesisLevel;
                    continue;
                }

                // With findSaldo false the balance stays 0, so keys match at any bracket depth.
                if (findSaldo)
                {
                    if (sampleChar == '(')
                        ++lastLeftBracketSaldo;

                    if (sampleChar == ')')
                        --lastLeftBracketSaldo;
                }

                // The balance has already been incremented for this '(' when it is compared. With
                // a target level of 1, "(x(y)(z" records only the '(' at position 1.
                if (findLeftBracketPosition && sampleChar == '(')
                {
                    if (lastLeftBracketSaldo <= parenthesisLevelR)
                        r_LastLeftBracketPosition = parenthesisLevel + 1;
                }

                if (findSelectForBracketLevel)
                {
                    // A candidate is a point below the target level, or at it but not before the
                    // recorded left bracket.
                    if (lastLeftBracketSaldo < parenthesisLevelR || (lastLeftBracketSaldo == parenthesisLevelR && parenthesisLevel + 1 >= r_LastLeftBracketPosition))
                    {
                        int newPoz = parenthesisLevel + 1;
                        int z;

                        // A SELECT may start at the very first character or right after a '('. In
                        // the second case newPoz is moved past the bracket.
                        if (parenthesisLevel == 0)
                        {
                            z = parenthesisLevel;
                        }
                        // ReSharper disable once RedundantIfElseBlock
                        else if (text[parenthesisLevel] == '(')
                        {
                            z = parenthesisLevel + 1;
                            newPoz++;
                        }
                        else
                        {
                            z = -1;
                        }

                        if (z != -1)
                        {
                            // Whitespace after the bracket is skipped, and newPoz follows z so it
                            // ends up as the 1-based position of the word itself.
                            while (z != sampleLen)
                            {
                                char ch = text[z];
                                // ReSharper disable once StringLiteralTypo
                                if (ch is not (' ' or '\t' or '\r' or '\n' or '\u00A0'))
                                    break;
                                ++z;
                                ++newPoz;
                            }

                            int b = 0;
                            var c2 = z;

                            // The two six-character tables allow either case of each letter
                            // separately.
                            while (z != sampleLen && b != 6)
                            {
                                var ch = text[z];
                                if (ch != TaltatiaConstants.SelectChars[b] && ch != TaltatiaConstants.SelectCharsLower[b])
                                    break;
                                ++b;
                                ++z;
                            }

                            if (b == 6)
                            {
                                var ch = text[z];
                                // ReSharper disable once StringLiteralTypo
                                if (BoolExtensions.In<char>(ch, ' ', '\t', '\r', '\n', '\u00A0', '('))
                                {
                                    // c2 + 1 is the word's 1-based position. The candidate is kept
                                    // only if the bracket level counted from there to the end of
                                    // the range is not negative, and a later accepted candidate
                                    // replaces an earlier one.
                                    int level = SearchSqlBalance(text, out _, c2 + 1, endPosition, isTextUpper, isSearchStringUpper, TaltatiaConstants.FindBracketsLevelStringArray, leftChars, rightChars, commentStart, commentEnd, findSaldo);

                                    if (level >= 0)
                                        r__sel_poz = newPoz;
                                }
                            }
                        }
                    }
                }

                ++parenthesisLevel;
            }

            if (findLenght)
                return lastLeftBracketSaldo;

            if (findLeftBracketPosition)
                return r_LastLeftBracketPosition;

            if (findSelectForBracketLevel)
                return r__sel_poz;

            return 0;
        }

        /// <summary>
        /// Převede SQL SELECT na jeho náležející komponenty.<br />
        /// Converts a SQL SELECT into its belonging components.
        /// </summary>
        /// <param name="sqlSelect"></param>
        /// <param name="xselect"></param>
        /// <param name="xfrom"></param>
        /// <param name="xwhere"></param>
        /// <param name="xgroup"></param>
        /// <param name="xhaving"></param>
        /// <param name="xunion"></param>
        /// <param name="xorder"></param>
        /// <param name="xoption"></param>
        public static void SqlSelectToVariables(this string sqlSelect, out string xselect, out string xfrom, out string xwhere, out string xgroup, out string xhaving, out string xunion, out string xorder, out string xoption)
        {
            // Every output starts empty, so a clause absent from the statement comes back as ""
            // and a null or empty input returns all eight empty.
            xselect = "";
            xfrom = "";
            xwhere = "";
            xgroup = "";
            xhaving = "";
            xunion = "";
            xorder = "";
            xoption = "";

            if (string.IsNullOrEmpty(sqlSelect))
                return;

            // index is a 1-based position in sqlSelect. c is the 1-based number in
            // SqlSelectSearchParts of the keyword that opened the current segment, with 0 for the
            // leading part.
            int index = 1;

            int c = 0;
            bool continueLoop1 = true;

            while (continueLoop1)
            {
                // The segment starts at the keyword itself, so each output after the first
                // includes its own opening keyword.
                int alfa = index;

                // The search moves past the opening keyword so the same keyword is not found again
                // at the same place.
                if (c != 0)
                    index += TaltatiaConstants.SqlSelectSearchParts[c - 1].Length;

                int b;

                while (true)
                {
                    // The search covers the whole text and compares it upper-cased. The default
                    // brackets and comments apply, and findSaldo is true, so keywords inside
                    // parentheses such as subqueries never end a clause.
                    index = sqlSelect.SearchSqlBalance(out b, index, -1, false, true, TaltatiaConstants.SqlSelectSearchParts, null, null, null, null, true);

                    // A keyword numbered at or before the current one is skipped and left in the
                    // current segment. Clauses therefore have to follow the array order, and a
                    // repeated keyword stays in its clause.
                    if (index > 0 && b > 0 && b <= c)
                        index += TaltatiaConstants.SqlSelectSearchParts[b - 1].Length;
                    else
                        break;
                }

                // With no further keyword the segment runs to the end: index becomes Length + 1,
                // so the length index - alfa covers the rest of the text.
                if (index <= 0 || b <= 0)
                {
                    continueLoop1 = false;
                    index = sqlSelect.Length + 1;
                }

                // For example, a segment that starts at 10 with the next keyword at 20 takes the
                // 10 characters at positions 10 to 19.
                string part2 = sqlSelect.PBMid(alfa, index - alfa);
                switch (c)
                {
                    case 0:
                        xselect = part2;
                        break;
                    case 1:
                        xfrom = part2;
                        break;
                    case 2:
                        xwhere = part2;
                        break;
                    case 3:
                        xgroup = part2;
                        break;
                    case 4:
                        xhaving = part2;
                        break;
                    case 5:
                        xunion = part2;
                        break;
                    case 6:
                        xorder = part2;
                        break;
                    case 7:
                        xoption = part2;
                        break;
                }

                // The matched keyword's number decides which output the next segment fills, as 1
                // through 7 in the switch above.
                c = b;
            }
        }

        /// <summary>
        /// Načte SQL SELECT na výchozí element a pole jeho sloupeču.<br />
        /// Loads SQL SELECT onto the default element and the array of its columns.
        /// </summary>
        /// <param name="sqlSelect"></param>
        /// <param name="selectStart"></param>
        /// <param name="columns"></param>
        public static void SqlSelectColumns(this string sqlSelect, out string selectStart, out PBArray<string> columns)
        {
            // Outputs are set before the empty check, so null or empty input gives an empty prefix
            // and no columns.
            selectStart = "";
            columns = new PBArray<string>();

            if (string.IsNullOrEmpty(sqlSelect))
                return;

            // The keyword tests below expect the statement trimmed, with its first keyword at
            // position 1.
            string s = sqlSelect.PBTrim();

            // "SELECT" counts only when its seventh character is whitespace. That keeps a longer
            // word that begins with it from being taken as the keyword.
            if (s.StartsWithOrdinalIgnoreCase("SELECT") && s.PBMid(7, 1).IndexOfAny(TaltatiaConstants.StandardWhiteChars) >= 0)
            {
                selectStart = "SELECT ";
                s = s.PBMid(7).PBLeftTrim();
            }
            else
            {
                // When the text does not begin with SELECT, a balanced search finds it later.
                // Everything before it is kept in selectStart, and the 6 characters of the keyword
                // are dropped from the column text.
                int oldTempInt3 = s.SearchSqlBalance(TaltatiaConstants.SelectStringArray, true, 1, -1, false, true, TaltatiaConstants.SqlSelectSearchLeftStringArray, TaltatiaConstants.SqlSelectSearchRightStringArray);
                if (oldTempInt3 > 0)
                {
                    selectStart = s.PBLeft(oldTempInt3 - 1) + "SELECT ";
                    s = s.PBMid(oldTempInt3 + 6).PBLeftTrim();
                }
            }

            // The DISTINCT and TOP prefixes are moved into selectStart in that order, each only
            // when whitespace follows it.
            if (s.StartsWithOrdinalIgnoreCase("DISTINCT") && s.PBMid(9, 1).IndexOfAny(TaltatiaConstants.StandardWhiteChars) >= 0)
            {
                selectStart = selectStart + "DISTINCT ";
                s = s.PBMid(9).PBLeftTrim();
            }

            if (s.StartsWithOrdinalIgnoreCase("TOP") && s.PBMid(4, 1).IndexOfAny(TaltatiaConstants.StandardWhiteChars) >= 0)
            {
                selectStart = selectStart + "TOP ";
                s = s.PBMid(4).PBLeftTrim();
                // After TOP, the text up to the first space is taken as its argument. For example,
                // "TOP 10 a, b" gives "SELECT TOP 10 " and leaves "a, b".
                int oldTempInt7 = s.PBPos(" ") - 1;
                selectStart = selectStart + s.PBLeft(oldTempInt7) + " ";
                s = s.PBMid(oldTempInt7 + 1).PBLeftTrim();
            }

            // i is the 1-based start of the current column, and oldTempInt8 is the length of the
            // remaining column text.
            int i = 1;
            int oldTempInt8 = s.PBLen();

            while (i <= oldTempInt8)
            {
                // A column that starts with FROM, checked case-insensitively and followed by the
                // end of text or a character accepted by the first right-boundary entry, ends the
                // column list.
                var st2 = s.PBMid(i, 4);
                var ch2 = s.PBMid(i + 4, 1);
                if ((st2.EqualsIgnoreCase("FROM")) && (string.IsNullOrEmpty(ch2) || (ch2[0].In<char>(TaltatiaConstants.SqlSelectSearchRightStringArray[0]))))
                {
                    return;
                }

                // The end limit lies past the last character, so the balanced search can run to
                // the end of the text.
                int oldTempInt6 = s.SearchSqlBalance(TaltatiaConstants.SqlSelectSearchColsStringArray, true, i, oldTempInt8 + 1, false, true, TaltatiaConstants.SqlSelectSearchLeftStringArray, TaltatiaConstants.SqlSelectSearchRightStringArray);

                // With no further separator, the last column takes the rest of the text.
                if (oldTempInt6 <= 0)
                    oldTempInt6 = oldTempInt8 + 1;

                columns.Add(s.PBMid(i, oldTempInt6 - i).PBRightTrim());
                // When the match is not a comma, stepping back by one makes the next pass start on
                // the match itself, so a FROM found there ends the loop at the check above.
                if (s.PBMid(oldTempInt6, 1) != ",")
                {
                    --oldTempInt6;
                }

                i = oldTempInt6 + 1;

                // Whitespace between columns is skipped so the FROM test and the next column both
                // start on text.
                while (" \t\r\n\u00A0".PBPos(s.PBMid(i, 1)) > 0)
                    ++i;
            }
        }

        /// <summary>
        /// Převede String s aliasem SQL SELECT na jeho náležející komponenty.<br />
        /// Converts a String with a SQL SELECT alias to its belonging components.
        /// </summary>
        /// <param name="sqlSelectColumn"></param>
        /// <param name="column"></param>
        /// <param name="separ"></param>
        /// <param name="alias"></param>
        public static void SqlSelectColumnAlias(this string sqlSelectColumn, out string column, out string separ, out string alias)
        {
            // All three outputs start empty. When no alias is found, column keeps the whole input.
            column = "";
            separ = "";
            alias = "";

            if (string.IsNullOrEmpty(sqlSelectColumn))
                return;

            int oldTempInt1;
            column = sqlSelectColumn;

            // The search for AS is case-insensitive and the result is used as a 1-based position.
            // separ keeps the original casing of those two characters.
            if ((oldTempInt1 = sqlSelectColumn.SearchSqlBalance("AS", false, 1, -1, false, true)) > 0)
            {
                column = sqlSelectColumn.PBLeft(oldTempInt1 - 1).PBTrim();
                separ = sqlSelectColumn.PBMid(oldTempInt1, 2);
                alias = sqlSelectColumn.PBMid(oldTempInt1 + 2).PBTrim();
            }
            else
            {
                // Without AS, the alias is taken as the last word after the last ')'. A
                // parenthesised expression is therefore never split inside.
                sqlSelectColumn = sqlSelectColumn.PBTrim();
                oldTempInt1 = sqlSelectColumn.PBRightPos(")");

                // The rightmost space, tab, CR or LF after that point separates the alias from the
                // column.
                oldTempInt1 = IntExtensions.Maximum(
                    sqlSelectColumn.PBRightPos(" ", oldTempInt1 + 1, sqlSelectColumn.Length, StringComparison.Ordinal),
                    sqlSelectColumn.PBRightPos("\t", oldTempInt1 + 1, sqlSelectColumn.Length, StringComparison.Ordinal),
                    sqlSelectColumn.PBRightPos("\r", oldTempInt1 + 1, sqlSelectColumn.Length, StringComparison.Ordinal),
                    sqlSelectColumn.PBRightPos("\n", oldTempInt1 + 1, sqlSelectColumn.Length, StringComparison.Ordinal)
                );

                // The scan steps back over any whitespace run to reach the last character of the
                // column expression.
                var c2 = oldTempInt1 - 1;
                while (c2 > 0 && " \t\r\n\u00A0".PBPos(sqlSelectColumn.PBMid(c2, 1)) > 0)
                {
                    --c2;
                }

                var ch = sqlSelectColumn.PBMid(c2, 1);
                // ReSharper disable once InconsistentNaming
                char ch_ = '-';
                if (!string.IsNullOrEmpty(ch))
                    ch_ = ch[0];
                // An alias is accepted only after something that can end an operand. For example,
                // "t.name n" splits into "t.name" and "n", but "a + b" does not, because '+' comes
                // before the last space.
                if (ch_.In((char[])[')', ']', '\'', '"', '.', '_']) || (ch_ >= '0' && ch_ <= '9') || (ch_ >= 'a' && ch_ <= 'z') || (ch_ >= 'A' && ch_ <= 'Z'))
                {
                    column = sqlSelectColumn.PBLeft(c2);
                    separ = "";
                    alias = sqlSelectColumn.PBMid(oldTempInt1 + 1).PBTrim();
                }

                // A trailing END or ENDIF closes the expression and is not an alias. For example,
                // "CASE ... END" goes back to a whole column with no alias.
                if (!string.IsNullOrEmpty(alias) && (alias.Equals("end", StringComparison.OrdinalIgnoreCase) || alias.Equals("endif", StringComparison.OrdinalIgnoreCase)))
                {
                    column = column + separ + alias;
                    separ = "";
                    alias = "";
                }
            }
        }

        /// <summary>
        /// Tudy můžete přetvořit JSON na string.<br />
        /// Here you can turn JSON into a string.
        /// </summary>
        /// <param name="text"></param>
        /// <returns>Rozpoznaný text</returns>
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string? Deserialize(this string? text)
        {
            // "<NULL>" is the marker written by Serialize. A non-null text equal to the marker
            // also comes back as null.
            return text == "<NULL>" ? null : text;
        }

        /// <summary>
        /// Tudy můžete převést string na JSON.<br />
        /// This is how you can convert a string to JSON.
        /// </summary>
        /// <param name="text"></param>
        /// <returns>Rozpoznaný text</returns>
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Serialize(this string? text)
        {
            // Null becomes the marker text so it can be stored as a string and turned back into
            // null by Deserialize.
            return text ?? "<NULL>";
        }

        /// <summary>
        /// Úprava formátu textu typu a1^b1^c1^d1 - na a1^c1^d1, nebo a1^d1^d1 podle předané masky.<br />
        /// Formatting changes from a1^b1^c1^d1 - to a1^c1^d1, or a1^d1^d1 according to the mask passed.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="por"></param>
        /// <param name="defa"></param>
        /// <returns></returns>
        public static string Item2item(this string? str, string por, string defa)
        {
            // at[j] holds the position just before field j: at[1] is 0 and each '^' position
            // follows. Field j is then the text between at[j] and at[j + 1].
            PBArray<int> at = new PBArray<int>();
            int i, t;
            int alfa;
            int r;

            String? st;
            string x2;

            i = 1;
            at[i] = 0;
            t = 0;

            if (str == null)
                str = "";

            // Each '^' found adds one field, so at the end i is the field count.
            while (true)
            {
                t = str.PBPos("^", t + 1);
                if (t > 0)
                {
                    ++i;
                    at[i] = t;
                }
                else
                    break;
            }

            // This sentinel lets the last field end at the text's end. For "a1^b1^c1^d1", at is 0,
            // 3, 6, 9 and 12.
            at[i + 1] = str.Length + 1;
            // The field list accepts '^' as well as ',' as its separator.
            por = por.ReplaceAll("^", ",");
            x2 = "";

            t = 0;

            // Each number in por picks a source field. "1,3,4" gives "a1^c1^d1", and "1,4,4" gives
            // "a1^d1^d1".
            while (true)
            {
                alfa = t;
                t = (por + ",").PBPos(",", t + 1);
                if (t > 0)
                {
                    st = por.PBMid(alfa + 1, t - alfa - 1);
                    r = st.PBToInt();
                    // A number outside 1 to the field count yields defa for that position.
                    // Otherwise field r is cut out; for r = 3 that is PBMid(7, 2), which gives
                    // "c1".
                    if (r <= 0 || r > i)
                        st = defa;
                    else

                        st = str.PBMid(at[r] + 1, at[r + 1] - at[r] - 1);

                    x2 = x2 + st + "^";
                }
                else
                    break;
            }

            // Every item was followed by '^', so only the separator after the last item is
            // dropped.
            x2 = x2.PBLeft(x2.Length - 1);
            return x2;
        }

        /// <summary>
        /// Spojí neprázdné hodnoty.<br />
        /// Merges non-empty values.
        /// </summary>
        /// <param name="separator"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Major Code Smell", "S4274:Use a specific overload")]
        public static string JoinNotEmpty(string separator, params string[] values)
        {
            // Only values for which IsNotEmpty holds are joined, so skipped values leave no
            // doubled separators.
            return string.Join(separator, values.Where(s => s.IsNotEmpty()).ToArray());
        }

        /// <summary>
        /// Test kontrolního součtu textu.<br />
        /// Text checksum test.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int Agent_str_check(string? data)
        {
            int i, t, tis, rok, mes, den;
            DateTime dd;

            if (data == null) data = "";
            // The sum starts from a fixed seed. Each character then adds an integer quotient that
            // depends on its Asc value and its 1-based position.
            i = 172936530;
            t = data.Length;
            tis = 1;

            while (tis <= t)
            {
                // For example, if Asc gives 65 for the character at position 1, the term is 585222
                // / 67, which is 8734.
                i = i + (int)(585222 / (Asc(data.PBMid(tis, 1)) + (tis * 2)));
                ++tis;
            }

            // The result also depends on today's date, so the same text gives a different value on
            // another day. Two values are comparable only if both were computed on the same day.
            dd = DateTime.Today;
            rok = dd.Year;
            mes = dd.Month;
            den = dd.Day;

            // The date term divides by year * 3 + month * 7 + day * 23 using integer division.
            i = i + (int)(976447890 / (rok * 3 + mes * 7 + den * 23));
            return i;
        }

        /// <summary>
        /// Převádí data podle masky nebo konvertuje data na podporovaný "formát".<br />
        /// Converts data according to mask or converts data to supported "format".
        /// </summary>
        /// <param name="hodnota"></param>
        /// <param name="maska"></param>
        /// <returns></returns>
        public static string? Proved_masku(string? hodnota, string? maska)
        {
            string l_str;
            int i5, i6;

            // Null value or null mask returns null. After trimming and upper-casing, an empty
            // value or empty mask returns "".
            if (hodnota == null)
                return null;

            if (maska == null)
                return null;

            hodnota = PBUpper(PBTrim(hodnota));
            maska = PBUpper(PBTrim(maska));

            if (hodnota == "")
                return "";

            //────── Chybějící maska pro urči formát

            if (maska == "")
                return "";

            // A mask wrapped in double quotes is used without them.
            if (maska.StartsWithOrdinal("\"") && maska.EndsWithOrdinal("\""))
                maska = PBMid(maska, 2, maska.Length - 2);

            l_str = "";

            // i3 is the 1-based position in the mask that the current value character is matched
            // against.
            int i3 = 1;

            for (i5 = 1; i5 <= hodnota.Length; i5++)
            {
                string st = PBMid(hodnota, i5, 1);
                string st2 = PBMid(maska, i3, 1);
                // Mask literals, meaning anything other than a digit, A to Z, '?' or '#', are
                // skipped in this first pass.
                while ((string.CompareOrdinal(st2, "0") < 0 || string.CompareOrdinal(st2, "9") > 0)
                        && (string.CompareOrdinal(st2, "A") < 0 || string.CompareOrdinal(st2, "Z") > 0)
                        && st2 != "?" && st2 != "#" && st2 != "")
                {
                    ++i3;
                    st2 = PBMid(maska, i3, 1);
                }

                // Only letters and digits of the value are kept, so its punctuation is ignored. A
                // character equal to the fixed mask character at that place is dropped, because
                // the mask supplies it again later.
                if ((string.CompareOrdinal(st, "0") >= 0 && string.CompareOrdinal(st, "9") <= 0) || (string.CompareOrdinal(st, "A") >= 0 && string.CompareOrdinal(st, "Z") <= 0))
                {
                    if (st != st2)
                    {
                        l_str += st;
                    }
                    ++i3;
                }
            }

            // This scan from the end finds the rightmost run of '#'. i6 ends up at its last
            // position and i5 at its first; for "??-###" they are 6 and 4.
            i5 = 0;
            i6 = 0;

            int jt = maska.Length;

            while (jt >= 1)
            {
                string st = maska.PBMid(jt, 1);

                if (st == "#")
                {
                    if (i6 == 0)
                        i6 = jt;
                    i5 = jt;
                }
                else if (i5 != 0)
                    break;
                jt -= 1;
            }

            string l_str2 = "";
            i3 = 1;

            // The mask is rebuilt from left to right. Fixed letters, digits and literals are
            // copied, '?' takes the next kept character and '#' takes the next kept digit, and the
            // build stops once the kept characters run out.
            for (int i2 = 1; i2 <= maska.Length; i2++)
            {
                string st = PBMid(maska, i2, 1);
                string st2 = PBMid(l_str, i3, 1);

                if (st2 == "")
                {
                    break;
                }

                if ((string.CompareOrdinal(st, "0") >= 0 && string.CompareOrdinal(st, "9") <= 0) || (string.CompareOrdinal(st, "A") >= 0 && string.CompareOrdinal(st, "Z") <= 0))
                {
                    l_str2 += st;
                }
                else if (st == "?")
                {
                    l_str2 += st2;
                    ++i3;
                }
                else if (st == "#")
                {
                    // '#' passes over kept characters that are not digits before taking one.
                    while ((string.CompareOrdinal(st2, "0") < 0 || string.CompareOrdinal(st2, "9") > 0) && st2 != "")
                    {
                        i3 += 1;
                        st2 = PBMid(l_str, i3, 1);
                    }

                    l_str2 += st2;
                    ++i3;
                }
                else
                {
                    l_str2 += st;
                }
            }

            // A short result is padded. With a '#' run, the digits already placed in it move to
            // the right of the run and zeros fill in front; other unfilled '?' and '#' become '0'.
            string r_Z1 = "";
            if (l_str2.Length < maska.Length)
            {
                // Tracing "AB5" with "??-###": the build gives "AB-5", r_Z1 is "5", and it is
                // prefixed with PBFill("0", 2) to fill the three-place run.
                if (i5 != 0)
                {
                    r_Z1 = l_str2.PBMid(i5);
                    l_str2 = l_str2.PBLeft(i5 - 1);
                    l_str2 += maska.PBMid(l_str2.Length + 1, i5 - l_str2.Length - 1).ReplaceAll("?", "0").ReplaceAll("#", "0");
                    r_Z1 = r_Z1.PBLeft(i6 - i5 + 1) + maska.PBRight(maska.Length - i6);
                    r_Z1 = PBFill("0", maska.Length - i5 - r_Z1.Length + 1) + r_Z1;
                }
                else
                {
                    // Without a '#' run the rest of the mask is appended with '?' and '#' as '0'.
                    // For example, "A" with "???" gives "A00".
                    l_str2 += maska.PBMid(l_str2.Length + 1).ReplaceAll("?", "0").ReplaceAll("#", "0");
                }
            }
            return l_str2 + r_Z1;
        }

        /// <summary>
        /// Nahradí položku za jiný string.<br />
        /// Replaces item with another string.
        /// </summary>
        /// <param name="vcem"></param>
        /// <param name="ktery"></param>
        /// <param name="cim"></param>
        /// <returns></returns>
        public static string? Replace_item(string? vcem, int ktery, string? cim)
        {
            int i, t, r;

            if (vcem == null)
                return null;

            if (cim == null)
                cim = "";

            // Field numbers are 1-based. A zero or negative number leaves the text unchanged.
            if (ktery <= 0)
                return vcem;

            i = 0;
            t = 0;

            int delka = vcem.Length;

            // Each pass finds the end of the next '^'-separated field, with the last field ending
            // at length + 1. A number past the last field lets the loop run out, and the text is
            // returned unchanged.
            while (t <= delka)
            {
                r = t;
                t = PBPos(vcem, "^", r + 1);
                if (t <= 0)
                    t = delka + 1;

                ++i;
                // For example, "a^b^c" with field 2 and "X" replaces the 1 character at position 3
                // and gives "a^X^c".
                if (i == ktery)
                {
                    vcem = PBReplace(vcem, r + 1, t - r - 1, cim);
                    break;
                }
            }

            return vcem;
        }

        /// <summary>
        /// Odstraní jeden znak ze řetězce.<br />
        /// Removes one character from becomes a string.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static string TrimOneCharacter(this string str, char ch)
        {
            // The character is removed from both ends only when it is at both; a one-character
            // string equal to ch starts and ends with it, and then the result is empty.
            string st = str;
            if (st.StartsWithOrdinal(ch.ToString()) &&
                st.EndsWithOrdinal(ch.ToString())
                )
            {
                // Exactly one character is removed at each end. For example, "''x''" trimmed by a
                // quote becomes "'x'".
                st = st.Length > 1 ? st.Substring(1, st.Length - 2) : "";
            }
            return st;
        }

        /// <summary>
        /// Odstraní nepotřebné znaky v textu.<br />
        /// Deletes unnecessary characters in the text.
        /// </summary>
        /// <param name="label"></param>
        /// <returns></returns>
        public static string? NormalizeDetailLabel(this string? label)
        {
            // Null and empty labels are returned as they are.
            if (string.IsNullOrEmpty(label))
                return label;

            var tmp = "";
            // The passes repeat until one changes nothing, so combined suffixes are removed in any
            // order. For example, "Name (F3):" loses ':' and then "(F3)" in the first pass and the
            // trailing space next, leaving "Name".
            while (tmp != label)
            {
                tmp = label;
                if (label.EndsWithOrdinal(':'))
                    label = label.PBLeft(label.Length - 1);

                if (label.EndsWithOrdinal("(F3)"))
                    label = label.PBLeft(label.Length - 4);

                if (label.EndsWithOrdinal("(F3#)"))
                    label = label.PBLeft(label.Length - 5);

                if (label.EndsWithOrdinal("(#)"))
                    label = label.PBLeft(label.Length - 3);

                if (label.EndsWithOrdinal(' '))
                    label = label.PBLeft(label.Length - 1);

                if (label.EndsWithOrdinal("››"))
                    label = label.PBLeft(label.Length - 2);

                if (label.EndsWithOrdinal("»"))
                    label = label.PBLeft(label.Length - 1);

                if (label.EndsWithOrdinal(" ›"))
                    label = label.PBLeft(label.Length - 2);
            }
            return label;
        }

        /// <summary>
        /// Uzavře do řetězce jako soubor konvertovaný na řetězec base64.<br />
        /// Encloses as a file converted to base64 string as string.
        /// </summary>
        /// <param name="inFileName">Vstupní název souboru</param>
        /// <returns>Base64 Stream</returns>
        public static string FromFileToBase64(this string inFileName)
        {
            // A non-empty error text from the read is raised as an ApplicationException. Otherwise
            // all bytes are encoded.
            byte[] ba = inFileName.FileReadByteArray(out string err);

            if (!string.IsNullOrEmpty(err))
                throw new ApplicationException(err);

            string st = Convert.ToBase64String(ba);
            return st;
        }

        /// <summary>
        /// Převede řetězec base64 na soubor.<br />
        /// Converts a base64 string to a file.
        /// </summary>
        /// <param name="inStringBase64"></param>
        /// <param name="outFileName"></param>
        public static void FromBase64ToFile(this string inStringBase64, string outFileName)
        {
            // The base64 text is turned into bytes for the transform, and any whitespace in it is
            // ignored during decoding.
            byte[] inBytes = System.Text.Encoding.UTF8.GetBytes(inStringBase64);
            var len = inBytes.Length;

            Stream? outputStream = null;

            try
            {
                // Missing parent folders are created first. A bare file name has no directory
                // part, so this step is skipped.
                string? fileDirName = Path.GetDirectoryName(outFileName);
                if (!string.IsNullOrEmpty(fileDirName))
                {
                    Directory.CreateDirectory(fileDirName);
                }

                // FileMode.Create replaces an existing file.
                outputStream = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.None);

                FromBase64Transform decoder = new(FromBase64TransformMode.IgnoreWhiteSpaces);
                try
                {
                    var startInput = 0;
                    var sizeInput = len;

                    // Input over 10,000,000 bytes is decoded in 400,000-byte blocks.
                    // FromBase64Transform produces 3 bytes for each 4, so the 300,000-byte buffer
                    // holds one block's output exactly.
                    if (len > 10000000)
                    {
                        var sizeOutput = decoder.OutputBlockSize * 100000;
                        const int inSize = 400000;
                        var outArray = new byte[sizeOutput];

                        // The loop stops with at most 400,000 bytes left, and those go through the
                        // final block below with any padding.
                        while (sizeInput > inSize)
                        {
                            int written = decoder.TransformBlock(inBytes, startInput, inSize, outArray, 0);
                            startInput += inSize;
                            sizeInput -= inSize;
                            outputStream.Write(outArray, 0, written);
                        }
                    }
                    // Smaller input is decoded in this single final call from offset 0.
                    byte[] output = decoder.TransformFinalBlock(inBytes, startInput, sizeInput);
                    outputStream.Write(output, 0, output.Length);
                    outputStream.Flush();
                }
                finally
                {
                    // The transform is cleared even when decoding throws.
                    decoder.Clear();
                }
            }
            catch (ThreadAbortException)
            {
                // ThreadAbortException is rethrown as it is, not wrapped.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is rethrown as an ApplicationException naming the method and
                // target file, with the original message inside.
                throw new ApplicationException($"Error [{e.Message}] {nameof(FromBase64ToFile)} [{outFileName}]");
            }
            finally
            {
                // The stream is closed on success and on failure, and only if it was opened.
                outputStream?.Close();
            }
        }

        /// <summary>
        /// Převede řetězec base64 na pole bajtů.<br />
        /// Converts a base64 string to a byte array.
        /// </summary>
        /// <param name="inStringBase64"></param>
        /// <returns></returns>
        public static byte[] FromBase64ToArray(this string inStringBase64)
        {
            byte[] inBytes = System.Text.Encoding.UTF8.GetBytes(inStringBase64);
            var len = inBytes.Length;

            FromBase64Transform decoder = new(FromBase64TransformMode.IgnoreWhiteSpaces);
            try
            {
                var start = 0;

                // The whole input is decoded in one final block, with whitespace ignored and the
                // transform cleared afterwards.
                byte[] output = decoder.TransformFinalBlock(inBytes, start, len);
                return output;
            }
            finally
            {
                decoder.Clear();
            }
        }

        /// <summary>
        /// Builds a list that starts with rozk. Each character of samo is then tagged "|o|", each
        /// of oboj "|r|", and each of souh "|x|".
        /// </summary>
        private static string subRozklad()
        {
            var st = new StringBuilder(rozk);
            for (int i = 1; i <= samo.Length; ++i)
            {
                st.Append(samo.PBMid(i, 1) + "|o|");
            }
            for (int i = 1; i <= oboj.Length; ++i)
            {
                st.Append(oboj.PBMid(i, 1) + "|r|");
            }
            for (int i = 1; i <= souh.Length; ++i)
            {
                st.Append(souh.PBMid(i, 1) + "|x|");
            }
            return st.ToString();
        }

        /// <summary>
        /// Funkce rozdělí textový řetězec, který je předán jako parametr, na slabiky.<br />
        /// Function divides the text string. Is passed as a parameter, into syllables.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="lang"></param>
        /// <param name="rozklad"></param>
        /// <returns></returns>
        public static string? Slabikuj(this string? str, string lang, string rozklad = "")
        {
            {
                // When no pattern is given, one is built with one class letter per character. Any
                // position that is not one of c, a, o, r or x becomes a space and marks a word
                // break.
                if (rozklad == "")
                {
                    rozklad = Substitute(str, rozklSub) ?? "";
                    for (int i = 1; i <= rozklad.Length; ++i)
                    {
                        if (PBPos("caorx", PBMid(rozklad, i, 1)) == 0)
                            rozklad = PBReplace(rozklad, i, 1, " ");
                    }
                }

                string r = "";

                int t;
                // Spaces in the pattern split the text. Each piece before a break is syllabified
                // by a recursive call with its own part of the pattern, and the separator text is
                // appended unchanged followed by the PBCharStr(5) mark.
                int alfa = rozklad.PBPos(" ");

                while (alfa > 0)
                {
                    t = alfa + 1;

                    while (PBMid(rozklad, t, 1) == " ")
                    {
                        ++t;
                    }

                    // Text and pattern are cut at the same positions throughout, so they stay
                    // aligned.
                    r = r + PBLeft(str, alfa - 1).Slabikuj(lang, PBLeft(rozklad, alfa - 1)) + PBMid(str, alfa, t - alfa) + IntExtensions.PBCharStr(5);
                    str = PBMid(str, t);
                    rozklad = PBMid(rozklad, t);
                    alfa = rozklad.PBPos(" ");
                }

                // A syllable break, marked by PBCharStr(4), goes between two adjacent pattern
                // positions of the pairs "oo", "oa" or "ao". The left part, including the first of
                // the pair, is syllabified on its own.
                alfa = rozklad.PBPos("oo");

                if (alfa == 0)
                    alfa = rozklad.PBPos("oa");

                if (alfa == 0)
                    alfa = rozklad.PBPos("ao");

                while (alfa > 0)
                {
                    r = r + PBLeft(str, alfa).Slabikuj(lang, PBLeft(rozklad, alfa)) + IntExtensions.PBCharStr(4);
                    str = PBMid(str, alfa + 1);
                    rozklad = PBMid(rozklad, alfa + 1);

                    alfa = rozklad.PBPos("oo");

                    if (alfa == 0)
                        alfa = rozklad.PBPos("oa");

                    if (alfa == 0)
                        alfa = rozklad.PBPos("ao");
                }

                // The pattern is substituted again with rozklSub2 before the prefix and cluster
                // rules below.
                rozklad = Substitute(rozklad, rozklSub2) ?? "";

                // A "nej" prefix, in any letter case, is split off as its own syllable. A "ne"
                // prefix is checked after it, so both can be removed in turn.
                if (str.StartsWithOrdinalIgnoreCase("nej"))
                {
                    r += "nej" + IntExtensions.PBCharStr(4);
                    str = PBMid(str, 4);
                    rozklad = PBMid(rozklad, 4);
                }

                if (str.StartsWithOrdinalIgnoreCase("ne"))
                {
                    r += "ne" + IntExtensions.PBCharStr(4);
                    str = PBMid(str, 3);
                    rozklad = PBMid(rozklad, 3);
                }

                // A leading 'r' before 'o' or 'a' is treated as 'x' for the rules that follow.
                if (rozklad.StartsWithOrdinal("ro"))
                    rozklad = "xo" + PBMid(rozklad, 3);

                if (rozklad.StartsWithOrdinal("ra"))
                    rozklad = "xa" + PBMid(rozklad, 3);

                // While the pattern starts with "xxorx" and is longer than 4, the first 4
                // characters become a syllable. Then a leading "xxo" takes 3 characters while the
                // pattern is longer than 4.
                while (rozklad.StartsWithOrdinal("xxorx") && rozklad.Length > 4)
                {
                    r = r + PBLeft(str, 4) + IntExtensions.PBCharStr(4);
                    str = PBMid(str, 5);
                    rozklad = PBMid(rozklad, 5);
                }

                while (rozklad.StartsWithOrdinal("xxo") && rozklad.Length > 4)
                {
                    r = r + PBLeft(str, 3) + IntExtensions.PBCharStr(4);
                    str = PBMid(str, 4);
                    rozklad = PBMid(rozklad, 4);
                }

                // n collects the syllables cut from the end, with the newest one placed in front.
                string n = "";

                // Tail patterns are tried in this order and the first one the substituted pattern
                // ends with wins, so "xrox" is tried before "xox".
                PBArray<string> DL_SLYV = new(new string[] { "xrox", "xoxx", "xorx", "xox", "xor", "xro", "ro", "xr", "xo" });
                while (true)
                {
                    string col1 = Substitute(rozklad, rozklSub3);

                    alfa = 0;

                    int l = DL_SLYV.Count;
                    // DL_SLYV is read at indexes 1 to Count.
                    for (int i = 1; i <= l; ++i)
                    {
                        if (PBRight(col1, PBLen(DL_SLYV[i])) == DL_SLYV[i])
                        {
                            alfa = PBLen(DL_SLYV[i]);
                            break;
                        }
                    }

                    // When no tail pattern matches, no more syllables are cut from the end.
                    if (alfa == 0)
                        break;

                    int thisLen = PBLen(str);

                    // This steps back one pattern position per tail letter. A position holding 'a'
                    // or 'c' moves back two.
                    for (int j = 1; j <= alfa; ++j)
                    {
                        if (PBMid(rozklad, thisLen, 1) == "a")
                            thisLen -= 2;
                        else if (PBMid(rozklad, thisLen, 1) == "c")
                            thisLen -= 2;
                        else
                            thisLen--;
                    }

                    // The cut is refused when only "x", "xx" or "cc" would remain, so such a
                    // remainder stays attached to the next syllable.
                    if (PBLeft(rozklad, thisLen) == "x" || PBLeft(rozklad, thisLen) == "xx" || PBLeft(rozklad, thisLen) == "cc")
                        break;

                    // For example, a tail matching "xox" with no 'a' or 'c' in its last three
                    // positions moves the last three characters of str to the front of n.
                    if (n == "")
                        n = PBMid(str, thisLen + 1);
                    else
                        n = PBMid(str, thisLen + 1) + IntExtensions.PBCharStr(4) + n;

                    str = PBLeft(str, thisLen);
                    rozklad = PBLeft(rozklad, thisLen);
                }

                // Leading syllables, the remaining text and the cut tail are joined with one
                // syllable mark between parts. A mark left at the end of r is dropped when nothing
                // follows it.
                if (str != "" && n != "")
                    n = IntExtensions.PBCharStr(4) + n;

                if (str == "" && r != "" && PBRight(r, 1) == IntExtensions.PBCharStr(4))
                    r = PBLeft(r, PBLen(r) - 1);

                r = r + str + n;
                // Doubled syllable marks left by the joins are merged into one.
                alfa = r.PBPos(IntExtensions.PBCharStr(4) + IntExtensions.PBCharStr(4));

                while (alfa > 0)
                {
                    r = r.PBReplace(alfa, 1, "");
                    alfa = r.PBPos(IntExtensions.PBCharStr(4) + IntExtensions.PBCharStr(4));
                }
                return r;
            }
        }

    }
}
