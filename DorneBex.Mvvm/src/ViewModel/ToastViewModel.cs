/*
 * Wraps a ToastNotification for display and raises change notifications for Caption and Message
 * when it changes. Dismissal goes through Dismiss. With no UserNotification, or one already
 * dismissed, the dismiss action runs at once. Otherwise the action is put off until the user
 * notification asks to be dismissed. At that point the action runs, the link to the user
 * notification is dropped, and the toast's own notification is dismissed if it is still open.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;

namespace DorneBex.Mvvm.ViewModel;

public sealed partial class ToastViewModel : ViewModelBase
{
    private readonly Func<ToastViewModel, Task> _dismissAction;

    public ToastNotification Notification { get; }

    public UserNotification? UserNotification { get; set; }

    public string Caption => Notification.Caption;
    public string Message => Notification.Message;
    public NotificationSeverity Severity => Notification.Severity;
    public DateTime TimeStamp => Notification.TimeStamp;

    public ToastViewModel(ToastNotification notification, Func<ToastViewModel, Task> dismissAction)
    {
        Notification = notification ?? throw new ArgumentNullException(nameof(notification));
        _dismissAction = dismissAction ?? throw new ArgumentNullException(nameof(dismissAction));

        Notification.Changed += WhenNotificationChanges;
        Notification.DismissRequested += WhenNotificationDismissRequested;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        Notification.Changed -= WhenNotificationChanges;
        Notification.DismissRequested -= WhenNotificationDismissRequested;

        if (UserNotification != null)
        {
            UserNotification.DismissRequested -= WhenUserNotificationDismissRequested;
        }
    }

    private Task Dismiss()
    {
        var userNotification = UserNotification;
        // True when UserNotification is null or already dismissed. Only an open user notification
        // postpones the dismiss action.
        if (userNotification?.IsDismissed is not false)
        {
            return _dismissAction(this);
        }

        // Removing before adding keeps one subscription, however many times Dismiss runs.
        userNotification.DismissRequested -= WhenUserNotificationDismissRequested;
        userNotification.DismissRequested += WhenUserNotificationDismissRequested;
        return Task.CompletedTask;
    }

    private void WhenUserNotificationDismissRequested(object? sender, EventArgs e)
    {
        // The returned task is not awaited. The handler goes on with cleanup at once.
        _dismissAction(this);
        UserNotification!.DismissRequested -= WhenUserNotificationDismissRequested;
        UserNotification = null;

        // Skips notifications already dismissed. This matters when this path was reached from the
        // toast's own dismiss request.
        if (!Notification.IsDismissed)
        {
            Notification.Dismiss();
        }
    }

    private void WhenNotificationChanges(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(Message));
    }

    /// <summary>
    /// Dismiss runs on a pool thread, and SafeFireAndForget keeps its exceptions away from the code
    /// that raised the event.
    /// </summary>
    private void WhenNotificationDismissRequested(object? sender, EventArgs e) =>
        Task.Run(Dismiss).SafeFireAndForget();

    /// <summary>
    /// The task from Dismiss is discarded, so the command completes before any dismiss action
    /// finishes.
    /// </summary>
    [RelayCommand]
    private void Remove() => Dismiss();
}
