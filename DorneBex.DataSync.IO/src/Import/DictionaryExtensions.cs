namespace DorneBex.DataSync.IO.Import;

internal static class DictionaryExtensions
{
    /// <summary>
    /// The value under <paramref name="key"/>, first added from <paramref name="valueFactory"/> when missing.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> valueFactory)
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = valueFactory();
            dictionary.Add(key, value);
        }

        return value;
    }
}
