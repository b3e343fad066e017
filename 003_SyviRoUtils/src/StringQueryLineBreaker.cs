/*
 * Reformats a T-SQL batch string through six text-to-text passes that Format runs in a fixed
 * order: lowercasing keywords, rewriting 'N in (select N ...)' tests to exists, bracketing
 * IF/WHILE conditions and CASE expressions, adding or removing line breaks around clauses, and
 * splitting SELECT lists that have multi-line items. Every pass first calls tokenize on its own
 * input, because an earlier pass may change the text length and so move token offsets. Text
 * changes only in a few ways: characters are lowercased in place, brackets are inserted, the
 * whitespace gap between two adjacent tokens is replaced, or an 'N [not] in ' span is replaced by
 * a word. Edits are collected first and applied in one ascending sweep. The only shared state is
 * the static read-only word sets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyviRo.Utils
{
    public static class StringQueryLineBreaker
    {
        /// <summary>
        /// Token kinds produced by tokenize; Text is a single-quoted literal and QuotedIdentifier a
        /// square-bracketed name, both kept whole so their contents are never matched as keywords
        /// or symbols.
        /// </summary>
        private enum tokenTypeEnum
        {
            Word,
            Symbol,
            Text,
            Comment,
            QuotedIdentifier,
        }

        /// <summary>
        /// Half-open span [Start, Start+Length) into the exact string that was tokenized; the
        /// offsets mean nothing against any other string, including a pass's output.
        /// </summary>
        private struct sqlToken
        {
            public int Start;
            public int Length;
            public tokenTypeEnum Type;
        }

        /// <summary>
        /// Words lowercased wherever they occur as plain words: the union of two reserved-word
        /// lists, compared case-insensitively.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> lowerCaseWords = createLowerCaseWords();

        /// <summary>
        /// Function names, lowercased only when the next non-comment token is '(', so the same word
        /// without a following bracket keeps its case.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> functionWords = new HashSet<string>(TaltatiaConstants.ConstSqlFunctions, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Words that end an IF or WHILE condition in addIfWhileBrackets, where the controlled
        /// statement begins; they are checked only outside brackets and outside an open CASE.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> conditionEndWords = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "begin", "select", "insert", "update", "delete",
            "declare", "set", "setuser", "use", "open", "fetch", "close", "deallocate",
            "create", "drop", "alter", "truncate",
            "print", "raiserror", "exec", "execute", "return", "waitfor", "dump",
            "goto", "break", "continue", "commit", "rollback", "if", "while", "else",
            "kill", "grant", "revoke", "deny"
        };

        /// <summary>
        /// Keywords that addLineBreaks puts on a new line, subject to the exceptions handled there.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> enterBeforeWords = new HashSet<string>(TaltatiaConstants.ConstEnterBefore, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Words that start a new line inside an active FROM clause; the comma is left out because
        /// addLineBreaks handles commas in FROM as symbols.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> fromSeparatorWords = createFromSeparatorWords();

        /// <summary>
        /// Words that close an active FROM clause at the same bracket depth, cancel the pending AS
        /// break after a procedure parameter list, reset procedure header state 2, and, together
        /// with from and into, end a SELECT list.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> fromEndWords = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "where", "group", "having", "order", "union", "option",
            "at", "for", "into", "open", "fetch", "close", "declare",
            "begin", "end", "select", "insert", "update", "delete", "if",
            "while", "set", "setuser", "use", "create", "drop", "alter",
            "print", "raiserror", "exec", "execute", "return", "waitfor", "dump",
            "goto", "commit", "rollback", "when", "else",
            "#testerr", "#testerror", "#end", "#endcursor"
        };

        /// <summary>
        /// Built from fromEndWords, so it must stay declared after that field: static initializers
        /// run in text order, and fromEndWords would otherwise still be null here.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly HashSet<string> selectListEndWords = createSelectListEndWords();

        /// <summary>
        /// Pass order matters. addCaseBrackets runs before addLineBreaks and
        /// splitMultiLineSelectItems because when, else and end are in fromEndWords; once a
        /// CASE...END is inside brackets, its words sit at a deeper depth and no longer end a FROM
        /// clause or SELECT list early. rewriteInToExists runs before addIfWhileBrackets, so a
        /// rewritten 'if exists(...)' is already seen as bracketed.
        /// </summary>
        public static string Format(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            string result = lowerCaseKeywords(sql);
            result = rewriteInToExists(result);
            result = addIfWhileBrackets(result);
            result = addCaseBrackets(result);
            result = addLineBreaks(result);
            result = splitMultiLineSelectItems(result);
            return result;
        }

        private static bool isWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        /// <summary>
        /// Splits sql into tokens in one left-to-right scan. Whitespace between tokens is dropped
        /// and every other character lands in exactly one token, so the gap between two adjacent
        /// tokens is only whitespace. An unterminated comment, literal or bracketed name runs to
        /// the end of the string. Double quotes get no special handling and come out as Symbol
        /// tokens.
        /// </summary>
        private static List<sqlToken> tokenize(string sql)
        {
            List<sqlToken> tokens = new List<sqlToken>();
            int length = sql.Length;
            int index = 0;
            while (index < length)
            {
                char c = sql[index];
                if (char.IsWhiteSpace(c))
                {
                    index++;
                    continue;
                }
                if (c == '/' && index + 1 < length && sql[index + 1] == '*')
                {
                    int start = index;
                    int depth = 1;
                    index += 2;
                    while (index < length && depth > 0)
                    {
                        if (sql[index] == '/' && index + 1 < length && sql[index + 1] == '*')
                        {
                            depth++;
                            index += 2;
                        }
                        else if (sql[index] == '*' && index + 1 < length && sql[index + 1] == '/')
                        {
                            depth--;
                            index += 2;
                        }
                        else
                        {
                            index++;
                        }
                    }
                    tokens.Add(new sqlToken { Start = start, Length = index - start, Type = tokenTypeEnum.Comment });
                    continue;
                }
                // '--' and '//' both start a line comment, which stops before the line break, so
                // the newline stays in the following gap.
                if ((c == '-' || c == '/') && index + 1 < length && sql[index + 1] == c)
                {
                    int start = index;
                    while (index < length && sql[index] != '\n' && sql[index] != '\r')
                    {
                        index++;
                    }
                    tokens.Add(new sqlToken { Start = start, Length = index - start, Type = tokenTypeEnum.Comment });
                    continue;
                }
                if (c == '\'')
                {
                    int start = index;
                    index++;
                    while (index < length)
                    {
                        if (sql[index] == '\'')
                        {
                            // A doubled quote is an escaped quote inside the literal; for example
                            // 'it''s' is one Text token of 7 characters.
                            if (index + 1 < length && sql[index + 1] == '\'')
                            {
                                index += 2;
                                continue;
                            }
                            index++;
                            break;
                        }
                        index++;
                    }
                    tokens.Add(new sqlToken { Start = start, Length = index - start, Type = tokenTypeEnum.Text });
                    continue;
                }
                if (c == '[')
                {
                    int start = index;
                    index++;
                    while (index < length)
                    {
                        if (sql[index] == ']')
                        {
                            // ']]' is an escaped bracket inside the name, following the same rule
                            // as doubled quotes.
                            if (index + 1 < length && sql[index + 1] == ']')
                            {
                                index += 2;
                                continue;
                            }
                            index++;
                            break;
                        }
                        index++;
                    }
                    tokens.Add(new sqlToken { Start = start, Length = index - start, Type = tokenTypeEnum.QuotedIdentifier });
                    continue;
                }
                if (isWordChar(c))
                {
                    int start = index;
                    while (index < length && isWordChar(sql[index]))
                    {
                        index++;
                    }
                    tokens.Add(new sqlToken { Start = start, Length = index - start, Type = tokenTypeEnum.Word });
                    continue;
                }
                // Any other character, including '(', ')', ',', ';', '.' and operators, is a
                // one-character Symbol, so '<>' becomes two tokens.
                tokens.Add(new sqlToken { Start = index, Length = 1, Type = tokenTypeEnum.Symbol });
                index++;
            }
            return tokens;
        }

        /// <summary>
        /// Whole-token, case-insensitive match; the length test comes first, so 'in' does not match
        /// 'int'.
        /// </summary>
        private static bool tokenEquals(string sql, sqlToken token, string word)
        {
            if (token.Length != word.Length) return false;
            return string.Compare(sql, token.Start, word, 0, word.Length, System.StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string tokenText(string sql, sqlToken token)
        {
            return sql.Substring(token.Start, token.Length);
        }

        /// <summary>
        /// Searches strictly before index and returns -1 when only comments, or nothing, come
        /// before it.
        /// </summary>
        private static int prevNonComment(List<sqlToken> tokens, int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (tokens[i].Type != tokenTypeEnum.Comment) return i;
            }
            return -1;
        }

        /// <summary>
        /// Unlike prevNonComment this includes index itself, so callers pass index + 1 to look past
        /// the current token.
        /// </summary>
        private static int nextNonComment(List<sqlToken> tokens, int index)
        {
            for (int i = index; i < tokens.Count; i++)
            {
                if (tokens[i].Type != tokenTypeEnum.Comment) return i;
            }
            return -1;
        }

        private static HashSet<string> createLowerCaseWords()
        {
            HashSet<string> words = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            words.UnionWith(TaltatiaConstants.ReserverdWords1);
            words.UnionWith(TaltatiaConstants.ReserverdWords4);
            return words;
        }

        /// <summary>
        /// Lowercases in place each Word token that is a reserved word, or a function word followed
        /// by '('. Only letter case changes, so the length and every offset stay the same. The char
        /// array is created at the first change, and the original string instance is returned when
        /// nothing needed lowercasing.
        /// </summary>
        private static string lowerCaseKeywords(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            char[] chars = null;
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type != tokenTypeEnum.Word) continue;
                char first = sql[token.Start];
                // Words starting with '@' or '#' are never lowercased.
                if (first == '@' || first == '#') continue;
                // A word after '.', such as Name in 't . Name', is left alone; the look-back skips
                // whitespace only, not comments.
                if (isAfterDot(sql, token)) continue;
                string word = tokenText(sql, token);
                bool isKeyword = lowerCaseWords.Contains(word);
                if (!isKeyword && functionWords.Contains(word) && isFollowedByOpenBracket(sql, tokens, index))
                {
                    isKeyword = true;
                }
                if (!isKeyword) continue;
                for (int i = token.Start; i < token.Start + token.Length; i++)
                {
                    char c = sql[i];
                    char lower = char.ToLowerInvariant(c);
                    if (c != lower)
                    {
                        if (chars == null) chars = sql.ToCharArray();
                        chars[i] = lower;
                    }
                }
            }
            return chars == null ? sql : new string(chars);
        }

        private static bool isAfterDot(string sql, sqlToken token)
        {
            int i = token.Start - 1;
            while (i >= 0)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i--; continue; }
                return c == '.';
            }
            return false;
        }

        private static bool isFollowedByOpenBracket(string sql, List<sqlToken> tokens, int index)
        {
            int next = nextNonComment(tokens, index + 1);
            return next >= 0 && tokens[next].Type == tokenTypeEnum.Symbol && sql[tokens[next].Start] == '(';
        }

        /// <summary>
        /// Rewrites 'N in (select N from|where|)' to 'exists(select N ...)', and 'N not in (...)'
        /// to 'not exists(...)', where both N are the same digit string. For example, 'where 1 in
        /// (select 1 from t)' becomes 'where exists(select 1 from t)': the replaced span runs from
        /// the operand's start up to the '(' start, so the operand, 'in' and the whitespace before
        /// '(' are removed. Matches are found in token order, so the recorded spans are already
        /// ascending for the single rebuild sweep.
        /// </summary>
        private static string rewriteInToExists(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            List<int> replaceStarts = null;
            List<int> replaceEnds = null;
            List<string> replaceWords = null;
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type != tokenTypeEnum.Word || !tokenEquals(sql, token, "in")) continue;
                bool isNot = false;
                int operandIndex = index - 1;
                if (operandIndex >= 0 && tokens[operandIndex].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[operandIndex], "not"))
                {
                    isNot = true;
                    operandIndex--;
                }
                // The operand must be a Word made only of digits; 'x in (...)' or '@a in (...)' is
                // never rewritten.
                if (operandIndex < 0 || tokens[operandIndex].Type != tokenTypeEnum.Word || !isIntegerLiteral(sql, tokens[operandIndex])) continue;
                if (operandIndex > 0)
                {
                    sqlToken before = tokens[operandIndex - 1];
                    // If the token before the operand is a symbol, it must be '(' or ','. It must
                    // also not be a literal or bracketed name, so '= 1 in' or 'a + 1 in' stays as
                    // it is. A preceding word or comment, or no token at all, is accepted.
                    if (before.Type == tokenTypeEnum.Symbol && sql[before.Start] != '(' && sql[before.Start] != ',') continue;
                    if (before.Type == tokenTypeEnum.Text || before.Type == tokenTypeEnum.QuotedIdentifier) continue;
                }
                // Four tokens must follow 'in': '(', 'select', the same number and a terminator.
                // They are taken as the exact next tokens, so a comment anywhere between them
                // prevents the match.
                if (index + 4 >= tokens.Count) continue;
                if (tokens[index + 1].Type != tokenTypeEnum.Symbol || sql[tokens[index + 1].Start] != '(') continue;
                if (tokens[index + 2].Type != tokenTypeEnum.Word || !tokenEquals(sql, tokens[index + 2], "select")) continue;
                // The select item must repeat the operand's digits exactly, compared ordinally, so
                // '1 in (select 01 from t)' does not match.
                if (tokens[index + 3].Type != tokenTypeEnum.Word || tokens[index + 3].Length != tokens[operandIndex].Length || string.Compare(sql, tokens[index + 3].Start, sql, tokens[operandIndex].Start, tokens[operandIndex].Length, System.StringComparison.Ordinal) != 0) continue;
                sqlToken keyword = tokens[index + 4];
                // After 'select N' must come from, where or ')', so 'select 1 + x' or 'select 1,
                // x' is not rewritten.
                bool endsOperand = (keyword.Type == tokenTypeEnum.Word && (tokenEquals(sql, keyword, "from") || tokenEquals(sql, keyword, "where"))) ||
                    (keyword.Type == tokenTypeEnum.Symbol && sql[keyword.Start] == ')');
                if (!endsOperand) continue;
                if (replaceStarts == null) replaceStarts = new List<int>();
                if (replaceEnds == null) replaceEnds = new List<int>();
                if (replaceWords == null) replaceWords = new List<string>();
                replaceStarts.Add(tokens[operandIndex].Start);
                replaceEnds.Add(tokens[index + 1].Start);
                replaceWords.Add(isNot ? "not exists" : "exists");
            }
            if (replaceStarts == null) return sql;
            StringBuilder sb = new StringBuilder(sql.Length);
            int pos = 0;
            for (int i = 0; i < replaceStarts.Count; i++)
            {
                sb.Append(sql, pos, replaceStarts[i] - pos);
                sb.Append(replaceWords[i]);
                pos = replaceEnds[i];
            }
            sb.Append(sql, pos, sql.Length - pos);
            return sb.ToString();
        }

        private static bool isIntegerLiteral(string sql, sqlToken token)
        {
            for (int i = token.Start; i < token.Start + token.Length; i++)
            {
                if (!char.IsDigit(sql[i])) return false;
            }
            return true;
        }

        private static string addIfWhileBrackets(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            List<KeyValuePair<int, char>> inserts = new List<KeyValuePair<int, char>>();
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type != tokenTypeEnum.Word) continue;
                if (!tokenEquals(sql, token, "if") && !tokenEquals(sql, token, "while")) continue;
                // condStart and condEnd hold the first and last non-comment tokens of the
                // condition; depth counts open brackets and caseDepth counts open CASE words, both
                // relative to the if/while.
                int condStart = -1;
                int condEnd = -1;
                int depth = 0;
                int caseDepth = 0;
                for (int j = index + 1; j < tokens.Count; j++)
                {
                    sqlToken current = tokens[j];
                    if (current.Type == tokenTypeEnum.Symbol)
                    {
                        char sign = sql[current.Start];
                        if (sign == '(')
                        {
                            depth++;
                        }
                        else if (sign == ')')
                        {
                            // A ')' with nothing open belongs to an enclosing bracket, so the
                            // condition ends before it.
                            if (depth == 0) break;
                            depth--;
                        }
                        else if (sign == ';' && depth == 0)
                        {
                            break;
                        }
                    }
                    else if (current.Type == tokenTypeEnum.Word && depth == 0)
                    {
                        // At depth 0 a word starting with '#' ends the condition, and so does an
                        // END that closes no CASE within the condition.
                        if (sql[current.Start] == '#') break;
                        // Inside a CASE, words such as else or select do not end the condition
                        // until its END is reached.
                        if (tokenEquals(sql, current, "case")) caseDepth++;
                        else if (tokenEquals(sql, current, "end"))
                        {
                            if (caseDepth > 0) caseDepth--;
                            else break;
                        }
                        else if (caseDepth == 0 && conditionEndWords.Contains(tokenText(sql, current)))
                        {
                            break;
                        }
                    }
                    // The token that ends the scan never reaches this point; comments are passed
                    // over, so a comment at the end stays outside the inserted ')'.
                    if (current.Type == tokenTypeEnum.Comment) continue;
                    if (condStart == -1) condStart = j;
                    condEnd = j;
                }
                // No condition tokens, as with 'if' directly followed by 'select' or at the end of
                // the text: nothing is inserted.
                if (condStart == -1) continue;
                if (isBracketedCondition(sql, tokens, condStart, condEnd)) continue;
                inserts.Add(new KeyValuePair<int, char>(tokens[condStart].Start, '('));
                inserts.Add(new KeyValuePair<int, char>(tokens[condEnd].Start + tokens[condEnd].Length, ')'));
            }
            return applyInserts(sql, inserts);
        }

        /// <summary>
        /// True when the condition, after an optional leading not and an optional exists, starts
        /// with '(' and its matching ')' is exactly condEnd. '(a=1) and (b=2)' gives false because
        /// the first group closes before condEnd, so the whole condition gets wrapped; 'not exists
        /// (select 1)' gives true.
        /// </summary>
        private static bool isBracketedCondition(string sql, List<sqlToken> tokens, int condStart, int condEnd)
        {
            int index = condStart;
            if (tokens[index].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[index], "not"))
            {
                index = nextNonComment(tokens, index + 1);
                // If not or exists is the last condition token, there is no bracket to test.
                if (index < 0 || index > condEnd) return false;
            }
            if (tokens[index].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[index], "exists"))
            {
                index = nextNonComment(tokens, index + 1);
                if (index < 0 || index > condEnd) return false;
            }
            if (tokens[index].Type != tokenTypeEnum.Symbol || sql[tokens[index].Start] != '(') return false;
            int depth = 0;
            for (int i = index; i <= condEnd; i++)
            {
                if (tokens[i].Type != tokenTypeEnum.Symbol) continue;
                char sign = sql[tokens[i].Start];
                if (sign == '(')
                {
                    depth++;
                }
                else if (sign == ')')
                {
                    depth--;
                    // The first bracket that returns to depth 0 decides the result: it must be the
                    // last condition token.
                    if (depth == 0) return i == condEnd;
                }
            }
            // The opening bracket is not closed within the condition.
            return false;
        }

        /// <summary>
        /// Wraps each CASE ... END that has a matching END in brackets, unless the previous
        /// non-comment token is '(' and the next one after END is ')'. Matching counts only case
        /// and end words, and brackets play no part; a CASE without a matching END is left alone.
        /// Nested CASEs are visited separately, so both 'x = case when case ... end = 1 then 2 end'
        /// expressions get their own brackets.
        /// </summary>
        private static string addCaseBrackets(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            List<KeyValuePair<int, char>> inserts = new List<KeyValuePair<int, char>>();
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type != tokenTypeEnum.Word || !tokenEquals(sql, token, "case")) continue;
                int depth = 1;
                int endIndex = -1;
                for (int j = index + 1; j < tokens.Count; j++)
                {
                    sqlToken current = tokens[j];
                    if (current.Type != tokenTypeEnum.Word) continue;
                    if (tokenEquals(sql, current, "case"))
                    {
                        depth++;
                    }
                    else if (tokenEquals(sql, current, "end"))
                    {
                        depth--;
                        if (depth == 0)
                        {
                            endIndex = j;
                            break;
                        }
                    }
                }
                if (endIndex == -1) continue;
                int before = prevNonComment(tokens, index);
                int after = nextNonComment(tokens, endIndex + 1);
                // '(case ... end)' is left unchanged, but '(case ... end + 1)' still gets its own
                // brackets, because the token after END is not ')'.
                bool alreadyBracketed = before >= 0 && tokens[before].Type == tokenTypeEnum.Symbol && sql[tokens[before].Start] == '(' &&
                    after >= 0 && tokens[after].Type == tokenTypeEnum.Symbol && sql[tokens[after].Start] == ')';
                if (alreadyBracketed) continue;
                inserts.Add(new KeyValuePair<int, char>(token.Start, '('));
                inserts.Add(new KeyValuePair<int, char>(tokens[endIndex].Start + tokens[endIndex].Length, ')'));
            }
            return applyInserts(sql, inserts);
        }

        /// <summary>
        /// Inserts single characters at original offsets. Each character goes before the original
        /// character at its offset, because pos is set to the offset without skipping anything. For
        /// example, 'if a=1' with inserts (3,'(') and (6,')') gives 'if (a=1)'. Inserts are sorted
        /// first because callers record them per keyword, not in text order.
        /// </summary>
        private static string applyInserts(string sql, List<KeyValuePair<int, char>> inserts)
        {
            if (inserts.Count == 0) return sql;
            inserts.Sort((a, b) => a.Key.CompareTo(b.Key));
            StringBuilder sb = new StringBuilder(sql.Length + inserts.Count);
            int pos = 0;
            foreach (KeyValuePair<int, char> insert in inserts)
            {
                sb.Append(sql, pos, insert.Key - pos);
                sb.Append(insert.Value);
                pos = insert.Key;
            }
            sb.Append(sql, pos, sql.Length - pos);
            return sb.ToString();
        }

        private static HashSet<string> createFromSeparatorWords()
        {
            HashSet<string> words = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string word in TaltatiaConstants.ConstEndTab)
            {
                if (word != ",") words.Add(word);
            }
            return words;
        }

        /// <summary>
        /// One pending replacement: the characters from the dictionary key up to End are replaced
        /// by Text. The key is always the end of one token and End the start of the next token, so
        /// an edit covers exactly one whitespace gap and no two edits overlap.
        /// </summary>
        private struct gapEdit
        {
            public int End;
            public string Text;
        }

        /// <summary>
        /// Adds or removes line breaks in the gaps between tokens while tracking bracket depth and
        /// a few clause states. All edits go into one dictionary keyed by gap start, where a later
        /// edit for the same gap replaces the earlier one, and applyGapEdits applies them at the
        /// end. A break replaces the whole gap with CRLF, so no indentation is added.
        /// </summary>
        private static string addLineBreaks(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            Dictionary<int, gapEdit> edits = new Dictionary<int, gapEdit>();
            int depth = 0;
            // Stack of bracket depths at which a FROM clause is open. The top entry is active only
            // when it equals the current depth. Entries are dropped when a ')' leaves their depth,
            // when a fromEndWords word appears at that depth, or at a top-level ';'.
            List<int> fromDepths = new List<int>();
            // Depth of a BETWEEN still waiting for its AND, or -1; that AND stays on the line with
            // the BETWEEN instead of starting a new line.
            int betweenDepth = -1;
            // 0 means no header, 1 follows create or alter, and 2 follows create/alter [or]
            // procedure, proc or function; in state 2 the next '(' opens the parameter list.
            int createState = 0;
            // Depth inside a procedure parameter list, or -1; each comma at this depth starts a
            // new line.
            int pendingAsDepth = -1;
            // Set when that parameter list closes; the next 'as' word then starts a new line,
            // unless a fromEndWords word comes first.
            bool asBreakPending = false;
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type == tokenTypeEnum.Symbol)
                {
                    char sign = sql[token.Start];
                    if (sign == '(')
                    {
                        depth++;
                        // At the first '(' after a procedure or function header, the first
                        // parameter goes on its own line unless the list is empty, as in '()'.
                        if (createState == 2)
                        {
                            createState = 0;
                            pendingAsDepth = depth;
                            int next = nextNonComment(tokens, index + 1);
                            if (next >= 0 && (tokens[next].Type != tokenTypeEnum.Symbol || sql[tokens[next].Start] != ')'))
                            {
                                addBreakBefore(sql, tokens, index + 1, edits);
                            }
                        }
                    }
                    else if (sign == ')')
                    {
                        depth--;
                        // Closing a bracket ends any FROM clause, BETWEEN or parameter list opened
                        // inside it.
                        while (fromDepths.Count > 0 && fromDepths[fromDepths.Count - 1] > depth)
                        {
                            fromDepths.RemoveAt(fromDepths.Count - 1);
                        }
                        if (betweenDepth > depth) betweenDepth = -1;
                        if (pendingAsDepth > depth)
                        {
                            pendingAsDepth = -1;
                            asBreakPending = true;
                        }
                    }
                    else if (sign == ',')
                    {
                        // A comma in a parameter list or an active FROM is moved to the end of the
                        // previous line, and the next item starts a new line. For example, 'a\n ,
                        // b' becomes 'a,\r\nb': the join removes the gap before the comma, then
                        // the break replaces the gap after it.
                        if (pendingAsDepth == depth)
                        {
                            addJoinBefore(sql, tokens, index, edits, "");
                            addBreakBefore(sql, tokens, index + 1, edits);
                        }
                        else if (fromDepths.Count > 0 && fromDepths[fromDepths.Count - 1] == depth)
                        {
                            addJoinBefore(sql, tokens, index, edits, "");
                            addBreakBefore(sql, tokens, index + 1, edits);
                        }
                    }
                    else if (sign == ';' && depth == 0)
                    {
                        // A top-level ';' ends the statement, so every clause state is reset.
                        fromDepths.Clear();
                        betweenDepth = -1;
                        createState = 0;
                        pendingAsDepth = -1;
                        asBreakPending = false;
                    }
                    continue;
                }
                if (token.Type != tokenTypeEnum.Word) continue;
                string word = tokenText(sql, token);
                // create and alter always restart the header state. In state 1, or keeps it, as in
                // 'create or alter'; one of the routine words advances it to 2; and any other word
                // drops it.
                if (tokenEquals(sql, token, "create") || tokenEquals(sql, token, "alter"))
                {
                    createState = 1;
                }
                else if (createState == 1)
                {
                    if (tokenEquals(sql, token, "procedure") || tokenEquals(sql, token, "proc") || tokenEquals(sql, token, "function"))
                    {
                        createState = 2;
                    }
                    else if (!tokenEquals(sql, token, "or"))
                    {
                        createState = 0;
                    }
                }
                else if (createState == 2 && fromEndWords.Contains(word))
                {
                    // A fromEndWords word before any '(' means the header has no bracketed
                    // parameter list.
                    createState = 0;
                }
                if (asBreakPending)
                {
                    if (tokenEquals(sql, token, "as"))
                    {
                        addBreakBefore(sql, tokens, index, edits);
                        asBreakPending = false;
                    }
                    else if (fromEndWords.Contains(word))
                    {
                        asBreakPending = false;
                    }
                }
                bool fromActive = fromDepths.Count > 0 && fromDepths[fromDepths.Count - 1] == depth;
                // A FROM-ending word at the FROM's own depth closes the FROM first, so that word
                // is then handled like any other keyword.
                if (fromActive && fromEndWords.Contains(word))
                {
                    fromDepths.RemoveAt(fromDepths.Count - 1);
                    fromActive = false;
                }
                // In an active FROM, separator words are handled here rather than by
                // enterBeforeWords. Only the first of consecutive separator words gets a break; a
                // separator directly after another separator stays on the same line.
                if (fromActive && fromSeparatorWords.Contains(word))
                {
                    int previous = prevNonComment(tokens, index);
                    bool separatorLead = previous >= 0 && tokens[previous].Type == tokenTypeEnum.Word && fromSeparatorWords.Contains(tokenText(sql, tokens[previous]));
                    if (!separatorLead) addBreakBefore(sql, tokens, index, edits);
                }
                else if (tokenEquals(sql, token, "between"))
                {
                    // Remembers the BETWEEN's depth so that its AND is recognized below.
                    betweenDepth = depth;
                }
                else if (tokenEquals(sql, token, "and") && betweenDepth == depth)
                {
                    // The AND of a BETWEEN gets no break before it, and a line break right after
                    // it becomes one space, keeping 'between x and y' together.
                    betweenDepth = -1;
                    addJoinAfter(sql, tokens, index, edits);
                }
                else if (enterBeforeWords.Contains(word))
                {
                    // Another line-starting keyword at the same depth means no AND is awaited for
                    // the BETWEEN any more.
                    if (betweenDepth == depth) betweenDepth = -1;
                    // group and order start a line only when followed by by; continue skips the
                    // remaining rules for that word.
                    if (tokenEquals(sql, token, "group") || tokenEquals(sql, token, "order"))
                    {
                        int next = nextNonComment(tokens, index + 1);
                        if (!(next >= 0 && tokens[next].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[next], "by"))) continue;
                    }
                    // 'else if' is kept on one line: a line break between the two words becomes a
                    // single space.
                    if (tokenEquals(sql, token, "if"))
                    {
                        int previous = prevNonComment(tokens, index);
                        if (previous >= 0 && tokens[previous].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[previous], "else"))
                        {
                            addJoinBefore(sql, tokens, index, edits, " ");
                            continue;
                        }
                    }
                    // The or of 'create or alter', and the alter after that or, do not start new
                    // lines.
                    if (tokenEquals(sql, token, "or"))
                    {
                        int previous = prevNonComment(tokens, index);
                        if (previous >= 0 && tokens[previous].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[previous], "create")) continue;
                    }
                    if (tokenEquals(sql, token, "alter"))
                    {
                        int previous = prevNonComment(tokens, index);
                        if (previous >= 0 && tokens[previous].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[previous], "or")) continue;
                    }
                    // from is pushed as an open FROM even when no break is added, so the comma and
                    // separator rules still apply to its table list.
                    if (tokenEquals(sql, token, "from"))
                    {
                        fromDepths.Add(depth);
                        int previous = prevNonComment(tokens, index);
                        if (previous >= 0 && tokens[previous].Type == tokenTypeEnum.Word)
                        {
                            // No break is added in 'delete from', 'fetch from', or 'fetch
                            // next|prior|first|last from'.
                            if (tokenEquals(sql, tokens[previous], "delete") || tokenEquals(sql, tokens[previous], "fetch")) continue;
                            if (tokenEquals(sql, tokens[previous], "next") || tokenEquals(sql, tokens[previous], "prior") || tokenEquals(sql, tokens[previous], "first") || tokenEquals(sql, tokens[previous], "last"))
                            {
                                int beforeToken = prevNonComment(tokens, previous);
                                if (beforeToken >= 0 && tokens[beforeToken].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[beforeToken], "fetch")) continue;
                            }
                        }
                    }
                    if (tokenEquals(sql, token, "select"))
                    {
                        int previous = prevNonComment(tokens, index);
                        // A select right after '(' breaks before the bracket instead, so '(select'
                        // starts the new line together; after 'exists (' no break is added at all.
                        if (previous >= 0 && tokens[previous].Type == tokenTypeEnum.Symbol && sql[tokens[previous].Start] == '(')
                        {
                            int beforeParen = prevNonComment(tokens, previous);
                            if (beforeParen >= 0 && tokens[beforeParen].Type == tokenTypeEnum.Word && tokenEquals(sql, tokens[beforeParen], "exists")) continue;
                            addBreakBefore(sql, tokens, previous, edits);
                            continue;
                        }
                    }
                    // Any other keyword directly after '(' stays next to the bracket.
                    int keywordBefore = prevNonComment(tokens, index);
                    if (keywordBefore >= 0 && tokens[keywordBefore].Type == tokenTypeEnum.Symbol && sql[tokens[keywordBefore].Start] == '(') continue;
                    addBreakBefore(sql, tokens, index, edits);
                    // and and or also start a line, and a line break after them becomes a space,
                    // so the operand follows on the same line.
                    if (tokenEquals(sql, token, "and") || tokenEquals(sql, token, "or"))
                    {
                        addJoinAfter(sql, tokens, index, edits);
                    }
                }
            }
            return applyGapEdits(sql, edits);
        }

        /// <summary>
        /// Replaces the gap before tokens[index] with CRLF unless that gap already contains '\n'. A
        /// line comment always ends before its line break, so a token after a line comment already
        /// has a newline in its gap and gets no extra break. Index 0 has no gap before it and is
        /// ignored.
        /// </summary>
        private static void addBreakBefore(string sql, List<sqlToken> tokens, int index, Dictionary<int, gapEdit> edits)
        {
            if (index <= 0 || index >= tokens.Count) return;
            sqlToken token = tokens[index];
            sqlToken previous = tokens[index - 1];
            int gapStart = previous.Start + previous.Length;
            for (int i = gapStart; i < token.Start; i++)
            {
                if (sql[i] == '\n') return;
            }
            edits[gapStart] = new gapEdit { End = token.Start, Text = "\r\n" };
        }

        /// <summary>
        /// Turns the gap after tokens[index] into one space, but only if it contains '\n'; a gap
        /// without a line break is left as it is.
        /// </summary>
        private static void addJoinAfter(string sql, List<sqlToken> tokens, int index, Dictionary<int, gapEdit> edits)
        {
            if (index < 0 || index + 1 >= tokens.Count) return;
            sqlToken token = tokens[index];
            sqlToken next = tokens[index + 1];
            int gapStart = token.Start + token.Length;
            if (!containsNewLine(sql, gapStart, next.Start)) return;
            edits[gapStart] = new gapEdit { End = next.Start, Text = " " };
        }

        /// <summary>
        /// Turns the gap before tokens[index] into text only when the gap holds '\n' and the
        /// previous token is not a '--' or '//' comment, since joining onto such a comment would
        /// put the token inside it.
        /// </summary>
        private static void addJoinBefore(string sql, List<sqlToken> tokens, int index, Dictionary<int, gapEdit> edits, string text)
        {
            if (index <= 0 || index >= tokens.Count) return;
            sqlToken token = tokens[index];
            sqlToken previous = tokens[index - 1];
            if (previous.Type == tokenTypeEnum.Comment && (sql[previous.Start] == '-' || (previous.Length > 1 && sql[previous.Start] == '/' && sql[previous.Start + 1] == '/'))) return;
            int gapStart = previous.Start + previous.Length;
            if (!containsNewLine(sql, gapStart, token.Start)) return;
            edits[gapStart] = new gapEdit { End = token.Start, Text = text };
        }

        /// <summary>
        /// Rebuilds the string in one sweep over the gaps in ascending order; because each edit
        /// covers only the gap between two adjacent tokens, pos never has to move backwards.
        /// </summary>
        private static string applyGapEdits(string sql, Dictionary<int, gapEdit> edits)
        {
            if (edits.Count == 0) return sql;
            List<int> starts = edits.Keys.ToList();
            starts.Sort();
            StringBuilder sb = new StringBuilder(sql.Length + edits.Count * 2);
            int pos = 0;
            foreach (int start in starts)
            {
                gapEdit edit = edits[start];
                sb.Append(sql, pos, start - pos);
                sb.Append(edit.Text);
                pos = edit.End;
            }
            sb.Append(sql, pos, sql.Length - pos);
            return sb.ToString();
        }

        private static HashSet<string> createSelectListEndWords()
        {
            HashSet<string> words = new HashSet<string>(fromEndWords, System.StringComparer.OrdinalIgnoreCase);
            words.Add("from");
            words.Add("into");
            return words;
        }

        /// <summary>
        /// Calls splitOneSelectList for every SELECT, passing the bracket depth at which that
        /// SELECT appears; nested SELECTs are handled by their own calls, and all edits share one
        /// dictionary.
        /// </summary>
        private static string splitMultiLineSelectItems(string sql)
        {
            List<sqlToken> tokens = tokenize(sql);
            Dictionary<int, gapEdit> edits = new Dictionary<int, gapEdit>();
            int depth = 0;
            for (int index = 0; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type == tokenTypeEnum.Symbol)
                {
                    char sign = sql[token.Start];
                    if (sign == '(') depth++;
                    else if (sign == ')') depth--;
                }
                else if (token.Type == tokenTypeEnum.Word && tokenEquals(sql, token, "select"))
                {
                    splitOneSelectList(sql, tokens, index, depth, edits);
                }
            }
            return applyGapEdits(sql, edits);
        }

        /// <summary>
        /// Collects the top-level items of one SELECT list and puts an item on a new line when it,
        /// or the item before it, spans several lines. For example, in 'select a, f(x,\ny), c from
        /// t' the f item spans two lines, so breaks go before f and before c, while a stays after
        /// select. The comma inside f is at a deeper depth and does not split an item. Lists with
        /// fewer than two items are left alone.
        /// </summary>
        private static void splitOneSelectList(string sql, List<sqlToken> tokens, int selectIndex, int selectDepth, Dictionary<int, gapEdit> edits)
        {
            List<int> itemStarts = new List<int>();
            List<int> itemEnds = new List<int>();
            int itemStart = -1;
            int itemEnd = -1;
            // depth starts at the SELECT's depth, so the list ends at a ')' that closes the
            // bracket containing the SELECT.
            int depth = selectDepth;
            for (int index = selectIndex + 1; index < tokens.Count; index++)
            {
                sqlToken token = tokens[index];
                if (token.Type == tokenTypeEnum.Symbol)
                {
                    char sign = sql[token.Start];
                    if (sign == '(') depth++;
                    else if (sign == ')')
                    {
                        depth--;
                        if (depth < selectDepth) break;
                    }
                    else if (sign == ';' && depth == selectDepth)
                    {
                        break;
                    }
                    else if (sign == ',' && depth == selectDepth)
                    {
                        // Empty items, as in 'a,,b', are not recorded.
                        if (itemStart != -1)
                        {
                            itemStarts.Add(itemStart);
                            itemEnds.Add(itemEnd);
                        }
                        itemStart = -1;
                        itemEnd = -1;
                        continue;
                    }
                }
                else if (token.Type == tokenTypeEnum.Word && depth == selectDepth && selectListEndWords.Contains(tokenText(sql, token)))
                {
                    // A list-ending word at the SELECT's own depth, such as from or where, ends
                    // the list; the same word inside brackets does not.
                    break;
                }
                // Comments are kept out of item bounds, so a comment before or after an item's
                // tokens does not count toward its span.
                if (token.Type == tokenTypeEnum.Comment) continue;
                if (itemStart == -1) itemStart = index;
                itemEnd = index;
            }
            if (itemStart != -1)
            {
                itemStarts.Add(itemStart);
                itemEnds.Add(itemEnd);
            }
            if (itemStarts.Count < 2) return;
            // Holds only the previous item's result, because it is reassigned at each step; a
            // single-line item after a single-line item gets no break even if an earlier item was
            // multi-line.
            bool anyMultiLine = false;
            for (int i = 0; i < itemStarts.Count; i++)
            {
                // The span runs from the item's first token start to its last token end, so line
                // breaks in the gaps around the item are not counted.
                bool multiLine = containsNewLine(sql, tokens[itemStarts[i]].Start, tokens[itemEnds[i]].Start + tokens[itemEnds[i]].Length);
                if (i > 0 && (multiLine || anyMultiLine))
                {
                    addBreakBefore(sql, tokens, itemStarts[i], edits);
                }
                anyMultiLine = multiLine;
            }
        }

        /// <summary>
        /// Looks only for '\n' in [start, end), so a lone '\r' does not count as a line break here
        /// or in addBreakBefore.
        /// </summary>
        private static bool containsNewLine(string sql, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if (sql[i] == '\n') return true;
            }
            return false;
        }
    }
}
