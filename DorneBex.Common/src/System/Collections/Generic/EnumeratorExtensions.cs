namespace System.Collections.Generic;

/// <summary>
/// On end of sequence these return null and leave the enumerator exhausted.
/// </summary>
public static class EnumeratorExtensions
{
    /// <summary>
    /// Returns the value if next exists otherwise null
    /// </summary>
    public static T? TakeOrNull<T>(this IEnumerator<T> enumerator) where T : class
        => enumerator.MoveNext() ? enumerator.Current : null;

    /// <summary>
    /// Returns the value if next exists otherwise null
    /// </summary>
    public static T? TakeOrNull2<T>(this IEnumerator<T> enumerator) where T : struct
        => enumerator.MoveNext() ? enumerator.Current : null;
}
