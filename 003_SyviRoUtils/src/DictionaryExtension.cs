/*
 * Wraps a dictionary in a read-only view through an extension method; the view reflects later
 * changes to the dictionary.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SyviRo.Utils {
  public static class DictionaryExtension {
    public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this Dictionary<TKey, TValue> dict)
    {
      return new ReadOnlyDictionary<TKey, TValue>(dict);
    }
  }
}
