/*
 * Word-prefix search matching. Text and pattern are normalized by removing diacritics, lowercasing
 * and replacing non-breaking spaces, then split at divider characters, and each pattern part must
 * match the start of a different text part. The pattern dividers leave out '%', '*' and line
 * breaks, so "%term" (substring match) and "*" (match everything) survive as pattern parts.
 * MatchDocsPattern works separately: it scans text while skipping "<...>" tags and reports where
 * the whole pattern occurs.
 */
namespace SyviRo.Utils;

public static class TaltatiaSearcher
{
  [TaltatiaStaticConstantOK] private static readonly char[] dividers = {' ', ',', ';', '.', '(', ')', '-', '/', '\\', '!', '@', '?', '#', '$', '%', '^', '&', '*', '=', '+', '[', ']', '{', '}', '"', '\'', '\r', '\n'};
  [TaltatiaStaticConstantOK] private static readonly char[] patternDividers = { ' ', ',', ';', '.', '(', ')', '-', '/', '\\', '!', '@', '?', '#', '$', '^', '&', '=', '+', '[', ']', '{', '}', '"', '\'' };

  /// <summary>
  /// Example: "Foo-Bar baz" gives ["foo", "bar", "baz"]. Empty pieces between adjacent dividers are
  /// dropped.
  /// </summary>
  public static string[] GetSearchParts(string text) => text.RemoveDiacritics().ToLowerInvariant().ReplaceNonBreakingSpaces(" ").Split(dividers, StringSplitOptions.RemoveEmptyEntries);
  public static string[] GetSearchPartsFromLoweredWithoutDiacritic(string text) => text.Split(dividers, StringSplitOptions.RemoveEmptyEntries);
  public static string[] GetPatternPartsFromLoweredWithoutDiacritic(string text) => text.Split(patternDividers, StringSplitOptions.RemoveEmptyEntries);

  /// <summary>
  /// Normalized strings that are equal match at once, before any splitting.
  /// </summary>
  public static bool Match(string[] textParts, string[] searchPatternParts, string textWithoutDiacritic, string searchTextWithoutDiacritic, bool first = false, bool caseSensitive = false)
  {
    if (textWithoutDiacritic.EqualsOrdinal(searchTextWithoutDiacritic))
      return true;
    return Match(textParts, searchPatternParts, first, caseSensitive);
  }

  /// <summary>
  /// Each pattern part must claim a text part that has not been claimed yet, so "ab ab" fails
  /// against "abc" but matches "abc abd". A "*" part returns true once it is reached. An empty
  /// pattern matches, and any non-empty pattern fails against empty text.
  /// </summary>
  public static bool Match(string[] textParts, string[] searchPatternParts, bool first = false, bool caseSensitive = false)
  {
    bool[] found = new bool[textParts.Length];
    bool firstPartFlag = true;
    foreach (var searchPatternPart in searchPatternParts)
    {
      if (searchPatternPart == "*")
        return true;
      bool partFound = false;
      for (int i = 0; i < textParts.Length; i++)
      {
        if (found[i])
        {
          firstPartFlag = false;
          continue;
        }

        // A "%x" part matches x anywhere inside a text part, not only at its start.
        if (searchPatternPart.StartsWithOrdinal('%') && searchPatternPart.Length > 1)
        {
          string term2 = searchPatternPart.Substring(1);
          if (textParts[i].IndexOfOrdinal(term2) > -1)
          {
            found[i] = true;
            partFound = true;
            break;
          }

          continue;
        }

        // With first set, the first pattern part must prefix the first text word or the whole
        // match fails. A leading "%x" part skips this rule because it is handled above.
        if (first && firstPartFlag && i == 0 && !textParts[0].StartsWith(searchPatternPart, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
          break;
        }
        else if (textParts[i].StartsWith(searchPatternPart, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
          found[i] = true;
          partFound = true;
          break;
        }
      }
      if (!partFound)
        return false;
      firstPartFlag = false;
    }

    return true;
  }

  public static bool Match(string text, string[] searchPatternParts, bool first = false)
  {
    var KT = GetSearchParts(text);
    return Match(KT, searchPatternParts, first);
  }

  public static bool Match(string? text, string? pattern, bool first = false, bool caseSensitive = false, bool accentSensitive = false)
  {
    // A null text or null pattern never matches.
    if (text == null || pattern == null)
      return false;
    string patternX = pattern;
    if (!accentSensitive)
      patternX = patternX.RemoveDiacritics();
    if (!caseSensitive)
      patternX = patternX.ToLowerInvariant();

    string textLowered = text.ReplaceNonBreakingSpaces(" ");
    if (!accentSensitive)
      textLowered = textLowered.RemoveDiacritics();
    if (!caseSensitive)
      textLowered = textLowered.ToLowerInvariant();

    // Strategija:
    // Gde god je jedno slovo u obrascu će biti isto i u tekstu - jer su svi karakteri low caps, ukoliko nije case sensitive
    // A kako su u obrascu razdvojeni karakteri namerno jednim od ovih, onda će svaki od njih u text liniji uvek početi kao start posmatrane reči

    string[] textParts    = GetSearchPartsFromLoweredWithoutDiacritic(textLowered);
    string[] searchParts  = GetPatternPartsFromLoweredWithoutDiacritic(patternX);
    return Match(textParts, searchParts, textLowered, patternX, first: first, caseSensitive: caseSensitive);
  }

  public static bool MatchAtLeastOne(string[] textParts, string[] searchPatternParts, out string[] remainingSearchPatternParts)
  {
    // Starts with every pattern part as unmatched and removes each one that prefixes some text
    // part. List.Remove drops one copy per occurrence, so duplicate parts are removed one at a
    // time.
    List<string> matchedParts = new List<string>();
    foreach (var searchPatternPart in searchPatternParts)
      matchedParts.Add(searchPatternPart);
    foreach (var searchPatternPart in searchPatternParts)
    {
      if (searchPatternPart == "*")
      {
        // "*" counts as a match and reports all pattern parts as remaining.
        remainingSearchPatternParts = searchPatternParts;
        return true;
      }

      for (int i = 0; i < textParts.Length; i++)
      {
        if (textParts[i].ReplaceNonBreakingSpaces(" ").StartsWithOrdinalIgnoreCase(searchPatternPart))
        {
          matchedParts.Remove(searchPatternPart);
          break;
        }
      }
    }

    remainingSearchPatternParts = matchedParts.ToArray();
    // True when at least one part matched; remaining holds the parts that did not match.
    return remainingSearchPatternParts.Length < searchPatternParts.Length;
  }

  /// <summary>
  /// Only the text is normalized; the pattern is compared as given. Text from '&lt;' to '&gt;' is
  /// skipped and counted in n but not in ns, so res holds ranges in the raw text and
  /// searchMatchedCaretIndexes holds ranges in the tag-free text. An empty pattern or empty text
  /// returns null.
  /// </summary>
  public static List<int[]>? MatchDocsPattern(string text, string pattern, out List<int[]> searchMatchedCaretIndexes)
  {
    searchMatchedCaretIndexes = new List<int[]>();
    if (string.IsNullOrEmpty(pattern))
      return null;
    if (string.IsNullOrEmpty(text))
      return null;
    List<int[]> res = new List<int[]>();
    int l = pattern.Length;
    int start = -1;
    int startCaret = -1;
    int n = 0;
    int ns = 0;
    int i = 0;
    text = text.RemoveDiacritics().ToLowerInvariant();
    while (text.Length > 0)
    {
      if (text[0] == '<')
      {
        int i2 = text.IndexOf('>');
        // A '<' with no closing '>' consumes only the '<' itself.
        if (i2 < 0)
          i2 = 0;
        text = text.Substring(i2 + 1);
        n += i2 + 1;
      }
      else
      {
        if (text.Length == 0)
        {
          break;
        }
        if (pattern[i] == text[0])
        {
          if (start == -1)
          {
            start = n;
            startCaret = ns;
          }
          if (i + 1 == l)
          {
            res.Add(new[] { start, n + 4 });
            searchMatchedCaretIndexes.Add(new[] { startCaret, ns + 1 });
            start = -1;
            i = 0;
            n += 7;
          }
          else
          {
            i++;
          }
          text = text.Substring(1);
          n++;
          ns++;
        }
        else
        {
          // After a partial match fails, the same character is retried against the start of the
          // pattern without advancing; otherwise the scan moves one character on.
          if (start == -1)
          {
            text = text.Substring(1);
            n++;
            ns++;
          }
          start = -1;
          i = 0;
        }
      }
    }
    return res;
  }
}
