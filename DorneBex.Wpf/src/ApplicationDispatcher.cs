/*
 * Runs work on the WPF application's dispatcher behind IAsyncDispatcher, registered as one shared
 * instance. The Application is looked up on first use rather than at construction, and that same
 * instance is reused afterwards. Each invoke method first checks whether the dispatcher has
 * finished shutting down. Only when NoOpIfDispatcherIsShutdown is also set does it skip the work,
 * returning nothing, default(T), a completed task or a task holding default(T).
 */
using DorneBex.Mvvm;
using System.Windows;
using System.Windows.Threading;
using DorneBex.Core;

namespace DorneBex.Wpf;

[Injectable<IAsyncDispatcher>(InjectAs.Singleton)]
public class ApplicationDispatcher : IAsyncDispatcher
{
	private readonly Lazy<Application> _application;

	public ApplicationDispatcher()
	{
		_application = new Lazy<Application>(() => Application.Current);
	}

	/// <summary>
	/// Defaults to false, so after shutdown, calls still go to the dispatcher unless this is turned
	/// on.
	/// </summary>
	public bool NoOpIfDispatcherIsShutdown { get; set; }

	public void Invoke(Action action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return;
		}

		_application.Value.Dispatcher.SafeInvoke(action);
	}

	public T Invoke<T>(Func<T> action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return default;
		}

		return _application.Value.Dispatcher.SafeInvoke(action);
	}

	public void BeginInvoke(Action action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return;
		}

		_application.Value.Dispatcher.SafeBeginInvoke(action);
	}

	public bool CheckAccess()
	{
		return _application.Value.Dispatcher != null && _application.Value.Dispatcher.CheckAccess();
	}

	public Task BeginInvoke(Func<Task> action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return Task.CompletedTask;
		}

		return _application.Value.Dispatcher.SafeInvokeAsync(action);
	}

	public Task Invoke(Func<Task> action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return Task.CompletedTask;
		}

		return _application.Value.Dispatcher.SafeInvokeAsync(action);
	}

	public Task<T> Invoke<T>(Func<Task<T>> action)
	{
		if (IsDispatcherShutdown() && NoOpIfDispatcherIsShutdown)
		{
			return Task.FromResult<T>(default);
		}

		return _application.Value.Dispatcher.SafeInvokeAsync(action);
	}

	private bool IsDispatcherShutdown()
	{
		return _application.Value.Dispatcher.HasShutdownFinished;
	}
}
