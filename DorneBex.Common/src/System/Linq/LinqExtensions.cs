/*
 * Flattens a tree depth-first, yielding each element before its children, which are walked by a
 * recursive call.
 */
namespace System.Linq;

public static class LinqExtensions
{
    /// <summary>
    /// Recursively descends any tree-like structure.
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    public static IEnumerable<T> Descendants<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>?> descendBy)
    {
        // Being an iterator, these checks run only once enumeration starts.
        if (source == null) 
            throw new ArgumentNullException(nameof(source));

        if (descendBy == null) 
            throw new ArgumentNullException(nameof(descendBy));

        foreach (var value in source)
        {
            yield return value;

            var children = descendBy(value);

            // A null from descendBy marks a leaf; for A with children B (child D) and C, the order
            // is A, B, D, C.
            if (children == null) continue;

            foreach (var child in Descendants(children, descendBy))
            {
                yield return child;
            }
        }
    }
}
