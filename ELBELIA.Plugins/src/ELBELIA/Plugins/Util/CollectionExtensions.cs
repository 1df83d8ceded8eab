namespace ELBELIA.Plugins;

/// <summary>
/// Collection helpers for the plugin host. DorneBex.Common and System.Interactive both add ForEach
/// to sequences; declared in this namespace, this one is found first by the code under it and hands
/// on to DorneBex.Common's.
/// </summary>
internal static class CollectionExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        => System.Collections.Generic.EnumerableExtensions.ForEach(source, action);

    /// <summary>
    /// Returns the value under the key, adding the one the factory makes when there is none.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> valueFactory)
    {
        if (!dictionary.TryGetValue(key, out TValue? value))
        {
            value = valueFactory();
            dictionary.Add(key, value);
        }

        return value;
    }
}
