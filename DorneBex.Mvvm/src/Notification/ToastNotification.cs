/*
 * A toast notification with at most one action button and an optional timeout. The constructor
 * links the action back to this toast so its auto-dismiss can reach it. The static helpers build a
 * toast, send it through NotificationHub and return it once the hub's task completes. The
 * severity-named helpers only fix the severity.
 */
namespace DorneBex.Mvvm.Notification;

public class ToastNotification : Notification
{
    public ToastNotification(string message, string caption, NotificationSeverity severity,
        NotificationAction? action = null, TimeSpan? timeout = null, NotificationPriority priority = NotificationPriority.Normal)
        : base(message, caption, severity, priority)
    {
        Action = action;
        Timeout = timeout;

        if (action != null)
        {
            // Lets NotificationAction.ExecuteAsync dismiss this toast when its autoDismiss is set.
            action.Notification = this;
        }
    }

    public NotificationAction? Action { get; protected set; }

    public override NotificationType NotificationType => NotificationType.Toast;

    /// <summary>
    /// Determines how long to open the toast before dismissing it automatically. If set to null, the toast will not
    /// dismiss automatically.
    /// </summary>
    public TimeSpan? Timeout { get; set; }

    public static async Task<ToastNotification> Show(string message, string? caption = null,
        NotificationSeverity severity = NotificationSeverity.Normal, NotificationAction? notificationAction = null, TimeSpan? timeout = null)
    {
        // Priority stays Normal here; Timeout goes through the initializer instead of the
        // constructor, which gives the same result.
        var notification = new ToastNotification(message, caption, severity, notificationAction)
        {
            Timeout = timeout
        };
        // Completes when NotificationHub.SendNotification's task completes, after the handlers
        // registered on the event args finish.
        await notification.Show();
        return notification;
    }

    public static Task<ToastNotification> ShowError(string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null)
    {
        return Show(message, caption, NotificationSeverity.Error, notificationAction, timeout);
    }

    public static Task<ToastNotification> ShowSuccess(string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null)
    {
        return Show(message, caption, NotificationSeverity.Success, notificationAction, timeout);
    }

    public static Task<ToastNotification> ShowWarning(string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null)
    {
        return Show(message, caption, NotificationSeverity.Warning, notificationAction, timeout);
    }

    public override Task Show()
    {
        return NotificationHub.SendNotification(this);
    }
}
