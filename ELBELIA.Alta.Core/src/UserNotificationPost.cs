using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta;

/// <summary>
/// Contains methods for sending <see cref="UserNotification"/> objects.
/// </summary>
public static class UserNotificationPost
{
    /// <summary>
    /// Post a previously constructed <see cref="UserNotification"/>.
    /// </summary>
    /// <param name="notification">The notification to send.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification Post( this UserNotification notification )
    {
        Task.Run( notification.Show ).SafeFireAndForget();
        return notification;
    }

    /// <summary>
    /// Sends a notification with the specified severity, priority, message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="severity">The severity of this notification.</param>
    /// <param name="priority">The priority of this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification Send( string message, string caption, NotificationSeverity severity, NotificationPriority priority, params NotificationAction[] actions )
    {
        UserNotification notification = new( message, caption, severity, priority, null, actions );
        return notification.Post();
    }

    /// <summary>
    /// Sends a normal-priority failure notification with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendError( string message, string caption, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions );

    /// <summary>
    /// Sends a failure notification of the specified priority with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="priority">The priority of this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendError( string message, string caption, NotificationPriority priority, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Error, priority, actions );

    /// <summary>
    /// Sends a normal-priority failure notification with the specified message, caption, action, and button text.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="action">The action to perform when the user selects the notification's button.</param>
    /// <param name="buttonText">The text to display on the notification's button.  This value defaults to "Ok" if it is not specified.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendError( string message, string caption, Action action, string? buttonText = null )
        => SendError( message, caption, new[] { NotificationAction.ForAction( action, buttonText ?? "Ok", autoDismiss: true ) } );

    /// <summary>
    /// Sends a normal-priority informational notification with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendNormal( string message, string caption, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions );

    /// <summary>
    /// Sends an informational notification of the specified priority with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="priority">The priority of this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendNormal( string message, string caption, NotificationPriority priority, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Normal, priority, actions );

    /// <summary>
    /// Sends a normal-priority informational notification with the specified message, caption, action, and button text.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="action">The action to perform when the user selects the notification's button.</param>
    /// <param name="buttonText">The text to display on the notification's button.  This value defaults to "Ok" if it is not specified.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendNormal( string message, string caption, Action action, string? buttonText = null )
        => SendNormal( message, caption, new[] { NotificationAction.ForAction( action, buttonText ?? "Ok", autoDismiss: true ) } );

    /// <summary>
    /// Sends a normal-priority success notification with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendSuccess( string message, string caption, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions );

    /// <summary>
    /// Sends a normal-priority success notification with the specified message, caption, action, and button text.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="action">The action to perform when the user selects the notification's button.</param>
    /// <param name="buttonText">The text to display on the notification's button.  This value defaults to "Ok" if it is not specified.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendSuccess( string message, string caption, Action action, string? buttonText = null )
        => SendSuccess( message, caption, new[] { NotificationAction.ForAction( action, buttonText ?? "Ok", autoDismiss: true ) } );

    /// <summary>
    /// Sends a success notification of the specified priority with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="priority">The priority of this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendSuccess( string message, string caption, NotificationPriority priority, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Success, priority, actions );

    /// <summary>
    /// Sends a normal-priority warning notification with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendWarning( string message, string caption, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions );

    /// <summary>
    /// Sends a warning notification of the specified priority with the specified message, caption, and actions.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="priority">The priority of this notification.</param>
    /// <param name="actions">The actions to perform when the user selects buttons in the notification.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendWarning( string message, string caption, NotificationPriority priority, params NotificationAction[] actions )
        => Send( message, caption, NotificationSeverity.Warning, priority, actions );

    /// <summary>
    /// Sends a normal-priority warning notification with the specified message, caption, action, and button text.
    /// </summary>
    /// <param name="message">The text to display in this notification.</param>
    /// <param name="caption">The caption for this notification.</param>
    /// <param name="action">The action to perform when the user selects the notification's button.</param>
    /// <param name="buttonText">The text to display on the notification's button.  This value defaults to "Ok" if it is not specified.</param>
    /// <returns>The instance of the constructed <see cref="UserNotification"/>.</returns>
    public static UserNotification SendWarning( string message, string caption, Action action, string? buttonText = null )
        => SendWarning( message, caption, new[] { NotificationAction.ForAction( action, buttonText ?? "Ok", autoDismiss: true ) } );
}
