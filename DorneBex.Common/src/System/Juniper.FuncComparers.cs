namespace System;

/// <summary>
/// Equality comparer over a comparison function, as created by <see cref="EqualityComparer.Create{T}"/>.
/// Internal, so it never clashes with System.Collections.Generic.EqualityComparer{T} outside this assembly.
/// </summary>
internal sealed class EqualityComparer<T>(Func<T, T, bool> comparer) : IEqualityComparer<T>
{
    public bool Equals(T? x, T? y) => comparer(x!, y!);

    /// <summary>
    /// The function says nothing about hashing, so every item gets the same hash and hashed
    /// collections fall back to calling the function.
    /// </summary>
    public int GetHashCode(T obj) => 0;
}

/// <summary>
/// Creates comparers over a comparison function. Internal, so it never clashes with
/// System.Collections.Comparer outside this assembly.
/// </summary>
internal static class Comparer
{
    public static IComparer<T> Create<T>(Func<T, T, int> comparer)
    {
        ArgumentNullException.ThrowIfNull(comparer);
        return Collections.Generic.Comparer<T>.Create(new Comparison<T>(comparer));
    }
}
