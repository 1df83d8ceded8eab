namespace DorneBex.Mvvm.Notification;

/// <summary>
/// How a message might be displayed to the user.
/// </summary>
public enum NotificationType
{
	/// <summary>
	/// Will add to the notification queue, displayed briefly and disappear.
	/// </summary>
	Toast,

	/// <summary>
	/// Display in modal to the user.
	/// </summary>
	User,

	/// <summary>
	/// Display a banner in a persistent location typically in the center of the screen.
	/// </summary>
	Banner
}
