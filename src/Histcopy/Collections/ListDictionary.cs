/*
 * Maps each key to a list of values; Add appends a value and creates the list when a key gets its
 * first value.
 */
namespace Histcopy.Collections;

internal class ListDictionary<TKey, TValue> : Dictionary<TKey, List<TValue>> where TKey : notnull
{
  public void Add(TKey key, TValue value)
  {
    if (!TryGetValue(key, out var values))
    {
      values = new List<TValue>();
      Add(key, values);
    }
    values.Add(value);
  }
}
