using System.Threading;

namespace DorneBex.Mvvm;

/// <summary>
/// A <see cref="IProgressNotifier"/> that does nothing.
/// </summary>
public sealed class NoOpProgressNotifier : IProgressNotifier
{
    /// <inheritdoc />
    public CancellationToken CancellationToken { get; } = CancellationToken.None;

    /// <inheritdoc />
    public void UpdateProgress(Progress progress)
    {
        // Do nothing.
    }

    /// <inheritdoc />
    public void UpdateStatus(string status)
    {
        // Do nothing.
    }
}
