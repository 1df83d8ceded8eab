using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta;

/// <summary>
/// Contains methods for sending <see cref="ToastNotification"/> objects.
/// </summary>
public static class ToastNotificationPost
{
  /// <summary>
  /// Sends a toast with specified notification severity, message, and action.
  /// </summary>
  /// <param name="message">The text to display in the notification.</param>
  /// <param name="caption">The optional caption for the notification.</param>
  /// <param name="severity">The desired notification severity.</param>
  /// <param name="notificationAction">The action associated with the notification.</param>
  /// <param name="timeout">The duration to wait before automatically hiding the notification or <see langword="null"/> to disable automatic hiding.</param>
  /// <returns>The instance of the constructed <see cref="ToastNotification"/>.</returns>
  public static ToastNotification Send( string message, string? caption = null, NotificationSeverity severity = NotificationSeverity.Normal, NotificationAction? notificationAction = null, TimeSpan? timeout = null )
  {
    ToastNotification notification = new( message, caption, severity, notificationAction ) { Timeout = timeout };
    Task.Run( () => notification.Show() ).SafeFireAndForget( onException: null );
    return notification;
  }

  public static ToastNotification SendError( string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null )
    => Send( message, caption, NotificationSeverity.Error, notificationAction, timeout );

  public static ToastNotification SendSuccess( string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null )
    => Send( message, caption, NotificationSeverity.Success, notificationAction, timeout );

  public static ToastNotification SendWarning( string message, string? caption = null, NotificationAction? notificationAction = null, TimeSpan? timeout = null )
    => Send( message, caption, NotificationSeverity.Warning, notificationAction, timeout );
}
