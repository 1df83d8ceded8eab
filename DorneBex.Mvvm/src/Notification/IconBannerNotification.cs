/*
 * Adds an icon to a banner notification and offers factory methods that build one and display it.
 * Each instance carries at most two actions and has ShowDismiss set to false. The severity-named
 * Send variants all route through the first Send, which constructs the banner, awaits Show and
 * returns it.
 */
using System.Threading.Tasks;

namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Represents a banner notification that displays a message with a severity level,
/// priority, and one or more action buttons that the user can interact with.
/// </summary>
public class IconBannerNotification : BannerNotification
{
  /// <summary>
  /// Passes null for the third action and false for showDismiss, so Action3 is always null and
  /// ShowDismiss always false on this type.
  /// </summary>
  public IconBannerNotification
  (
    string message,
    AppIcon icon,
    NotificationSeverity severity,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority notificationPriority = NotificationPriority.Normal
  ) : base(message, severity, action, action2, null, notificationPriority, false)
  {
    Icon = icon;
  }

  public AppIcon Icon { get; }

  /// <summary>
  /// Creates a new <see cref="IconBannerNotification"/> instance and displays it immediately.
  /// </summary>
  public static async Task<IconBannerNotification> Send
  (
    string message,
    AppIcon icon,
    NotificationSeverity severity,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority priority = NotificationPriority.Normal
  )
  {
    var notification = new IconBannerNotification(message, icon, severity, action, action2, priority);

    // Show is the BannerNotification override, which hands the banner to NotificationHub; the
    // returned task completes when that send does.
    await notification.Show();

    return notification;
  }

  /// <summary>
  /// This overload takes no severity and uses Normal, so Send(msg, icon, action) produces a Normal
  /// banner with Normal priority.
  /// </summary>
  public static Task<IconBannerNotification> Send
  (
    string message,
    AppIcon icon,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority priority = NotificationPriority.Normal
  ) => Send(message, icon, NotificationSeverity.Normal, action, action2, priority);

  public static Task<IconBannerNotification> SendError
  (
    string message,
    AppIcon icon,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority priority = NotificationPriority.Normal
  ) => Send(message, icon, NotificationSeverity.Error, action, action2, priority);

  public static Task<IconBannerNotification> SendSuccess
  (
    string message,
    AppIcon icon,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority priority = NotificationPriority.Normal
  ) => Send(message, icon, NotificationSeverity.Success, action, action2, priority);

  public static Task<IconBannerNotification> SendWarning
  (
    string message,
    AppIcon icon,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationPriority priority = NotificationPriority.Normal
  ) => Send(message, icon, NotificationSeverity.Warning, action, action2, priority);
}
