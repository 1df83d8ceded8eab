namespace ELBELIA.Alta;

/// <summary>
/// DorneBex.Common and System.Interactive both add ForEach to sequences; declared in this
/// namespace, this one is found first by the code under it and hands on to DorneBex.Common's.
/// </summary>
internal static class EnumerableForEachExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        => System.Collections.Generic.EnumerableExtensions.ForEach(source, action);
}
