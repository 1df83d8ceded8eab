using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;

namespace System.Windows.Input;

public static class CommandExtensions
{
	/// <summary>
	/// Asynchronously executes the command.
	/// </summary>
	/// <param name="command">The command.</param>
	/// <returns>A task.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="command"/> is null.</exception>
	public static Task ExecuteAsync(this ICommand command)
	{
		ArgumentNullException.ThrowIfNull(command);

		// Async commands are awaited on their real work, so the returned task completes when the
		// command has finished rather than when it was started.
		Task Execute()
		{
			if (command is IAsyncRelayCommand asyncRelayCommand)
				return asyncRelayCommand.ExecuteAsync(null);
			if (command is NotificationAction notificationAction)
				return notificationAction.ExecuteAsync(null);

			// We execute the command and return a completed task.
			command.Execute(null);
			return Task.CompletedTask;
		}

		// When a current Mvvm instance exists, the command runs on the UI thread. Without one, it
		// runs on the calling thread.
		return Mvvm.Current is { } current ? current.InvokeOnUIAsync(Execute) : Execute();
	}

	/// <summary>
	/// Asynchronously executes the command.
	/// </summary>
	/// <param name="command">The command.</param>
	/// <param name="argument">The arg</param>
	/// <returns>A task.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="command"/> is null.</exception>
	public static Task ExecuteAsync<T>(this ICommand command, T argument)
	{
		ArgumentNullException.ThrowIfNull(command);

		Task Execute(T arg)
		{
			// The match is made on the exact argument type T, so a command of a different generic
			// type falls back to the synchronous Execute path.
			if (command is IAsyncRelayCommand<T> asyncRelayCommand)
				return asyncRelayCommand.ExecuteAsync(arg);
			if (command is NotificationAction notificationAction)
				return notificationAction.ExecuteAsync(arg);

			// We execute the command and return a completed task.
			command.Execute(arg);
			return Task.CompletedTask;
		}

		return Mvvm.Current is { } current ? current.InvokeOnUIAsync(() => Execute(argument)) : Execute(argument);
	}

	/// <summary>
	/// Invalidates the <see cref="ICommand.CanExecute"/> value.
	/// </summary>
	/// <param name="command">The command.</param>
	public static void InvalidateCanExecute(this ICommand command)
	{
		void Notify()
		{
			// Commands that are neither type are ignored without any error.
			if (command is IRelayCommand relayCommand)
				relayCommand.NotifyCanExecuteChanged();
			else
				(command as NotificationAction)?.NotifyCanExecuteChanged();
		}

		// This call is fire-and-forget. When a current instance exists, the notification is queued
		// on the UI thread, and this method returns before the notification has run.
		if (Mvvm.Current is { } current)
		{
			current.BeginInvokeOnUI(Notify);
		}
		else
		{
			Notify();
		}
	}

	public static IObservable<Unit> ObserveCanExecuteChanged(this ICommand command)
	{
		return Observable.Create<Unit>(observer =>
		{
			// The sender and event args are dropped, so a subscriber only learns that the state
			// changed and has to query CanExecute itself.
			void OnCanExecuteChanged(object? sender, EventArgs args) => observer.OnNext(Unit.Default);
			command.CanExecuteChanged += OnCanExecuteChanged;
			return Disposable.Create(() => command.CanExecuteChanged -= OnCanExecuteChanged);
		});
	}

	/// <summary>
	/// The third constructor argument is always true for commands converted through this method.
	/// </summary>
	public static NotificationAction ToNotificationAction(this ICommand command, string actionMessage)
	{
		if (command is null)
			throw new ArgumentNullException(nameof(command));

		return new NotificationAction(command, actionMessage, true);
	}
}
