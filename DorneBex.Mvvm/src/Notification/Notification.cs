using System;
using System.Threading.Tasks;

namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Represents an informational dialog presented to the user.
/// </summary>
public abstract class Notification
{
  protected Notification(string message, string caption, NotificationSeverity severity)
    : this(message, caption, severity, NotificationPriority.Normal) { }

  protected Notification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
  {
    Message = message;
    Caption = caption;
    Severity = severity;
    Priority = priority;
    // Local time of construction; Update does not change it.
    TimeStamp = DateTime.Now;
  }

  /// <summary>
  /// The title/caption of the notification
  /// </summary>
  public string Caption { get; protected set; }

  /// <summary>
  /// Whether this notification is dismissed (waiting for removal from queue)
  /// </summary>
  public bool IsDismissed { get; protected set; }

  /// <summary>
  /// The body text of the notification.
  /// </summary>
  public string Message { get; protected set; }

  public NotificationPriority Priority { get; }

  public NotificationSeverity Severity { get; }

  public DateTime TimeStamp { get; }

  public abstract NotificationType NotificationType { get; }

  /// <summary>
  /// Fired when the notification changes
  /// </summary>
  public event EventHandler Changed;

  /// <summary>
  /// Programmatically dismisses the notification.
  /// </summary>
  public virtual void Dismiss()
  {
    // The flag is set before the event fires, so handlers already see IsDismissed as true.
    IsDismissed = true;
    RaiseDismissRequested();
  }

  /// <summary>
  /// Fired when the Dismiss method is called
  /// </summary>
  public event EventHandler DismissRequested;

  /// <summary>
  /// Updates the data presented in this notification.
  /// </summary>
  public void Update(string message, string caption)
  {
    Caption = caption;
    Message = message;
    // Updating a notification makes it active again even if it was dismissed before.
    IsDismissed = false;
    RaiseChanged();
  }

  public abstract Task Show();

  protected virtual void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

  protected virtual void RaiseDismissRequested() => DismissRequested?.Invoke(this, EventArgs.Empty);
}
