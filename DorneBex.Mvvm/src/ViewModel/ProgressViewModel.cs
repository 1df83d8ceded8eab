/*
 * Screen view model that shows a ProgressMessage. Status, progress and cancellability are read
 * live from the current Message, with fallbacks when there is none. After the message appears, its
 * StatusChanged and ProgressChanged events are turned into property change notifications. Back
 * navigation either runs the cancel command or, for a message that cannot be cancelled, sets
 * Handled instead. Disposal unsubscribes from the message that was shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Windows.Input;

namespace DorneBex.Mvvm.ViewModel;

[Injectable(InjectAs.Transient)]
public partial class ProgressViewModel : ScreenViewModel<ProgressMessage>, IProgressViewModel, INotifyPropertyChanged
{
    public string? Status => Message?.Status;

    /// <summary>
    /// With no message, the view shows indeterminate progress.
    /// </summary>
    public Progress Progress => Message?.Progress ?? Progress.Indeterminate;

    public bool IsCancellable => Message?.IsCancellable ?? false;

    public bool HasStatus => Status is not null;

    /// <summary>
    /// Interface callers get the command only while the message can be cancelled, and null
    /// otherwise.
    /// </summary>
    ICommand? IProgressViewModel.CancelCommand => IsCancellable ? CancelCommand : null;

    public bool AllowsCancellation => IsCancellable;
    public bool HasCancelCommand => IsCancellable;

    public ProgressViewModel(ILogger<ProgressViewModel> logger) : base(logger)
    {
    }

    public override bool CanNavigateBack() => true;

    public override async Task OnAppeared(ProgressMessage message)
    {
        // The base sets Message first, so the notifications raised below already read the new
        // message's values.
        await base.OnAppeared(message);

        message.StatusChanged += WhenStatusChanged;
        message.ProgressChanged += WhenProgressChanged;

        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(CancelCommand));
        OnPropertyChanged(nameof(HasStatus));
        OnPropertyChanged(nameof(IsCancellable));

        // CanCancel depends on Message, which has just changed, so the command's enabled state
        // must be queried again.
        CancelCommand.InvalidateCanExecute();
    }

    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        await base.OnNavigateBack(args).ConfigureAwait(false);

        // With no message shown, Handled is left unset and there is nothing to cancel.
        if (Message is null)
        {
            return;
        }

        if (!Message.IsCancellable)
        {
            args.Handled = true;
            return;
        }

        await ((ICommand)CancelCommand).ExecuteAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        var shown = Message;

        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        // Message is read before the base Dispose, which may clear it.
        if (shown is { } message)
        {
            message.StatusChanged -= WhenStatusChanged;
            message.ProgressChanged -= WhenProgressChanged;
        }
    }

    /// <summary>
    /// False when there is no message, so the command stays disabled until OnAppeared supplies a
    /// cancellable one.
    /// </summary>
    private bool CanCancel() => Message is { IsCancellable: true };

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task Cancel()
    {
        if (Message is not { } message)
        {
            return;
        }

        Logger.LogInformation("Cancelling progress {Status}", message.Status);
        await message.TryCancelAndHide().ConfigureAwait(false);
    }

    /// <summary>
    /// HasStatus is raised here as well, so bindings refresh it on each progress update.
    /// </summary>
    private void WhenProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(HasStatus));
    }

    private void WhenStatusChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(HasStatus));
    }
}
