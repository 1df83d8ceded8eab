namespace System;

/// <summary>
/// Pairs one comparer with the direction in which its result is applied.
/// </summary>
public sealed class SortComparer<T>
{
    /// <exception cref="ArgumentNullException"></exception>
    public SortComparer(Func<T, T, int> comparer, Sorter<T>.SortDirection direction = Sorter<T>.SortDirection.Ascending)
        : this(System.Comparer.Create(comparer), direction)
    {

    }

    /// <exception cref="ArgumentNullException"></exception>
    public SortComparer(IComparer<T> comparer, Sorter<T>.SortDirection direction = Sorter<T>.SortDirection.Ascending)
    {
        Direction = direction;

        // Direction is assigned before the null check, but an exception means the object is never
        // returned.
        Comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
    }

    public Sorter<T>.SortDirection Direction { get; }

    public IComparer<T> Comparer { get; }
}

/// <summary>
/// An implementation of IComparer that allows you to add and create a chain of sorting logic.
/// Supports up to a maximum theoretical chain depth of Int.MaxValue
/// </summary>
/// <typeparam name="T">The object type being sorted. Both reference and value types are accepted.</typeparam>
public class Sorter<T> : List<SortComparer<T>>, IComparer<T>
{
    /// <summary>
    /// Creates a Sorter with the given comparison object to start sorting ascending.
    /// </summary>
    /// <param name="comparer">The comparison object to use to start sorting ascending as the root comparer.</param>
    /// <returns>A new Sorter with the root ascending sorting logic.</returns>
    public static Sorter<T> Ascending(IComparer<T> comparer) => new()
    {
        new SortComparer<T>(comparer, SortDirection.Ascending)
    };

    /// <summary>
    /// Creates a Sorter with the given <see cref="Func{T,T,TResult}"/> to start sorting ascending
    /// </summary>
    /// <param name="comparer">The <see cref="Func{T,T,TResult}"/> to use to start sorting ascending as the root comparer.
    /// Must return 0 if no comparison can be made.</param>
    /// <returns>A new Sorter with the root ascending sorting logic.</returns>
    public static Sorter<T> Ascending(Func<T, T, int> comparer) => new()
    {
        new SortComparer<T>(comparer, SortDirection.Ascending)
    };

    /// <summary>
    /// Creates a Sorter with the given comparison object to start sorting descending.
    /// </summary>
    /// <param name="comparer">The comparison object to use to start sorting descending as the root comparer</param>
    /// <returns>A new Sorter with the root descending sorting logic.</returns>
    public static Sorter<T> Descending(IComparer<T> comparer) => new()
    {
        new SortComparer<T>(comparer, SortDirection.Descending)
    };

    /// <summary>
    /// Creates a Sorter with the given <see cref="Func{T,T,TResult}"/> to start sorting descending
    /// </summary>
    /// <param name="comparer">The <see cref="Func{T,T,TResult}"/> to use to start sorting ascending as the root comparer.
    /// Must return 0 if no comparison can be made.</param>
    /// <returns>A new Sorter with the root descending sorting logic.</returns>
    public static Sorter<T> Descending(Func<T, T, int> comparer) => new()
    {
        new SortComparer<T>(comparer, SortDirection.Descending)
    };

    /// <summary>
    /// Invokes all of the comparers contained in this <see cref="List{IComparer}"/> until a comparison
    /// does not return 0. If no comparers are contained, always returns 0.
    /// </summary>
    /// <param name="x">The first value</param>
    /// <param name="y">The second value</param>
    /// <returns>An int that indicates the relative values of x and y </returns>
    public int Compare(T x, T y)
    {
        // An empty chain always returns 0, so all items compare as equal.
        foreach (var sortComparer in this)
        {
            // Nulls are checked before any comparer runs. A null sorts before a non-null in every
            // direction, and two nulls count as equal. These checks are repeated for each link in
            // the chain.
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                continue;

            if (ReferenceEquals(x, null))
                return -1;

            if (ReferenceEquals(y, null))
                return 1;
            // Comparers therefore never receive a null argument.
            var result = sortComparer.Comparer.Compare(x, y);

            if (result != 0)
                return sortComparer.Direction == SortDirection.Ascending ? result : -result;
        }

        return 0;
    }

    /// <summary>
    /// Adds a comparison object to the sort chain of logic to check for ascending sorts when the current
    /// comparison is 0.
    /// </summary>
    /// <param name="comparer"> The comparison object to add to the chain.</param>
    /// <returns>This object</returns>
    public Sorter<T> ThenByAscending(IComparer<T> comparer)
    {
        // Adds to the end of the chain, so a link added later only breaks ties left by earlier
        // links.
        Add(new SortComparer<T>(comparer, SortDirection.Ascending));

        return this;
    }

    /// <summary>
    /// Adds a comparison object to the sort chain of logic to check for descending sorts when the current
    /// comparison is 0.
    /// </summary>
    /// <param name="comparer">The comparison object to add to the chain.</param>
    /// <returns>This object</returns>
    public Sorter<T> ThenByDescending(IComparer<T> comparer)
    {
        Add(new SortComparer<T>(comparer, SortDirection.Descending));

        return this;
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
