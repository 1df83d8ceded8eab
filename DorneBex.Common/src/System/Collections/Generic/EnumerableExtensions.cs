using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;


namespace System.Collections.Generic;

public static class EnumerableExtensions {

    /// <summary>
    /// Applies a specified action to a sequence of elements.
    /// </summary>
    public static void Apply<T>(this IEnumerable<T> source, Action<IEnumerable<T>> action) {
        // The sequence is materialized once, so the action sees a fixed snapshot and may enumerate
        // it repeatedly without re-running the source.
        action(source.ToList());
    }


    /// <summary>
    /// Batches the source sequence into sized chunks.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> enumerable, int count) {
        using var enumerator = enumerable.GetEnumerator();
        var list = new List<T>();

        while (enumerator.MoveNext()) {
            list.Add(enumerator.Current);
            if (list.Count == count) {
                yield return list;
                // A new list is started rather than cleared, because the caller may still hold the
                // batch that was just yielded.
                list = [];
            }
        }

        // The last batch may be shorter than count; an empty source yields no batches at all.
        if (list.Count > 0) {
            yield return list;
        }
    }

    /// <summary>
    /// Captures exceptions and returns as objects.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource>(
        this IEnumerable<TSource> source,
        Action<Exception> onException,
        TSource valueOnException = default!) {
        using var iterator = source.GetEnumerator();

        // Only MoveNext and Current sit inside the try; C# does not allow a yield inside a try
        // that has a catch.
        while (true) {
            TSource result;
            try {
                if (!iterator.MoveNext()) {
                    break;
                }

                result = iterator.Current;
            } catch (Exception ex) {
                // A failing element is replaced by valueOnException and iteration goes on. A
                // source that keeps throwing on MoveNext without advancing makes this loop
                // endless.
                onException(ex);
                result = valueOnException;
            }

            yield return result;
        }
    }

    /// <summary>
    /// Captures exceptions and returns as objects.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource>(
        this IEnumerable<TSource> source,
        Func<Exception, TSource> onException) {
        using var iterator = source.GetEnumerator();

        while (true) {
            TSource result;

            try {
                if (!iterator.MoveNext()) {
                    break;
                }

                result = iterator.Current;
            } catch (Exception ex) {
                // The handler's return value stands in for the failed element, and an exception it
                // throws ends the iteration.
                result = onException(ex);
            }

            yield return result;
        }
    }


    /// <summary>
    /// Only TException is caught here; any other exception ends the iteration and reaches the
    /// caller.
    /// </summary>
    public static IEnumerable<TSource> CatchEach<TSource, TException>(
        this IEnumerable<TSource> source,
        Action<TException> onException,
        TSource valueOnException = default!) where TException : Exception {
        using var iterator = source.GetEnumerator();

        while (true) {
            TSource result;
            try {
                if (!iterator.MoveNext()) {
                    break;
                }

                result = iterator.Current;
            } catch (TException ex) {
                onException(ex);
                result = valueOnException;
            }

            yield return result;
        }
    }


    public static IEnumerable<TSource> CatchEach<TSource, TException>(
        this IEnumerable<TSource> source,
        Func<TException, TSource> onException) where TException : Exception {
        using var iterator = source.GetEnumerator();

        while (true) {
            TSource result;

            try {
                if (!iterator.MoveNext()) {
                    break;
                }

                result = iterator.Current;
            } catch (TException ex) {
                result = onException(ex);
            }

            yield return result;
        }
    }


    /// <summary>
    /// Returns the maximum value in a generic sequence or the specified default value if the sequence is empty.
    /// <para>Throws an ArgumentNullException if 'enumerable' is null.</para>
    /// </summary>
    public static TMax? MaxOrDefault<TSource, TMax>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, TMax> selector, TMax? defaultValue) {
        // An array is reused as it is; any other sequence is copied once, so the selector runs
        // over a single snapshot.
        var enumeration = enumerable as TSource[] ?? [.. enumerable];

        if (enumeration.Length < 1) {
            return defaultValue;
        }

        // Max is only called on a non-empty sequence, so for value types it returns a result
        // instead of throwing on empty input.
        return enumeration.Select(selector).Max();
    }

    /// <summary>
    /// Returns the minimum value in a generic sequence or the specified default value if the sequence is empty.
    /// <para>Throws an ArgumentNullException if 'enumerable' is null.</para>
    /// </summary>
    public static TMax? MinOrDefault<TSource, TMax>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, TMax> selector, TMax? defaultValue) {
        var enumeration = enumerable as TSource[] ?? [.. enumerable];

        if (enumeration.Length < 1) {
            return defaultValue;
        }

        return enumeration.Select(selector).Min();
    }


    /// <summary>
    /// Performs the action on each item of the sequence, in order.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action) {
        foreach (var item in source)
            action(item);
    }

    /// <summary>
    /// Perform the async 'body' function on each item in the seqence.
    /// </summary>
    /// <exception cref="AggregateException" />
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        ParallelOptions parallelOptions,
        Func<T, CancellationToken, ValueTask> body) {
        // Each failure is collected so one faulting item does not stop the others from running. A
        // ConcurrentBag is used because bodies run in parallel.
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(
            source,
            parallelOptions,
            async (item, token) => {
                try {
                    await body(item, token).ConfigureAwait(false);
                } catch (Exception exception) {
                    errors.Add(ExceptionDispatchInfo.Capture(exception));
                }
            }).ConfigureAwait(false);

        // A single failure is rethrown with its original stack trace. Two or more are wrapped
        // together, in no particular order.
        switch (errors.Count) {
            case 0:
                break;

            case 1:
                if (errors.TryTake(out var exception)) {
                    exception.Throw();
                }
                break;

            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }

    /// <summary>
    /// Perform the async 'body' function on each item in the seqence.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        Func<T, CancellationToken, ValueTask> body) {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(
            source,
            async (item, token) => {
                try {
                    await body(item, token).ConfigureAwait(false);
                } catch (Exception exception) {
                    errors.Add(ExceptionDispatchInfo.Capture(exception));
                }
            }).ConfigureAwait(false);

        switch (errors.Count) {
            case 0:
                break;

            case 1:
                if (errors.TryTake(out var exception)) {
                    exception.Throw();
                }
                break;

            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }

    /// <summary>
    /// Perform the async 'body' function on each item in the seqence.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        ParallelOptions parallelOptions,
        Func<T, ValueTask> body) {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(
            source,
            parallelOptions,
            async (item, _) => {
                try {
                    // The body gets no token here, so cancellation only stops items that have not
                    // started yet.
                    await body(item);
                } catch (Exception exception) {
                    errors.Add(ExceptionDispatchInfo.Capture(exception));
                }
            }).ConfigureAwait(false);

        switch (errors.Count) {
            case 0:
                break;

            case 1:
                if (errors.TryTake(out var exception)) {
                    exception.Throw();
                }
                break;

            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }

    /// <summary>
    /// Perform the async 'body' function on each item in the seqence.
    /// </summary>
    public static async Task ForEachAsync<T>(
        this IEnumerable<T> source,
        Func<T, ValueTask> body) {
        var errors = new ConcurrentBag<ExceptionDispatchInfo>();

        await Parallel.ForEachAsync(
            source,
            async (item, _) => {
                try {
                    await body(item);
                } catch (Exception exception) {
                    errors.Add(ExceptionDispatchInfo.Capture(exception));
                }
            }).ConfigureAwait(false);

        switch (errors.Count) {
            case 0:
                break;

            case 1:
                if (errors.TryTake(out var exception)) {
                    exception.Throw();
                }
                break;

            default:
                throw new AggregateException(errors.Select(e => e.SourceException));
        }
    }


    /// <summary>
    /// This returns the unwrapped values of the non-null elements, not the nullables themselves.
    /// </summary>
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T : struct
        => source.Where(element => element.HasValue).Select(value => value!.Value);

    /// <summary>
    /// Filters a sequence of values by checking if each element is <see langword="null"/> or not.
    /// </summary>
    /// <typeparam name="T">The type of elements to filter.</typeparam>
    /// <param name="source">The input sequence to filter.</param>
    /// <returns>A sequence of <see cref="T"/> that contains only the values of <paramref name="source"/> that are not <see langword="null"/>.</returns>
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T : class
        => source.Where(element => element is not null)!;


    /// <summary>
    /// Returns the first element of a sequence, or <see langword="null"/> if the sequence contains no elements.
    /// </summary>
    public static T? FirstOrNullable<T>(this IEnumerable<T> enumerable, Predicate<T> predicate) where T : struct
        => enumerable.Cast<T?>().FirstOrDefault(v => predicate(v!.Value));
}
