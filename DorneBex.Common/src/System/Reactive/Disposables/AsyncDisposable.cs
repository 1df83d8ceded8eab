using System.Threading.Tasks;

namespace System.Reactive.Disposables;

/// <summary>
/// Provides extension methods to create <see cref="IAsyncDisposable"/> objects.
/// </summary>
public static class AsyncDisposable
{
    /// <summary>
    /// Creates an empty <see cref="IAsyncDisposable"/>, useful as a default value.
    /// </summary>
    public static IAsyncDisposable Empty { get; } = new NopAsyncDisposable();


    /// <summary>
    /// A stateless no-op, so one shared instance serves every caller.
    /// </summary>
    private sealed class NopAsyncDisposable : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => default;
    }

    /// <summary>
    /// Creates an <see cref="IAsyncDisposable"/> object from the specified dispose action.
    /// </summary>
    /// <returns>The disposable object whose <see cref="IAsyncDisposable.DisposeAsync"/> method invokes the specified action.</returns>
    /// <param name="dispose">Action to execute when the <see cref="IAsyncDisposable.DisposeAsync"/>method is called.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="dispose" /> is null.</exception>
    public static IAsyncDisposable Create(Func<ValueTask> dispose)
    {
        return dispose == null ? throw new ArgumentNullException(nameof(dispose)) : (IAsyncDisposable)new AnonymousAsyncDisposable(dispose);
    }

    private sealed class AnonymousAsyncDisposable : IAsyncDisposable
    {
        private Func<ValueTask>? _dispose;

        public AnonymousAsyncDisposable(Func<ValueTask> dispose)
        {
            _dispose = dispose;
        }

        public ValueTask DisposeAsync()
        {
            // NOTE: We rely on Interlocked to fence memory (there's no need for Volatile.Read).

            var dispose = Interlocked.Exchange(ref _dispose, null);

            // The delegate is cleared before it runs, so a failure in it still stops it from
            // running again.
            return dispose == null ? default : dispose();
        }
    }
}
