using System.Reactive.Disposables;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.Storage;

/// <summary>
///     Holds the progress notifier that applies to the current asynchronous flow.
/// </summary>
public static class MapProgressContext
{
    /// <summary>
    /// AsyncLocal keeps the notifier per asynchronous flow, so concurrent opens each see their own
    /// notifier, and child awaits inherit it.
    /// </summary>
    private static readonly AsyncLocal<IProgressNotifier?> ContextNotifier = new();

    public static IDisposable EnableProgressContext(IProgressNotifier progressNotifier)
    {
        ContextNotifier.Value = progressNotifier;
        // Disposal sets the value back to null rather than to any earlier notifier, so nested
        // scopes do not restore the outer one.
        return Disposable.Create(() => ContextNotifier.Value = null);
    }

        public static IProgressNotifier? GetProgressContext()
    {
        return ContextNotifier.Value;
    }

}
