namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Style the notification with color based on the severity.
/// </summary>
public enum NotificationSeverity
{
	/// <summary>
	/// Success is 0, so a severity that is never set styles the notification as Success, not as
	/// Normal.
	/// </summary>
	Success,
	Normal,
	Warning,
	Error,
}
