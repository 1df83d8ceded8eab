/*
 * Averages the progress of several progress messages into one value and passes it to a handler
 * given at construction. Messages join through AttachProgress and leave through
 * DetachProgressMessage or when they raise Hidden. Each change to the set, and each
 * ProgressChanged from a member, starts a new AggregateProgress run. The runs share the immutable
 * message list, which is swapped atomically. A semaphore makes them run one at a time.
 */
using AsyncAwaitBestPractices;
using System.Collections.Immutable;

namespace DorneBex.Mvvm.ViewModel;

public sealed class ProgressMessageAggregator
{
    private readonly Func<Progress, ValueTask> _progressHandler;

    /// <summary>
    /// Allows one holder, so aggregation runs never overlap and the handler sees their results in
    /// order.
    /// </summary>
    private readonly SemaphoreSlim _progressLock = new(1, 1);

    /// <summary>
    /// Replaced as a whole through ImmutableInterlocked, so a reader that copies the reference gets
    /// a consistent snapshot.
    /// </summary>
    private ImmutableList<ProgressMessage> _messages = [];

    public ProgressMessageAggregator(Func<Progress, ValueTask> progressHandler)
    {
        _progressHandler = progressHandler ?? throw new ArgumentNullException(nameof(progressHandler));
    }

    public ValueTask AttachProgress(ProgressMessage progressMessage)
    {
        // The message is added and Hidden is subscribed before HasBeenHidden is checked. A message
        // hidden before the subscription is then found by the check and removed again, instead of
        // staying in the list with no event left to remove it.
        ImmutableInterlocked.Update(ref _messages, messages => messages.Add(progressMessage));

        progressMessage.Hidden += WhenHidden;

        if (progressMessage.HasBeenHidden)
        {
            ImmutableInterlocked.Update(ref _messages, messages => messages.Remove(progressMessage));
            progressMessage.Hidden -= WhenHidden;
            return ValueTask.CompletedTask;
        }

        progressMessage.ProgressChanged += WhenIndividualProgressChanges;
        return AggregateProgress();
    }

    /// <summary>
    /// Forces refreshing of the aggregated progress. This is useful if a progress is suddenly hidden or shown without the normal
    /// mechanism for updating the progress.
    /// </summary>
    public void Refresh()
    {
        // Runs in the background so the caller returns at once. SafeFireAndForget keeps exceptions
        // from reaching the caller.
        Task.Run(AggregateProgress).SafeFireAndForget();
    }

    private async ValueTask AggregateProgress()
    {
        // Runs started by Refresh, ProgressChanged, Hidden or Detach wait here in turn.
        await _progressLock.WaitAsync();

        try
        {
            // Reads the list once, so the rest of this run works on one snapshot even if messages
            // are attached or removed meanwhile.
            var messages = _messages;

            if (messages.Count is 0)
            {
                // OK, there's nothing left to see here.
                await _progressHandler.Invoke(null!).ConfigureAwait(false);
                return;
            }

            // Reaching here means the list is not empty, so All is true only when every message is
            // indeterminate.
            if (messages.All(m => m.Progress.IsIndeterminate))
            {
                await _progressHandler.Invoke(Progress.Indeterminate).ConfigureAwait(false);
                return;
            }

            // Messages that are neither showing nor requested to show are collected here, left out
            // of the average, and detached after the handler has run.
            List<ProgressMessage> staleMessages = new();

            (int totalProgress, int count) = messages
                .Where(m => !m.Progress.IsIndeterminate)
                .Aggregate((accumulator: 0, message: 0), (accumulator, message) =>
                {
                    if (message is { IsShowing: false, IsShowRequested: false })
                    {
                        staleMessages.Add(message);
                        return accumulator;
                    }

                    return (accumulator.Item1 + message.Progress.ProgressPercentage, accumulator.Item2 + 1);
                });

            // Integer average, truncated. For example, 40% and 81% with one indeterminate message
            // give 121 / 2 = 60.5, which is sent as 60.
            await _progressHandler.Invoke(Progress.Determinate((int)((double)totalProgress / count))).ConfigureAwait(false);
            // Each detach queues another run. That run waits on the semaphore until this one
            // releases it.
            staleMessages.ForEach(DetachProgressMessage);
        }
        finally
        {
            _progressLock.Release();
        }
    }

    public void DetachProgressMessage(ProgressMessage progressMessage)
    {
        progressMessage.ProgressChanged -= WhenIndividualProgressChanges;
        progressMessage.Hidden -= WhenHidden;
        ImmutableInterlocked.Update(ref _messages, messages => messages.Remove(progressMessage));

        // Since this is a "dumb" method, it's possibly called in a Dispose method that must return synchronously so
        // that the control can't modify the bound items before the control is fully disposed.
        Task.Run(AggregateProgress).SafeFireAndForget();
    }

    private async void WhenHidden(object? sender, AsyncEventArgs e)
    {
        if (sender is not ProgressMessage progressMessage)
        {
            return;
        }

        progressMessage.Hidden -= WhenHidden;
        ImmutableInterlocked.Update(ref _messages, messages => messages.Remove(progressMessage));

        // The message is removed before aggregation, so the result no longer counts it.
        await e.HandleAsync(AggregateProgress).ConfigureAwait(false);
    }

    private void WhenIndividualProgressChanges(object? sender, ProgressChangedEventArgs e)
    {
        Task.Run(AggregateProgress).SafeFireAndForget();
    }
}
