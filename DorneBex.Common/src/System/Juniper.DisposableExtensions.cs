/*
 * Disposes values whose static type may or may not be disposable, doing nothing when they are not,
 * and preferring DisposeAsync when a value supports it.
 */
namespace System;

public static class DisposableExtensions
{
    public static void TryDispose(this object possibleDisposable)
    {
        if (possibleDisposable is IDisposable disposable)
            disposable.Dispose();
    }

    public static ValueTask TryDisposeAsync(this IDisposable? disposable)
    {
        // Null yields an already completed task instead of throwing.
        if (disposable == null)
            return default;

        if (disposable is IAsyncDisposable asyncDisposable)
            return asyncDisposable.DisposeAsync();

        disposable.Dispose();

        return default;
    }

    public static ValueTask TryDisposeAsync(this object possibleDisposable)
    {
        switch (possibleDisposable)
        {
            // Checked before IDisposable so types implementing both are disposed only
            // asynchronously.
            case IAsyncDisposable asyncDisposable:
                return asyncDisposable.DisposeAsync();
            case IDisposable disposable:
                disposable.Dispose();

                break;
        }

        return default;
    }
}
