namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Determine which notification to be displayed if multiple are pending.
/// </summary>
public enum NotificationPriority
{
	/// <summary>
	/// High is 0, so an unset priority is High. A lower number means a higher priority.
	/// </summary>
	High,
	Normal,
	Low,
}
