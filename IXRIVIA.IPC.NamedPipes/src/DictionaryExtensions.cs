/*
 * Removes a key and returns its value via out; a missing key returns false with value default.
 */
using System.Collections.Generic;

internal static class DictionaryExtensions
{
  public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
  {
    if (dictionary.TryGetValue(key, out value))
    {
      dictionary.Remove(key);
      return true;
    }
    else
    {
      return false;
    }
  }
}
