using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.Views.Behaviors;

/// <summary>
/// The UI level progress that the <see cref="ProgressMessageAggregator"/> use, application should not use this.
/// It has to be a delegated centric approach to avoid the runlevel collision of maui and wpf.
/// </summary>
/// <remarks>
/// Consumer of this class should have a weak reference to the <see cref="IAsyncProgressNotifier"/>
/// </remarks>
public sealed class AppProgressHelper
{
    /// <summary>
    /// Raises progress to every live notifier through the WhenProgressChanges callback; notifiers
    /// are held weakly, so an instance that stops being referenced elsewhere silently stops
    /// receiving updates.
    /// </summary>
    private readonly ProgressMessageAggregator _progressMessageAggregator;
    private ImmutableList<WeakReference<IAsyncProgressNotifier>> _attachedNotifiers = ImmutableList<WeakReference<IAsyncProgressNotifier>>.Empty;

    public AppProgressHelper()
    {
        _progressMessageAggregator = new ProgressMessageAggregator(WhenProgressChanges);

        // Hooks static hub events that hold this instance for as long as the hub lives; nothing
        // here unsubscribes.
        ScreenChangerHub.PreviewShowScreenRequested += WhenPreviewShowScreenRequested;
        ScreenChangerHub.PreviewHideScreenRequested += WhenPreviewHideScreenRequested;
    }

    public void AddNotifier(IAsyncProgressNotifier notifier)
    {
        // Update retries the lambda under contention, so the add must stay free of side effects;
        // adding the same notifier twice delivers each update to it twice.
        ImmutableInterlocked.Update(ref _attachedNotifiers, b => b.Add(new WeakReference<IAsyncProgressNotifier>(notifier)));

        // Pushes the current progress at once so a newly added notifier does not wait for the next
        // change.
        _progressMessageAggregator.Refresh(); // Trigger
    }

    public void Refresh()
        => _progressMessageAggregator.Refresh();

    public void RemoveNotifier(IAsyncProgressNotifier notifier)
    {
        ImmutableInterlocked.Update(ref _attachedNotifiers, behaviors =>
        {
            // Find the existing reference to remove by comparing the target reference
            var tupleToRemove = behaviors.FirstOrDefault(b => b.TryGetTarget(out var n) && n == notifier);
            return tupleToRemove != null ? behaviors.Remove(tupleToRemove) : behaviors;
        });
    }

    private async void WhenPreviewHideScreenRequested(object? sender, PreviewScreenRequestEventArgs e)
    {
        var screenChangeMessage = e.Request.Message;
        if (screenChangeMessage is not ProgressMessage progressMessage)
            return;

        // Blocking or cancellable messages are left for the main UI to hide, mirroring the show
        // handler.
        if ((progressMessage.IsBlocking || progressMessage.IsCancellable) == true)
            return;

        // Handled is set before the first await so the hub sees it synchronously when the event
        // returns.
        e.Handled = true;
        await e.HandleAsync(async () =>
        {
            if (progressMessage.IsShowing == true && progressMessage.ViewModel is not null 
            ) {
                await e.Request.OnDisappeared(null).ConfigureAwait(false);
            }

            _progressMessageAggregator.DetachProgressMessage(progressMessage);
        });
    }

    private async void WhenPreviewShowScreenRequested(object? sender, PreviewScreenRequestEventArgs e)
    {
        var screenChangeMessage = e.Request.Message;
        if (screenChangeMessage is not ProgressMessage progressMessage)
            return;

        if (e.Handled)
            return;

        // Blocking or cancellable messages still reach the aggregator but are also passed on to
        // the app views; all others are consumed here.
        var allowToPropagate = progressMessage.IsBlocking || progressMessage.IsCancellable;

        // Set before awaiting because the hub reads Handled when the handler yields at its first
        // await.
        e.Handled = !allowToPropagate;
        await e.HandleAsync(async () =>
        {
            await _progressMessageAggregator.AttachProgress(progressMessage).ConfigureAwait(false);

            if (allowToPropagate)
            {
                // Do not interfere with the app main ui views or non blocking messages.
                return;
            }

            var viewModel = e.Request.Message.GetViewModel();
            if (viewModel is null)
            {
                // Its a show/hide(non progress view model) message
                return;
            }

            // Appearing then Appeared must run in this order before any Disappeared below.
            await e.Request.OnAppearing(null, viewModel, e.Request.IsReshow).ConfigureAwait(false);
            await e.Request.OnAppeared(null, viewModel, e.Request.IsReshow).ConfigureAwait(false);

            // A hide that arrived while the view was still appearing is honoured here, after the
            // appear callbacks finish.
            if (progressMessage.IsHideRequested == true)
            {
                // This happens when the message is attached and detached before this has time to mark as shown
                // example navigating to a screen that shows a progress and another that hides it
                await e.Request.OnDisappeared(null).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    private async ValueTask WhenProgressChanges(Progress progress)
    {
        // Iterates the snapshot taken at loop start, so notifiers added or removed during the
        // awaits affect only the next update.
        foreach (var notifierReference in _attachedNotifiers)
        {
            if (notifierReference.TryGetTarget(out var notifier))
            {
                // Notifiers are awaited one after another; a slow or throwing notifier delays or
                // stops those after it.
                await notifier.UpdateProgress(progress);
            }
        }
    }

    public interface IAsyncProgressNotifier
    {
        ValueTask UpdateProgress(Progress progress);
    }
}
