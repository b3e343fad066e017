/*
 * Looks up resource strings by key. The byte-array constructors parse XML through
 * TaltatiaResourceUtils. The two-array form lets entries from the primary data override those from
 * the secondary data.
 */
namespace SyviRo.Utils;

public sealed class TaltatiaResourceSet {
    private readonly Dictionary<string, string> dictionary;
    public TaltatiaResourceSet(byte[] bytesPrimary, byte[] bytesSecondary) :
        this(TaltatiaResourceUtils.MergeDictionary(
            TaltatiaResourceUtils.GetDictionary(bytesPrimary),
            TaltatiaResourceUtils.GetDictionary(bytesSecondary))) {
    }
    public TaltatiaResourceSet(byte[] bytes) : this(TaltatiaResourceUtils.GetDictionary(bytes)) {
    }
    public TaltatiaResourceSet(Dictionary<string, string> dictionary) {
        this.dictionary = dictionary;
    }
    public string GetString(string key) {
        if (dictionary.TryGetValue(key, out string? value) && value != null) {
            return value;
        }
        // A missing key or a null value gives an empty string instead of an exception.
        return string.Empty;
    }
    public string GetString(string key, string removeTrailingString) {
        if (dictionary.TryGetValue(key, out string? value) && value != null) {
            if (!string.IsNullOrEmpty(removeTrailingString)) {
                // Trailing characters are trimmed first, then the given suffix is removed using
                // ordinal comparison.
                return value.PBRightTrim().RemoveFromEnd(removeTrailingString, StringComparison.Ordinal);
            }
            return value;
        }
        return string.Empty;
    }
}
