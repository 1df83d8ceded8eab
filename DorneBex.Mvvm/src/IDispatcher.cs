using DorneBex.Core;

namespace DorneBex.Mvvm;

/// <summary>
/// Responsible for marshalling calls back onto the UI thread.
/// </summary>
[Injectable<IDispatcher>(InjectAs.ForwardSingleton)]
public interface IAsyncDispatcher : IDispatcher
{
	/// <summary>
	/// Dispatch this callback in a way that doesn't block the current thread until execution of the callback is complete.
	/// </summary>
	Task BeginInvoke(Func<Task> action);

	/// <summary>
	/// Invoke an asynchronous action on the UI thread waiting for the results.
	/// </summary>
	/// <param name="action"></param>
	/// <returns></returns>
	Task Invoke(Func<Task> action);

	/// <summary>
	/// Invoke an asynchronous action on the UI thread waiting for the results.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="action"></param>
	/// <returns></returns>
	Task<T> Invoke<T>(Func<Task<T>> action);
}

/// <summary>
/// Responsible for marshalling calls back onto the UI thread.
/// </summary>
public interface IDispatcher
{
	/// <summary>
	/// Dispatch this callback in a way that doesn't block the current thread until execution of the callback is complete.
	/// </summary>
	void BeginInvoke(Action action);

	/// <summary>
	/// Determine if the current thread has access to the UI thread.
	/// </summary>
	/// <returns></returns>
	bool CheckAccess();

	/// <summary>
	/// Invoke an action on the UI thread waiting for the results.
	/// </summary>
	/// <param name="action"></param>
	void Invoke(Action action);

	/// <summary>
	/// Invoke an action on the UI thread waiting for the results.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="action"></param>
	/// <returns></returns>
	T Invoke<T>(Func<T> action);
}
