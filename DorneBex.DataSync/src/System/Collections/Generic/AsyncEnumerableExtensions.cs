/*
 * Adds await-based versions of Select and FirstOrDefault to IAsyncEnumerable sources through an
 * extension block. Each item's delegate is awaited before the next item is pulled, and the
 * cancellation token reaches the source enumerator.
 */
using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

internal static class AsyncEnumerableExtensions
{
    extension<TSource>(IAsyncEnumerable<TSource> source)
    {
        public async IAsyncEnumerable<TResult> SelectAwait<TResult>(Func<TSource, ValueTask<TResult>> selector,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return await selector(item).ConfigureAwait(false);
        }

        public async Task<TSource?> FirstOrDefaultAwaitAsync(Func<TSource, ValueTask<bool>> predicate,
            CancellationToken cancellationToken = default)
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                if (await predicate(item).ConfigureAwait(false))
                    return item;

            // Reached only when the source runs out with no match; for reference types this is
            // null.
            return default;
        }
    }
}
