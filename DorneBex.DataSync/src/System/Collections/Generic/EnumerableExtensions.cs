/*
 * Provides general-purpose helpers over IEnumerable<T>: batching, substituting values for elements
 * whose enumeration throws, min/max with a fallback for empty input, null filtering, and parallel
 * async loops that collect every failure. The methods share no state. Batch, CatchEach and NotNull
 * are lazy and read the source only as their result is consumed. The other methods run through the
 * source as soon as they are called.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Collections.Generic;

internal static class EnumerableExtensions
{
    /// <summary>
    /// Copies the source into a list first, so the action gets a snapshot it can enumerate
    /// repeatedly without re-running the source query.
    /// </summary>
    public static void Apply<T>(this IEnumerable<T> source, Action<IEnumerable<T>> action)
    {
        action(source.ToList());
    }

    /// <summary>
    /// Lazily splits the sequence into lists of count items, with a shorter last list for any
    /// remainder; five items with count 2 give [1,2], [3,4], [5], and an empty source gives
    /// nothing. If count is zero or negative the size check never matches, so all items come back
    /// as one batch.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> enumerable, int count)
    {
        var batch = new List<T>();
        using var enumerator = enumerable.GetEnumerator();

        while (enumerator.MoveNext())
        {
            batch.Add(enumerator.Current);

            if (batch.Count != count)
                continue;

            yield return batch;
            // A new list is started rather than the old one cleared, so a batch already handed out
            // is not changed by later items.
            batch = [];
        }

        if (batch.Count > 0)
            yield return batch;
    }

    /// <summary>
    /// When MoveNext or Current throws, the exception goes to onException and valueOnException is
    /// yielded in its place, then MoveNext is tried again; whether the source can go on after a
    /// failure depends on its enumerator.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource>(
        this IEnumerable<TSource> source,
        Action<Exception> onException,
        TSource valueOnException = default)
    {
        using var enumerator = source.GetEnumerator();

        while (true)
        {
            // The value is captured inside the try and yielded outside it because C# forbids yield
            // return in a try block that has a catch clause.
            TSource value;
            try
            {
                if (!enumerator.MoveNext())
                    yield break;

                value = enumerator.Current;
            }
            catch (Exception ex)
            {
                onException(ex);
                value = valueOnException;
            }

            yield return value;
        }
    }

    /// <summary>
    /// Here the substitute element is built by onException from the caught exception.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource>(
        this IEnumerable<TSource> source,
        Func<Exception, TSource> onException)
    {
        using var enumerator = source.GetEnumerator();

        while (true)
        {
            TSource value;
            try
            {
                if (!enumerator.MoveNext())
                    yield break;

                value = enumerator.Current;
            }
            catch (Exception ex)
            {
                value = onException(ex);
            }

            yield return value;
        }
    }

    /// <summary>
    /// Only TException is handled; any other exception propagates and ends the enumeration, and the
    /// using still disposes the source enumerator.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource, TException>(
        this IEnumerable<TSource> source,
        Action<TException> onException,
        TSource valueOnException = default)
        where TException : Exception
    {
        using var enumerator = source.GetEnumerator();

        while (true)
        {
            TSource value;
            try
            {
                if (!enumerator.MoveNext())
                    yield break;

                value = enumerator.Current;
            }
            catch (TException ex)
            {
                onException(ex);
                value = valueOnException;
            }

            yield return value;
        }
    }

    /// <summary>
    /// Typed variant whose handler supplies the substitute element; other exception types
    /// propagate.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource, TException>(
        this IEnumerable<TSource> source,
        Func<TException, TSource> onException)
        where TException : Exception
    {
        using var enumerator = source.GetEnumerator();

        while (true)
        {
            TSource value;
            try
            {
                if (!enumerator.MoveNext())
                    yield break;

                value = enumerator.Current;
            }
            catch (TException ex)
            {
                value = onException(ex);
            }

            yield return value;
        }
    }

    /// <summary>
    /// Returns the largest selected value, or defaultValue for an empty source, where Max could
    /// otherwise throw. An array is reused and anything else is copied once, so the emptiness check
    /// and Max don't enumerate the source twice; [3, 7] with x =&gt; x gives 7.
    /// </summary>
    public static TMax? MaxOrDefault<TSource, TMax>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, TMax?> selector,
        TMax? defaultValue)
    {
        var items = enumerable as TSource[] ?? enumerable.ToArray();
        
        return !items.Any() ? defaultValue : items.Select(selector).Max();
    }

    /// <summary>
    /// Mirror of MaxOrDefault using Min, with the same empty-input fallback.
    /// </summary>
    public static TMax? MinOrDefault<TSource, TMax>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, TMax?> selector,
        TMax? defaultValue)
    {
        var items = enumerable as TSource[] ?? enumerable.ToArray();
        
        return !items.Any() ? defaultValue : items.Select(selector).Min();
    }

    /// <summary>
    /// Runs body concurrently for each item and catches every body failure, so one faulting item
    /// does not cancel the rest. After all items finish, no failures means success, one failure is
    /// rethrown with its original stack trace, and two or more are wrapped in an
    /// AggregateException.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        ParallelOptions parallelOptions,
        Func<T, CancellationToken, ValueTask> body)
    {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();
        
        await Parallel.ForEachAsync(source, parallelOptions, async (item, token) =>
        {
            try
            {
                await body(item, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                errors.Add(ExceptionDispatchInfo.Capture(ex));
            }
        }).ConfigureAwait(false);

        switch (errors.Count)
        {
            case 0:
                return;
                
            case 1:
                // Every worker has finished by this point, so the single captured entry is there
                // to take.
                if (errors.TryTake(out var error))
                {
                    error.Throw();
                }
                
                break;
                
            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }
    
    /// <summary>
    /// Same as above with default ParallelOptions.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask> body)
    {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(source, async (item, token) =>
        {
            try
            {
                await body(item, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                errors.Add(ExceptionDispatchInfo.Capture(ex));
            }
        }).ConfigureAwait(false);
        
        switch (errors.Count)
        {
            case 0:
                return;
                
            case 1:
                if (errors.TryTake(out var error))
                {
                    error.Throw();
                }
                
                break;
                
            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }
    
    /// <summary>
    /// Variant whose body does not receive the cancellation token.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        ParallelOptions parallelOptions,
        Func<T, ValueTask> body)
    {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();
        
        await Parallel.ForEachAsync(source, parallelOptions, async (item, _) =>
        {
            try
            {
                await body(item);
            }
            catch (Exception ex)
            {
                errors.Add(ExceptionDispatchInfo.Capture(ex));
            }
        }).ConfigureAwait(false);

        switch (errors.Count)
        {
            case 0:
                return;
                
            case 1:
                if (errors.TryTake(out var error))
                {
                    error.Throw();
                }
                
                break;
                
            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }
    
    /// <summary>
    /// Variant with default ParallelOptions and a body without a token.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        Func<T, ValueTask> body)
    {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(source, async (item, _) =>
        {
            try
            {
                await body(item);
            }
            catch (Exception ex)
            {
                errors.Add(ExceptionDispatchInfo.Capture(ex));
            }
        }).ConfigureAwait(false);

        switch (errors.Count)
        {
            case 0:
                return;
                
            case 1:
                if (errors.TryTake(out var error))
                {
                    error.Throw();
                }
                
                break;
                
            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }
    
    /// <summary>
    /// Keeps only entries that have a value and unwraps them.
    /// </summary>
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T: struct
    {
        return source
            .Where(element => element.HasValue)
            .Select(value => value!.Value);
    }

    /// <summary>
    /// Keeps non-null references; the null-forgiving operator only changes the declared
    /// nullability.
    /// </summary>
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T : class
    {
        return source.Where(element => element != null)!;
    }
    
    /// <summary>
    /// Returns the first match or null when none exists, so no match is distinguishable from a
    /// matching default(T); [0, 5] with x =&gt; x &gt; 1 gives 5, and with x =&gt; x &gt; 9 gives
    /// null.
    /// </summary>
    public static T? FirstOrNullable<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        where T : struct
    {
        return enumerable.Cast<T?>().FirstOrDefault(v => predicate(v!.Value));
    }

}
