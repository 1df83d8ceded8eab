using AsyncAwaitBestPractices;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Single static dispatch point for all three notification kinds; handlers are held weakly so
/// subscribers do not need to unsubscribe to be collected.
/// </summary>
public static class NotificationHub
{
    private static readonly WeakEventManager EventManager = new();

    /// <summary>
    /// Determines whether a user notification is currently being displayed.
    /// </summary>
    public static bool IsUserNotificationVisible => UserNotificationViewModel.IsNotificationVisible;

    public static event EventHandler<NotificationEventArgs<BannerNotification>> BannerNotificationRequest
    {
        add => EventManager.AddEventHandler(value);
        remove => EventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<NotificationEventArgs<ToastNotification>> ToastNotificationRequest
    {
        add => EventManager.AddEventHandler(value);
        remove => EventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<NotificationEventArgs<UserNotification>> UserNotificationRequest
    {
        add => EventManager.AddEventHandler(value);
        remove => EventManager.RemoveEventHandler(value);
    }

    internal static Task SendNotification(UserNotification userNotification)
    {
        if (userNotification == null)
        {
            throw new ArgumentNullException(nameof(userNotification));
        }

        return RaiseUserNotificationRequest(new NotificationEventArgs<UserNotification>(userNotification));
    }

    internal static Task SendNotification(ToastNotification toastNotification)
    {
        if (toastNotification == null)
        {
            throw new ArgumentNullException(nameof(toastNotification));
        }

        return RaiseToastNotificationRequest(new NotificationEventArgs<ToastNotification>(toastNotification));
    }

    internal static Task SendNotification(BannerNotification bannerNotification)
    {
        if (bannerNotification == null)
        {
            throw new ArgumentNullException(nameof(bannerNotification));
        }

        return RaiseBannerNotificationRequest(new NotificationEventArgs<BannerNotification>(bannerNotification));
    }

    /// <summary>
    /// Raises events for displaying the banner notification to the user and waits for all handlers to
    /// complete.
    /// </summary>
    /// <param name="args">The event arguments that encapsulate the notification to be displayed.</param>
    /// <returns>A task that represents the asynchronous operation of raising the banner notification request.</returns>
    private static async Task RaiseBannerNotificationRequest(NotificationEventArgs<BannerNotification> args)
    {
        // events must be dispatched on the UI thread so that handlers can make UI updates
        if (Mvvm.Current != null)
        {
            // Logging happens inside the UI callback, so it only takes place when a Mvvm context
            // exists.
            await Mvvm.Current.InvokeOnUIAsync(() =>
            {
                Log(args);
                EventManager.RaiseEvent(null, args, nameof(BannerNotificationRequest));
            }).ConfigureAwait(false);
        }
        else
        {
            // Without a Mvvm context handlers run on the caller's thread and nothing is logged.
            EventManager.RaiseEvent(null, args, nameof(BannerNotificationRequest));
        }

        // wait for all handlers to complete
        await AsyncEvent.WaitForHandlers(args);
    }

    /// <summary>
    /// Raises the toast notification request event and waits
    /// for all event handlers to complete.
    /// </summary>
    /// <param name="args">The event arguments that contain the toast notification to be displayed.</param>
    /// <returns>A task that represents the completion of all event handler processing for the toast notification request.</returns>
    private static async Task RaiseToastNotificationRequest(NotificationEventArgs<ToastNotification> args)
    {
        // events must be dispatched on the UI thread so that handlers can make UI updates
        if (Mvvm.Current != null)
        {
            await Mvvm.Current.InvokeOnUIAsync(() =>
            {
                Log(args);
                EventManager.RaiseEvent(null, args, nameof(ToastNotificationRequest));
            }).ConfigureAwait(false);
        }
        else
        {
            EventManager.RaiseEvent(null, args, nameof(ToastNotificationRequest));
        }

        // wait for all handlers to complete
        await AsyncEvent.WaitForHandlers(args);
    }

    /// <summary>
    /// Raises the UserNotificationRequest event asynchronously and waits for all event handlers to complete.
    /// </summary>
    /// <remarks>Event handlers are invoked on the UI thread if a valid Mvvm context is available. This method is
    /// typically used to display user notifications and ensure that all notification-related UI updates are handled before
    /// proceeding.</remarks>
    /// <param name="args">The event arguments containing the notification request details to be processed.</param>
    /// <returns>A task that represents the asynchronous operation of raising the notification request and waiting for all
    /// handlers to finish.</returns>
    private static async Task RaiseUserNotificationRequest(NotificationEventArgs<UserNotification> args)
    {
        // events must be dispatched on the UI thread so that handlers can make UI updates
        if (Mvvm.Current != null)
        {
            await Mvvm.Current.InvokeOnUIAsync(() =>
            {
                Log(args);
                EventManager.RaiseEvent(null, args, nameof(UserNotificationRequest));
            }).ConfigureAwait(false);
        }
        else
        {
            EventManager.RaiseEvent(null, args, nameof(UserNotificationRequest));
        }

        // wait for all handlers to complete
        await AsyncEvent.WaitForHandlers(args);
    }

    /// <summary>
    /// Calls Mvvm.Current unguarded, so it must only be invoked when Mvvm.Current is not null, as
    /// the Raise methods ensure.
    /// </summary>
    private static void Log<T>(NotificationEventArgs<T> args)
        where T : Notification
    {
        var logger = Mvvm.Current.Ioc?.Get<ILoggerFactory>().CreateLogger(nameof(NotificationHub));
        if (logger != null)
        {
            // informational level for Normal, Success, else Warning
            logger.Log(args.Notification.Severity <= NotificationSeverity.Success ? LogLevel.Information : LogLevel.Warning, "{type} {level}: {msg}",
                args.Notification.GetType().Name, args.Notification.Severity, args.Notification.Message);
        }
    }
}
