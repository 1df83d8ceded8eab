namespace System;

public static class EqualityComparer
{
    /// <summary>
    /// Creates a simple equality comparer using the give comparison <see cref="Func{T,T,TResult}"/>
    /// </summary>
    /// <typeparam name="T">The object to compare</typeparam>
    /// <param name="comparer">A function in the form of x == y to use for comparison.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static IEqualityComparer<T> Create<T>(Func<T, T, bool> comparer)
    {
        // The comparer is checked here so a null fails at creation rather than at the first
        // comparison.
        if (comparer == null)
            throw new ArgumentNullException(nameof(comparer));

        return new EqualityComparer<T>(comparer);
    }

    /// <summary>
    /// Creates a simple equality comparer using the give comparison <see cref="Func{T,T,TResult}"/>
    /// </summary>
    /// <typeparam name="T">The object to compare</typeparam>
    /// <param name="enumerable"></param>
    /// <param name="comparer">A function in the form of x == y to use for comparison.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static IEqualityComparer<T> CreateEqualityComparer<T>(this IEnumerable<T> enumerable, Func<T, T, bool> comparer)
    {
        // The enumerable is never read. It only supplies T through type inference, for example for
        // anonymous types, but it must still not be null.
        if (enumerable == null)
            throw new ArgumentNullException(nameof(enumerable));

        if (comparer == null)
            throw new ArgumentNullException(nameof(comparer));

        return new EqualityComparer<T>(comparer);
    }
}
