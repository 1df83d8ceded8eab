/*
 * Option-style helpers for nullable value types: once an input has no value the result is null or
 * a fallback, and otherwise the wrapped value is passed to a callback or the other operand is
 * returned.
 */
using System;

namespace DorneBex.Core;

public static class NullableExtensions
{
	/// <summary>
	/// The value of val only gates the result and is then discarded: 3.And(5) gives 5, null.And(5)
	/// gives null.
	/// </summary>
	public static Nullable<T> And<T>(this Nullable<T> val, Nullable<T> other) where T : struct
	{
		if (!val.HasValue)
			return default;
		return other;
	}

	public static Nullable<TOut> FlatMap<TIn, TOut>(this Nullable<TIn> val, Func<TIn, Nullable<TOut>> proc) where TIn : struct where TOut : struct
	{
		if (!val.HasValue)
			return default;
		return proc(val.Value);
	}

	/// <summary>
	/// Not an extension method; it nests the one-argument FlatMap, so proc runs only when both
	/// inputs have values, and val2 is not examined when val1 is null.
	/// </summary>
	public static Nullable<TOut> FlatMap<TIn1, TIn2, TOut>(Func<TIn1, TIn2, TOut> proc, Nullable<TIn1> val1, Nullable<TIn2> val2) where TIn1 : struct where TIn2 : struct where TOut : struct
	{
		return FlatMap(val1, (TIn1 a) => FlatMap<TIn2, TOut>(val2, (TIn2 b) => proc(a, b)));
	}

	public static Nullable<TOut> Map<TIn, TOut>(this Nullable<TIn> val, Func<TIn, TOut> proc) where TIn : struct where TOut : struct
	{
		if (!val.HasValue)
			return default;
		return proc(val.Value);
	}

	public static TOut? MapToObject<TIn, TOut>(this Nullable<TIn> val, Func<TIn, TOut> proc) where TIn : struct where TOut : class
	{
		if (!val.HasValue)
			return null;
		return proc(val.Value);
	}

	public static Nullable<T> Or<T>(this Nullable<T> val, Nullable<T> other) where T : struct
	{
		if (!val.HasValue)
			return other;
		return val;
	}

	/// <summary>
	/// Unwraps to a plain T, so unlike the overload above the result is never null.
	/// </summary>
	public static T Or<T>(this Nullable<T> val, T other) where T : struct
	{
		if (!val.HasValue)
			return other;
		return val.Value;
	}
}
