/*
 * Reads resource strings from XML bytes into a dictionary and merges a primary dictionary over a
 * secondary one. It also normalises a two-letter language code and lists the built-in cultures.
 */
using System.Text;
using System.Xml;

namespace SyviRo.Utils;

public static class TaltatiaResourceUtils {
    /// <summary>
    /// Gets dictionary with key/pair resources from xml data
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static Dictionary<string, string> GetDictionary(byte[] bytes) {
        var dictionary = new Dictionary<string, string>();
        XmlReaderSettings settings = new() {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false,
            CloseInput = true
        };
        using (MemoryStream memoryStream = new(bytes))
        using (TextReader textReader = new StreamReader(memoryStream, Encoding.UTF8))
        using (XmlReader xmlReader = XmlReader.Create(textReader, settings)) {
            while (xmlReader.Read()) {
                // For each "data" element, the name attribute becomes the key. The text of the
                // next "value" element after it becomes the value.
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name.EqualsOrdinal("data")) {
                    string name = xmlReader.GetAttribute("name")!;
                    if (xmlReader.ReadToFollowing("value")) {
                        string value = xmlReader.ReadElementContentAsString();
                        if (value.ContainsChar('\n')) {
                            // A bare "\n" becomes "\r\n", so "a\nb" is stored as "a\r\nb".
                            value = value.Replace($"\n", "\r\n");
                        }
                        // Add throws an ArgumentException if two data elements share the same
                        // name.
                        dictionary.Add(name, value);
                    }
                }
            }
        }
        return dictionary;
    }
    public static Dictionary<string, string> MergeDictionary(Dictionary<string, string> dicPrimary, Dictionary<string, string> dicSecondary) {
        // Capacity is the larger of the two counts plus one.
        var dictionary = new Dictionary<string, string>(dicPrimary.Count.Maximum(dicSecondary.Count) + 1);
        // Secondary entries go in first. Primary entries then overwrite them through the indexer,
        // so a key found in both keeps the primary value.
        foreach (var pair in dicSecondary) {
            dictionary.Add(pair.Key, pair.Value);
        }
        foreach (var pair in dicPrimary) {
            dictionary[pair.Key] = pair.Value;
        }
        return dictionary;
    }
    public static void CorrectLanguageName(ref string twoLetterISOLanguageName) {
        // Null or empty input throws instead of returning a default.
        if (string.IsNullOrEmpty(twoLetterISOLanguageName))
            throw new InvalidOperationException("twoLetterISOLanguageName is null or empty");
        twoLetterISOLanguageName = twoLetterISOLanguageName.ToLowerInvariant();
        // The code is lower-cased before the check, so "CZ" also becomes "cs".
        if (twoLetterISOLanguageName.EqualsOrdinal("cz")) twoLetterISOLanguageName = "cs";
    }

    public enum EmbededCultures {
        cs, sk, en, xh, de, pl, hu, es, ro, ru, nl, uk, fr, it, el, fi, sv, ga, ja, ko, tr, vi, zh, 
    }
    private const string notDefinedText = "Not defined text!";
    /// <summary>
    /// Gets the not defined text.
    /// </summary>
    /// <value>
    /// The not defined text.
    /// </value>
    public static string NotDefinedText => notDefinedText;

}
