/*
 * Disposes objects that may or may not be disposable, and prefers asynchronous disposal when it is
 * available. Null or non-disposable inputs are ignored, and a completed ValueTask is returned.
 */
namespace System;

internal static class DisposableExtensions
{
    public static void TryDispose(this object possibleDisposable)
    {
        if (possibleDisposable is IDisposable disposable)
            disposable.Dispose();
    }

    public static ValueTask TryDisposeAsync(this IDisposable disposable)
    {
        if (disposable == null)
            return default;

        if (disposable is IAsyncDisposable disposableAsync)
            return disposableAsync.DisposeAsync();

        disposable.Dispose();

        return default;
    }

    public static ValueTask TryDisposeAsync(this object possibleDisposable)
    {
        switch (possibleDisposable)
        {
            // This case is checked first, so a type implementing both interfaces is disposed only
            // through DisposeAsync.
            case IAsyncDisposable disposableAsync:
                return disposableAsync.DisposeAsync();
            case IDisposable disposable:
                disposable.Dispose();
                break;
        }

        return default;
    }
}
