/*
 * Null-checking helpers for any object: each one acts on the object when it is not null, and
 * otherwise returns null or a fallback or calls a "none" callback, so callers avoid writing the
 * branch themselves.
 */
using System;

namespace DorneBex.Core;

public static class ObjectExtensions
{
	public static TOut? NullableFlatMap1<TIn, TOut>(TIn? obj, Func<TIn, TOut?> proc) where TOut : class
	{
		if (!(obj is null))
			return proc(obj);
		return null;
	}

	public static TOut? NullableFlatMap2<TIn, TOut>(TIn? obj, Func<TIn, Nullable<TOut>> proc) where TOut : struct
	{
		if (!(obj is null))
			return proc(obj);
		return null;
	}

	public static TOut? NullableMap2<TObj, TOut>(TObj? obj, Func<TObj, TOut> proc) where TOut : struct
	{
		if (obj is not null)
			return proc(obj);
		return null;
	}

	public static TOut NullableMatch<TObj, TOut>(TObj? obj, Func<TObj, TOut> some, Func<TOut> none)
	{
		if (obj is not null)
			return some(obj);
		return none();
	}

	/// <summary>
	/// The object is only tested for null; neither callback receives it.
	/// </summary>
	public static TOut? NullableMatchNoArg<TOut>(object? obj, Func<TOut?> some, Func<TOut?> none)
	{
		if (obj is not null)
			return some();
		return none();
	}

	public static void NullableMatchVoid<TObj>(TObj? obj, Action<TObj> some, Action none)
	{
		if (obj is not null)
			some(obj);
		else
			none();
	}

	public static T NullableOr<T>(T? obj, T other) where T : class
	{
		if (!(obj is null))
			return obj;
		return other;
	}

	/// <summary>
	/// The exception is built by the caller before the call, so it is constructed even when obj is
	/// not null.
	/// </summary>
	public static void ThrowIfNull(this object? obj, Exception ex)
	{
		if (obj is null)
			throw ex;
	}

	/// <summary>
	/// obj is disposed after func returns or throws, so a result from func must not need obj to
	/// stay usable.
	/// </summary>
	public static TOut Use<TUse, TOut>(TUse obj, Func<TUse, TOut> func)
		where TUse : IDisposable
	{
		using var _ = obj;
		return func(obj);
	}
}
