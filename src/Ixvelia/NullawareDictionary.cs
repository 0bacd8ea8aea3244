using System.Collections.Generic;

namespace Ixvelia
{
  /// <summary>
  /// A dictionary with a key that stands for null: that key is never stored, and it reads as the
  /// null value.
  /// </summary>
  public class NullawareDictionary<TKey, TValue>
  {
    private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
    private readonly TKey nullKey;
    private readonly TValue nullValue;

    public NullawareDictionary(TKey nullKey, TValue nullValue)
    {
      this.nullKey = nullKey;
      this.nullValue = nullValue;
    }

    /// <summary>
    /// Adds the key once; the null key and a key already present are ignored.
    /// </summary>
    public void Add(TKey key)
    {
      if (!IsNullKey(key) && !dictionary.ContainsKey(key)) dictionary.Add(key, default(TValue));
    }

    /// <summary>
    /// A copy of the keys, so that the values can be set while it is walked.
    /// </summary>
    public TKey[] KeysArray
    {
      get
      {
        var keys = new TKey[dictionary.Count];
        dictionary.Keys.CopyTo(keys, 0);
        return keys;
      }
    }

    public TValue this[TKey key]
    {
      get { return IsNullKey(key) ? nullValue : dictionary[key]; }
      set { if (!IsNullKey(key)) dictionary[key] = value; }
    }

    private bool IsNullKey(TKey key)
    {
      return EqualityComparer<TKey>.Default.Equals(key, nullKey);
    }
  }
}
