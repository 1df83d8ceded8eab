namespace DorneBex.Mvvm;

/// <summary>
/// A <see cref="IProgressNotifier"/> that dispatches notifications to multiple notifiers.
/// </summary>
public sealed class CompositeProgressNotifier : IProgressNotifier
{
    private readonly IReadOnlyList<IProgressNotifier> _notifiers;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompositeProgressNotifier"/> class.
    /// </summary>
    /// <param name="notifiers">
    /// Notifiers to use with this composite. If the same instance is passed multiple times, notifications will be
    /// given to it multiple times.
    /// </param>
    public CompositeProgressNotifier(params IProgressNotifier[] notifiers)
    {
        // The array is stored directly, not copied, so later changes to it by the caller show up
        // here. Zero notifiers is allowed and makes every update a no-op.
        _notifiers = notifiers;
    }

    /// <inheritdoc />
    public CancellationToken CancellationToken { get; } = CancellationToken.None;

    /// <inheritdoc />
    public void UpdateProgress(Progress progress)
    {
        // Notifiers are called in order on the caller's thread. If one throws, the rest are
        // skipped.
        foreach (var notifier in _notifiers)
        {
            notifier.UpdateProgress(progress);
        }
    }

    /// <inheritdoc />
    public void UpdateStatus(string status)
    {
        foreach (var notifier in _notifiers)
        {
            notifier.UpdateStatus(status);
        }
    }
}
