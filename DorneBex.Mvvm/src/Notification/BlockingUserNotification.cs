/*
 * Shows a user notification that callers can wait on, either by awaiting it or by blocking a
 * thread. Awaiting the instance yields true once a command has run, or false when it is dropped.
 * The Wait overloads block on an event that Dismiss, Drop and a finished command each set. The
 * static helpers build the notification, attach any actions, show it and return it, so a caller
 * can write bool ran = await await ShowError(...).
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Mvvm.Notification;

/// <summary>
/// Represents one of the special <see cref="Notification"/> classes, a <see cref="UserNotification"/> provides
/// a mechanism to pause the calling thread until the notification is dismissed with the provided <see cref="NotificationDismissType"/>.
///
/// <see cref="Drop"/>
/// </summary>
public sealed class BlockingUserNotification : UserNotification
{
  /// <summary>
  /// Continuations run asynchronously, so code awaiting the result is not resumed inline on the
  /// thread that runs the command or drops the notification.
  /// </summary>
  private readonly TaskCompletionSource<bool> _completion
    = new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>
  /// Starts unset and is never reset, so once it is signalled every later Wait returns at once.
  /// </summary>
  private readonly ManualResetEventSlim _event = new(false);

  public BlockingUserNotification
    (string message, string caption, NotificationSeverity severity, NotificationPriority priority)
    : base(message, caption, severity, priority) { }

  public BlockingUserNotification(string message, string caption, NotificationSeverity severity)
    : base(message, caption, severity) { }

  public static async Task<BlockingUserNotification> Show
  (
    string message,
    string caption,
    NotificationSeverity severity,
    NotificationPriority priority,
    params NotificationAction [] actions
  )
  {
    var notification = new BlockingUserNotification(message, caption, severity, priority);

    // Matches only a non-null array with at least one element; a call that passes no actions gets
    // an empty params array and skips this step.
    if ( actions is { Length: > 0 } )
    {
      notification.SetUserActions(actions);
    }

    await notification.Show();

    return notification;
  }

  public static Task<BlockingUserNotification> ShowError
    (string message, string caption, params NotificationAction [] actions)
    => Show(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);

  public static Task<BlockingUserNotification> ShowError
  (
    string message,
    string caption,
    NotificationPriority priority,
    params NotificationAction [] actions
  ) => Show(message, caption, NotificationSeverity.Error, priority, actions);

  public static Task<BlockingUserNotification> ShowNormal
    (string message, string caption, params NotificationAction [] actions)
    => Show(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);

  public static Task<BlockingUserNotification> ShowNormal
  (
    string message,
    string caption,
    NotificationPriority priority,
    params NotificationAction [] actions
  ) => Show(message, caption, NotificationSeverity.Normal, priority, actions);

  public static Task<BlockingUserNotification> ShowSuccess
    (string message, string caption, params NotificationAction [] actions)
    => Show(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);

  public static Task<BlockingUserNotification> ShowSuccess
  (
    string message,
    string caption,
    NotificationPriority priority,
    params NotificationAction [] actions
  ) => Show(message, caption, NotificationSeverity.Success, priority, actions);

  public static Task<BlockingUserNotification> ShowWarning
    (string message, string caption, params NotificationAction [] actions)
    => Show(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);

  public static Task<BlockingUserNotification> ShowWarning
  (
    string message,
    string caption,
    NotificationPriority priority,
    params NotificationAction [] actions
  ) => Show(message, caption, NotificationSeverity.Warning, priority, actions);

  public override void Dismiss()
  {
    base.Dismiss();
    SignalWaitHandle();
  }

  public override void Drop()
  {
    base.Drop();
    SignalWaitHandle();
    // TrySetResult lets a drop that follows a finished command, or a second drop, pass without
    // throwing; the first result stays.
    _completion.TrySetResult(false);
  }

  /// <summary>
  /// Makes the notification itself awaitable, so await notification gives true after a command runs
  /// or false after Drop.
  /// </summary>
  public TaskAwaiter<bool> GetAwaiter() => _completion.Task.GetAwaiter();

  public void Wait() => _event.Wait();

  /// <summary>
  /// The timeout is in milliseconds, and -1 waits without limit.
  /// </summary>
  public void Wait(int timeout) => _event.Wait(timeout);

  public void Wait(TimeSpan timeSpan) => _event.Wait(timeSpan);

  protected override void HandlePostCommandExecution()
  {
    base.HandlePostCommandExecution();
    SignalWaitHandle();
    // Completes with true; if the task already holds a result, this call is ignored.
    _completion.TrySetResult(true);
  }

  private void SignalWaitHandle() => _event.Set();
}
