namespace DorneBex.Core;

internal static class NullableExtensions {
    public static T Or<T>(this T? val, T other) where T : struct {
        return val.HasValue ? val.Value : other;
    }

    /// <summary>
    /// Returns the first value that has one, for example null.Or(5) gives 5 and 3.Or(5) gives 3;
    /// both can be null.
    /// </summary>
    public static T? Or<T>(this T? val, T? other) where T : struct {
        return val.HasValue ? val : other;
    }

    /// <summary>
    /// Returns the second value only when the first has a value, for example 3.And(5) gives 5 and
    /// null.And(5) gives null.
    /// </summary>
    public static T? And<T>(this T? val, T? other) where T : struct {
        return val.HasValue ? other : null;
    }

    /// <summary>
    ///     Construct a new value based on the input value. This is similar to `Select` in LINQ or `Select` in Rx. I couldn't
    ///     think
    ///     of a better name.
    /// </summary>
    /// <typeparam name="TIn">Input value type.</typeparam>
    /// <typeparam name="TOut">Output value type.</typeparam>
    /// <param name="proc">
    ///     Project the input value to an output value. This is similar to `select` in LINQ and `Select` in
    ///     Rx.
    /// </param>
    public static TOut? Map<TIn, TOut>(this TIn? val, Func<TIn, TOut> proc) where TIn : struct where TOut : struct {
        return val.HasValue ? (TOut?)proc(val.Value) : (TOut?)null;
    }

    /// <summary>
    /// Unlike Map, the projection may itself return null, and that null is passed through rather
    /// than wrapped.
    /// </summary>
    public static TOut? FlatMap<TIn, TOut>(this TIn? val, Func<TIn, TOut?> proc) where TIn : struct where TOut : struct =>
        val.HasValue ? proc(val.Value) : (TOut?)null;

    /// <summary>
    /// proc runs only when both inputs have values; otherwise the result is null.
    /// </summary>
    public static TOut? FlatMap<TIn1, TIn2, TOut>(Func<TIn1, TIn2, TOut> proc, TIn1? val1, TIn2? val2) where TIn1 : struct where TIn2 : struct where TOut : struct =>
        val1.FlatMap(a => val2.FlatMap(b => (TOut?)proc(a, b)));

    public static TOut? MapToObject<TIn, TOut>(this TIn? val, Func<TIn, TOut> proc) where TIn : struct where TOut : class =>
        val.HasValue ? (TOut?)proc(val.Value) : null;
}
