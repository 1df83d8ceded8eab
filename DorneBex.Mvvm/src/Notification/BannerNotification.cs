using System.Threading.Tasks;

namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Represents a banner notification that displays a message with a severity level,
/// priority, and one or more action buttons that the user can interact with.
/// </summary>
public partial class BannerNotification : ToastNotification
{
  /// <summary>
  /// Created lazily by DismissCommand and reused afterwards.
  /// </summary>
  private NotificationAction _dismissCommand;

  /// <summary>
  /// Creates a banner; it has no caption and no timeout, so it stays until dismissed.
  /// </summary>
  public BannerNotification
  (
    string message,
    NotificationSeverity severity,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  ) : base(message, string.Empty, severity, action, null, priority)
  {
    Action2 = action2;
    Action3 = action3;
    ShowDismiss = showDismiss;

    // Like the first action, the others are linked back so auto-dismiss closes this banner.
    if (action2 != null)
    {
      action2.Notification = this;
    }

    if (action3 != null)
    {
      action3.Notification = this;
    }
  }

  /// <summary>
  /// Creates a banner with up to two actions and the given priority.
  /// </summary>
  public BannerNotification
  (
    string message,
    NotificationSeverity severity,
    NotificationAction action,
    NotificationAction action2,
    NotificationPriority priority
  ) : this(message, severity, action, action2, null, priority) { }

  /// <summary>
  /// Creates a new <see cref="BannerNotification"/> instance and displays it immediately.
  /// </summary>
  public static async Task<BannerNotification> Show
  (
    string message,
    NotificationSeverity severity,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  )
  {
    // The returned notification has already been handed to NotificationHub when the task
    // completes.
    var notification = new BannerNotification(message, severity, action, action2, action3, priority, showDismiss);

    await notification.Show();

    return notification;
  }

  /// <summary>
  /// Creates a new <see cref="BannerNotification"/> instance and displays it immediately with severity <see cref="NotificationSeverity.Normal"/>
  /// </summary>
  public static Task<BannerNotification> Show
  (
    string message,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  ) => Show(message, NotificationSeverity.Normal, action, action2, action3, priority, showDismiss);

  /// <summary>
  /// Creates a new <see cref="BannerNotification"/> instance and displays it immediately with severity <see cref="NotificationSeverity.Error"/>
  /// </summary>
  public static Task<BannerNotification> ShowError
  (
    string message,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  ) => Show(message, NotificationSeverity.Error, action, action2, action3, priority, showDismiss);

  /// <summary>
  /// Creates a new <see cref="BannerNotification"/> instance and displays it immediately with severity <see cref="NotificationSeverity.Success"/>
  /// </summary>
  public static Task<BannerNotification> ShowSuccess
  (
    string message,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  ) => Show(message, NotificationSeverity.Success, action, action2, action3, priority, showDismiss);

  /// <summary>
  /// Creates a new <see cref="BannerNotification"/> instance and displays it immediately with severity <see cref="NotificationSeverity.Warning"/>
  /// </summary>
  public static Task<BannerNotification> ShowWarning
  (
    string message,
    NotificationAction action,
    NotificationAction action2 = null,
    NotificationAction action3 = null,
    NotificationPriority priority = NotificationPriority.Normal,
    bool showDismiss = false
  ) => Show(message, NotificationSeverity.Warning, action, action2, action3, priority, showDismiss);

  /// <summary>
  /// The second action button, an optional second action button for this notification.
  /// </summary>
  public NotificationAction Action2 { get; }

  /// <summary>
  /// The third action button, an optional third action button for this notification.
  /// </summary>
  public NotificationAction Action3 { get; }

  /// <summary>
  /// Whether a dismiss button is offered; it has no effect on DismissCommand itself.
  /// </summary>
  public bool ShowDismiss { get; }

  /// <summary>
  /// Closes this notification
  /// </summary>
  public NotificationAction DismissCommand
    => _dismissCommand ??= NotificationAction.ForAction(AutoDismiss, string.Empty, true);

  /// <summary>
  /// Lets the presentation side treat this notification, and its subclasses, as a banner.
  /// </summary>
  public override NotificationType NotificationType => NotificationType.Banner;

  /// <summary>
  /// Displays this notification
  /// </summary>
  public override Task Show() => NotificationHub.SendNotification(this);

  /// <summary>
  /// Calls the virtual Dismiss, so overrides in subclasses still run.
  /// </summary>
  private void AutoDismiss() => Dismiss();
}
