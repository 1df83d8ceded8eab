using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Core.Properties;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm.ViewModel;

[Injectable(InjectAs.Transient)]
public partial class UserNotificationViewModel : ViewModelBase
{
    /// <summary>
    /// Marshals IsVisibleChanged to the UI thread; the constructor rejects null.
    /// </summary>
    private readonly IApplication _application;
    /// <summary>
    /// Guards the priority queues and the visible notification across dequeue, arrival and change
    /// handlers.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Maps each pending or visible notification to its 1-based arrival number, shown as "n of
    /// total".
    /// </summary>
    private readonly Dictionary<UserNotification, int> _notificationCount = new();

    /// <summary>
    /// One FIFO list per priority; GetNextMessage drains High, then Normal, then Low.
    /// </summary>
    private readonly Dictionary<NotificationPriority, List<UserNotification>> _notifications = new()
    {
        { NotificationPriority.High, [] },
        { NotificationPriority.Normal, [] },
        { NotificationPriority.Low, [] },
    };

    [ObservableProperty]
    private NotificationAction _button1Action;

    [ObservableProperty]
    private NotificationAction _button2Action;

    [ObservableProperty]
    private NotificationAction _button3Action;

    [ObservableProperty]
    private string _caption;

    [ObservableProperty]
    private bool _checkBoxIsChecked;

    [ObservableProperty]
    private string _checkBoxMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private NotificationSeverity _severity;

    [ObservableProperty]
    private bool _showNotificationCount;

    [ObservableProperty]
    private int _totalNotificationCount;

    private UserNotification _visibleNotification;

    public UserNotificationViewModel(
        IApplication application,
        ILogger<UserNotificationViewModel> logger)
        : base(logger)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));

        // Subscribes to a static hub, so this instance stays reachable until Dispose unsubscribes.
        NotificationHub.UserNotificationRequest += WhenUserNotificationIsReceived;
    }

    /// <summary>
    /// Gets whether the message is visible.
    /// </summary>
    public bool IsMessageVisible { get; private set; }

    /// <summary>
    /// Gets whether the notification is visible.
    /// </summary>
    public static bool IsNotificationVisible { get; private set; }

    /// <summary>
    /// Setting false clears every bound field and forgets the visible notification, so hiding also
    /// ends the current display.
    /// </summary>
    public bool IsVisible
    {
        get => IsMessageVisible;
        set
        {
            // Captured before the write so change events fire only on a real transition, not on
            // every set.
            var isVisibleOld = IsMessageVisible;

            if (isVisibleOld != value)
            {
                OnPropertyChanging(nameof(IsVisible));
            }

            // The static IsNotificationVisible mirrors the last instance set, shared across all
            // instances.
            IsNotificationVisible =
                IsMessageVisible = value;

            if (!IsMessageVisible)
            {
                ClearBindings();
                _visibleNotification = null;
            }

            if (isVisibleOld != value)
            {
                RaiseIsVisibleChanged();
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }

    /// <summary>
    /// Zero when nothing is visible or the visible notification has no recorded number.
    /// </summary>
    public int CurrentNotificationNumber
        => _visibleNotification != null &&
           _notificationCount.TryGetValue(_visibleNotification, out var count)
            ? count
            : 0;

    /// <summary>
    /// With three arrivals and the second showing, this reads "2 of 3".
    /// </summary>
    public string NotificationCountString
        => $"{CurrentNotificationNumber} of {TotalNotificationCount}";

    #region Implementation of IsVisible

    public event EventHandler IsVisibleChanged;

    #endregion

    /// <summary>
    /// Releases resources held by the object.
    /// </summary>
    /// <param name="disposing">
    /// Whether or not to dispose of resources.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the hub subscription is removed here; the base class disposes the registered
            // disposables.
            NotificationHub.UserNotificationRequest -= WhenUserNotificationIsReceived;
        }

        base.Dispose(disposing);
    }

    #region Event raisers

    /// <summary>
    /// Raises the <see cref="IsVisibleChanged"/> event on the UI thread.
    /// </summary>
    protected virtual void RaiseIsVisibleChanged()
    {
        _application.InvokeOnUI(() =>
        {
            IsVisibleChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Clears the bindings of all UI components.
    /// </summary>
    private void ClearBindings()
    {
        Button1Action = null;
        Button2Action = null;
        Button3Action = null;
        Message = null;
        Caption = null;
        CheckBoxMessage = null;
    }

    /// <summary>
    /// Displays the next message or closes the notification window depending on whether notifications are pending.
    /// </summary>
    private void DequeueOrClose()
    {
        lock (_gate)
        {
            if (_visibleNotification != null)
            {
                // Detaches before moving on so a late dismiss or change from the old notification
                // cannot affect the next one.
                _visibleNotification.DismissRequested -= WhenNotificationDismissalIsRequested;
                _visibleNotification.Changed -= WhenNotificationChanges;
                // Copies the user's checkbox choice back onto the notification before it is
                // released.
                _visibleNotification.CheckBoxIsChecked = CheckBoxIsChecked;

                _notificationCount.Remove(_visibleNotification);
                // The total resets only once every numbered notification is gone, so numbering
                // restarts at 1 for the next batch.
                if (_notificationCount.Count == 0)
                {
                    TotalNotificationCount = 0;
                }

                _visibleNotification = null;
            }

            // Hides first, which clears bindings; LoadMessageData then shows the next one, or the
            // view stays closed.
            IsVisible = false;

            // Get the next message. If there is one, open it. Else close.
            var nextMessage = GetNextMessage();
            if (nextMessage != null)
            {
                LoadMessageData(nextMessage);
            }

            ShowNotificationCount = _notificationCount.Count > 1;
            OnPropertyChanged(nameof(NotificationCountString));
        }
    }

    /// <summary>
    /// Gets the next message. Can return null.
    /// </summary>
    /// <returns>
    /// The message.
    /// </returns>
    private UserNotification GetNextMessage()
    {
        // Strict priority order: a Low item waits while any High or Normal item is queued.
        return GetNextMessage(NotificationPriority.High)
            ?? GetNextMessage(NotificationPriority.Normal)
            ?? GetNextMessage(NotificationPriority.Low);
    }

    /// <summary>
    /// Gets the next message. Can return null.
    /// </summary>
    /// <param name="priority">
    /// The priority.
    /// </param>
    /// <returns>
    /// The message.
    /// </returns>
    private UserNotification GetNextMessage(NotificationPriority priority)
    {
        if (_notifications[priority].Count > 0)
        {
            var nextMessage = _notifications[priority][0];
            _notifications[priority].RemoveAt(0);
            return nextMessage;
        }

        return null;
    }

    /// <summary>
    /// Handles an incoming notification.
    /// </summary>
    /// <param name="notification">The notification.</param>
    private void HandleNotification(UserNotification notification)
    {
        lock (_gate)
        {
            // Add to count
            _notificationCount.Add(notification, TotalNotificationCount + 1);
            // Adding a notification that is already counted throws on the dictionary Add above, before
            // the total changes.
            TotalNotificationCount += 1;

            // The counter shows only while more than one notification is numbered.
            ShowNotificationCount = _notificationCount.Count > 1;
            OnPropertyChanged(nameof(NotificationCountString));

            // Are we currently displaying a notification?
            if (IsVisible)
            {
                // A lower enum value outranks the visible one: the visible notification goes back
                // to the front of its own queue and the newcomer takes over.
                if (notification.Priority < _visibleNotification.Priority)
                {
                    _visibleNotification.DismissRequested -= WhenNotificationDismissalIsRequested;
                    _visibleNotification.Changed -= WhenNotificationChanges;
                    _visibleNotification.CheckBoxIsChecked = CheckBoxIsChecked;

                    // Front insertion keeps the preempted notification ahead of others of its
                    // priority.
                    _notifications[_visibleNotification.Priority].Insert(0, _visibleNotification);
                    LoadMessageData(notification);
                }
                else
                {
                    // Equal or lower priority waits at the end of its queue.
                    _notifications[notification.Priority].Add(notification);
                    Logger?.LogWarning("Notification '{Caption}' will be queued because '{VisibleCaption}' is visible and has higher priority", notification.Caption, _visibleNotification.Caption);
                }
            }
            else
            {
                // Show this notification immediately.
                LoadMessageData(notification);
            }
        }
    }

    /// <summary>
    /// Opens the specified notification.
    /// </summary>
    /// <param name="notification">
    /// The notification.
    /// </param>
    private void LoadMessageData(
        UserNotification notification)
    {
        Logger?.LogDebug("USER {Severity}: {Message}", notification.Severity.ToString().ToUpperInvariant(), notification.Message);
        
        _visibleNotification = notification;
        // Paired with the unsubscriptions in DequeueOrClose and preemption; each show subscribes
        // once.
        notification.DismissRequested += WhenNotificationDismissalIsRequested;
        notification.Changed += WhenNotificationChanges;

        LoadUserInterfaceProperties(notification);
        IsVisible = true;
    }

    private void LoadUserInterfaceProperties(UserNotification notification)
    {
        // Map notification to display properties.
        Severity = notification.Severity;

        // Processing with no actions shows only a busy state with no buttons.
        if (notification is { Processing: true, Actions.Count: 0 })
        {
            Button1Action = null;
            Button2Action = null;
            Button3Action = null;
            IsBusy = true;
        }
        else
        {
            IsBusy = notification.Processing;
            switch (notification.Actions.Count)
            {
                case 1:
                    Button1Action = notification.Actions[0];
                    Button2Action = null;
                    Button3Action = null;
                    break;

                case 2:
                    Button1Action = notification.Actions[0];
                    Button2Action = notification.Actions[1];
                    Button3Action = null;
                    break;

                // Actions beyond the third are not shown.
                case > 2:
                    Button1Action = notification.Actions[0];
                    Button2Action = notification.Actions[1];
                    Button3Action = notification.Actions[2];
                    break;

                // No actions and not processing: a single no-op OK button lets the user dismiss.
                default:
                    Button1Action = NotificationAction.NoOp(CommonResources.Ok);
                    Button2Action = null;
                    Button3Action = null;
                    break;
            }
        }

        Message = notification.Message;
        Caption = notification.Caption;
        CheckBoxMessage = notification.CheckBoxMessage;
        CheckBoxIsChecked = notification.CheckBoxIsChecked;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles notifications changing.
    /// </summary>
    /// <param name="sender">
    /// The event sender.
    /// </param>
    /// <param name="e">
    /// The event data.
    /// </param>
    private void WhenNotificationChanges(object sender, EventArgs e)
    {
        lock (_gate)
        {
            if (sender is UserNotification notification)
            {
                // Re-maps whichever notification raised the event; only the visible one is
                // subscribed. The user's checkbox choice is copied back first so the reload keeps it.
                notification.CheckBoxIsChecked = CheckBoxIsChecked;
                LoadUserInterfaceProperties(notification);
            }
        }
    }

    /// <summary>
    /// Handles close being requested by the notification.
    /// </summary>
    /// <param name="sender">
    /// The event sender.
    /// </param>
    /// <param name="e">
    /// The event data.
    /// </param>
    private void WhenNotificationDismissalIsRequested(object sender, EventArgs e)
    {
        // Dismissal always advances the queue, whichever notification sent it.
        DequeueOrClose();
    }

    /// <summary>
    /// Handles user notification request events.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="e">
    /// The event data.
    /// </param>
    private void WhenUserNotificationIsReceived(object sender, NotificationEventArgs<UserNotification> e)
    {
        HandleNotification(e.Notification);
    }
    #endregion

    /// <summary>
    /// Determines whether this instance can cancel.
    /// </summary>
    /// <returns>
    /// <c>true</c> if this instance can cancel; otherwise, <c>false</c>.
    /// </returns>
    private bool CanCancel()
        => false;

    /// <summary>
    /// Cancels this instance.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">Always thrown; cancelling is not supported.</exception>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private Task Cancel()
    {
        throw new InvalidOperationException(
            "You can't cancel this.");
    }
}
