/*
 * Wraps either an ICommand or an async delegate as a notification button. Only one of _command and
 * _action is set, depending on which constructor ran. CanExecute, the change events and
 * ExecuteAsync each check which one is present. ExecuteAsync may dismiss the owning Notification
 * first, then runs the work, and then raises CommandExecuted, which UserNotification listens to.
 */
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices;

namespace DorneBex.Mvvm.Notification;

public class NotificationAction : ICommand
{
    private readonly Func<Task>? _action;
    private readonly bool _autoDismiss;
    private readonly ICommand? _command;

    public NotificationAction(ICommand command, string caption, bool autoDismiss = true)
    {
        _command = command ?? throw new ArgumentNullException(nameof(command));
        // Forwards the wrapped command's CanExecuteChanged so that anything bound to this action
        // queries it again.
        _command.CanExecuteChanged += WhenWrappedCommandCanExecuteChanged;
        _autoDismiss = autoDismiss;
        Caption = caption;
    }

    public NotificationAction(Func<Task> action, string caption, bool autoDismiss = true)
    {
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _autoDismiss = autoDismiss;
        Caption = caption;
    }

    public string Caption { get; }

    public Notification? Notification { get; internal set; }

    public bool CanExecute(object parameter)
    {
        // Delegate-based actions are always executable; only a wrapped command can disable one.
        return _command == null || _command.CanExecute(parameter);
    }

    public void Execute(object parameter)
    {
        // This is fire-and-forget, so callers that need completion or errors should await
        // ExecuteAsync instead.
        ExecuteAsync(parameter).SafeFireAndForget();
    }

    public event EventHandler? CanExecuteChanged;

    private void WhenWrappedCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        NotifyCanExecuteChanged();
    }

    #region static factories

    public static NotificationAction ForAction(Action action, string message, bool autoDismiss = true)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        return new NotificationAction(() =>
        {
            action();
            return Task.CompletedTask;
        }, message, autoDismiss);
    }

    public static NotificationAction ForAction(Func<Task> action, string message, bool autoDismiss = true)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        return new NotificationAction(action, message, autoDismiss);
    }

    public static NotificationAction ForCommand(ICommand command, string message, bool autoDismiss = true)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        return new NotificationAction(command, message, autoDismiss);
    }

    public static NotificationAction NoOp(string message)
    {
        // autoDismiss keeps its default of true, so this button only dismisses its notification.
        return new NotificationAction(() => Task.CompletedTask, message);
    }

    #endregion static factories

    #region events

    public event EventHandler? CommandExecuted;

    #endregion events

    public async Task ExecuteAsync(object parameter)
    {
        // Captures the subscribers before any await, so handlers added while the work runs are not
        // called for this run.
        var executeListeners = CommandExecuted;
        if (_autoDismiss)
        {
            // auto-dismiss on UI thread
            var current = Mvvm.Current;
            // Without an Mvvm context, dismissal happens on the calling thread.
            if (current != null)
            {
                current.BeginInvokeOnUI(() => { Notification?.Dismiss(); });
            }
            else
            {
                Notification?.Dismiss();
            }
        }

        if (_command != null)
        {
            // ConfigureAwait(false) means the CommandExecuted handlers may run off the UI thread.
            await _command.ExecuteAsync(parameter).ConfigureAwait(false);
        }
        else if (_action != null)
        {
            await _action().ConfigureAwait(false);
        }

        // This is reached only when the work finishes without throwing; if the work throws, owners
        // never see the action as executed.
        executeListeners?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
