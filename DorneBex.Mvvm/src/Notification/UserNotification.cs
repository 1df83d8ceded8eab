/*
 * A user notification that holds a list of action buttons and an optional checkbox. Each
 * constructor installs its actions through SetUserActions and falls back to a single no-op button
 * captioned with the localized OK text. SetUserActions detaches the old actions, then subscribes
 * to each new action's CommandExecuted and points its Notification back here. When any action
 * finishes, HandlePostCommandExecution marks the notification dismissed. The static helpers choose
 * severity and priority, send the notification through NotificationHub, and return it after the
 * hub's task completes.
 */
using DorneBex.Core.Properties;

namespace DorneBex.Mvvm.Notification;

public class UserNotification : Notification
{
    /// <summary>
    /// This is a property, not a field, so each access builds a new action and no two notifications
    /// share one button or its back-reference.
    /// </summary>
    private static NotificationAction DefaultAction => NotificationAction.NoOp(CommonResources.Ok);

    private readonly List<NotificationAction> _actions = [];

    /// <summary>
    /// Backing field for Processing.
    /// </summary>
    private bool _processing;

    public UserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
        : base(message, caption, severity, priority)
    {
        // default action dismisses the notification
        SetUserActions(DefaultAction);
    }

    public UserNotification(string message, string caption, NotificationSeverity severity,
        NotificationPriority priority, string? checkboxMessage = null,
        params NotificationAction[] actions)
        : base(message, caption, severity, priority)
    {
        CheckBoxMessage = checkboxMessage;
        // A call that passes no actions arrives here as an empty array.
        if (actions.Length == 0) // default action if none provided
        {
            SetUserActions(DefaultAction);
        }
        else
        {
            SetUserActions(actions);
        }
    }

    public UserNotification(string message, string caption, NotificationSeverity severity)
        : base(message, caption, severity)
    {
        // default action dismisses the notification
        SetUserActions(DefaultAction);
    }

    /// <summary>
    /// A read-only view of the live list, so readers see later SetUserActions changes.
    /// </summary>
    public IReadOnlyList<NotificationAction> Actions => _actions;

    /// <summary>
    /// The state of the optional checkbox.
    /// </summary>
    public bool CheckBoxIsChecked { get; set; }

    /// <summary>
    /// Optional message for a checkbox control.
    /// </summary>
    public string? CheckBoxMessage { get; set; }

    public override NotificationType NotificationType => NotificationType.User;

    /// <summary>
    /// Flag used to track processing; raises a change notification when set.
    /// </summary>
    public bool Processing { get=>_processing; set { _processing = value; RaiseChanged(); } }

    public static async Task<UserNotification> Show(string message, string caption,
        NotificationSeverity severity, NotificationPriority priority,
        params NotificationAction[] actions)
    {
        // These helpers always pass a null checkbox message; set CheckBoxMessage afterwards to
        // show a checkbox.
        var notification = new UserNotification(message, caption, severity, priority, null, actions);
        await notification.Show();
        return notification;
    }

    public static Task<UserNotification> ShowError(string message, string caption, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);
    }

    public static Task<UserNotification> ShowError(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Error, priority, actions);
    }

    public static Task<UserNotification> ShowError(string message, string caption, Action action, string? buttonText = null)
    {
        // Wraps a plain Action as the only button, captioned buttonText or the OK text, and it
        // auto-dismisses.
        return ShowError(message, caption, NotificationAction.ForAction(action, buttonText ?? CommonResources.Ok));
    }

    public static Task<UserNotification> ShowNormal(string message, string caption, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);
    }

    public static Task<UserNotification> ShowNormal(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Normal, priority, actions);
    }

    public static Task<UserNotification> ShowNormal(string message, string caption, Action action, string? buttonText = null)
    {
        return ShowNormal(message, caption, NotificationAction.ForAction(action, buttonText ?? CommonResources.Ok));
    }

    public static Task<UserNotification> ShowSuccess(string message, string caption, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);
    }

    public static Task<UserNotification> ShowSuccess(string message, string caption, Action action, string? buttonText = null)
    {
        return ShowSuccess(message, caption, NotificationAction.ForAction(action, buttonText ?? CommonResources.Ok));
    }

    public static Task<UserNotification> ShowSuccess(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Success, priority, actions);
    }

    public static Task<UserNotification> ShowWarning(string message, string caption, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);
    }

    public static Task<UserNotification> ShowWarning(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
    {
        return Show(message, caption, NotificationSeverity.Warning, priority, actions);
    }

    public static Task<UserNotification> ShowWarning(string message, string caption, Action action, string? buttonText = null)
    {
        return ShowWarning(message, caption, NotificationAction.ForAction(action, buttonText ?? CommonResources.Ok));
    }

    public void ClearActions()
    {
        // Unsubscribes first, so replaced actions no longer dismiss this notification and lose
        // their back-reference.
        foreach (var action in _actions)
        {
            action.CommandExecuted -= WhenCommandExecutes;
            action.Notification = null;
        }
        _actions.Clear();
    }

    public void SetUserActions(params NotificationAction[] actions)
    {
        if (actions == null)
        {
            throw new ArgumentNullException(nameof(actions));
        }

        // Clearing makes this a replacement, not an append. For example, the default OK followed
        // by SetUserActions(a, b) leaves exactly a and b.
        ClearActions();
        foreach (var action in actions)
        {
            action.CommandExecuted += WhenCommandExecutes;
            action.Notification = this;
            // Passing the same action twice lists it twice and subscribes it twice.
            _actions.Add(action);
        }
        // Raises a single change notification after the whole list is rebuilt, not one per action.
        RaiseChanged();
    }

    public override Task Show()
    {
        return NotificationHub.SendNotification(this);
    }

    public virtual void Drop()
    {
        // Only sets IsDismissed; it is virtual so subclasses can do more.
        IsDismissed = true;
    }

    private void WhenCommandExecutes(object? sender, EventArgs e)
    {
        HandlePostCommandExecution();
    }

    /// <summary>
    /// Runs once per CommandExecuted event, so only after an action's work finishes without
    /// throwing. It dismisses even actions created with autoDismiss false.
    /// </summary>
    protected virtual void HandlePostCommandExecution()
    {
        IsDismissed = true;
    }
}
