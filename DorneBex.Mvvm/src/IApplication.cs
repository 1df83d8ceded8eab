using DorneBex.Core;

namespace DorneBex.Mvvm;

/// <summary>
/// Provides application wrapping functionality, such as enqueue on main UI thread, and getting platform-specific information.
/// </summary>
public interface IApplication : IApplicationPlatformProvider
{
	/// <summary>
	/// Information about the current application's version, etc.
	/// </summary>
	IAssemblyInfo Info { get; }

	/// <summary>
	/// Access to the IoC container and registered services.
	/// </summary>
	IAppServiceContainer Ioc { get; }

	/// <summary>
	/// Is execution currently on the UI thread.
	/// </summary>
	bool IsMainThread { get; }

	/// <summary>
	/// Invoke an action on the UI thread, not waiting for completion
	/// </summary>
	/// <param name="action"></param>
	void BeginInvokeOnUI(Action action);

	/// <summary>
	/// Invoke an action on the UI thread and waiting for it to complete
	/// </summary>
	/// <param name="action"></param>
	void InvokeOnUI(Action action);

	/// <summary>
	/// Invoke an action on the UI thread and asynchronous wait for the completion
	/// </summary>
	/// <param name="action"></param>
	/// <returns></returns>
	Task InvokeOnUIAsync(Action action);

	/// <summary>
	/// Invoke an asynchronous action on the UI thread and asynchronous wait for the completion
	/// </summary>
	/// <param name="action"></param>
	/// <returns></returns>
	Task InvokeOnUIAsync(Func<Task> action);

	/// <summary>
	/// Invoke an asynchronous function on the UI thread and asynchronous wait for its result
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="action"></param>
	/// <returns></returns>
	Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action);

	/// <summary>
	/// Invoke a function on the UI thread and asynchronous wait for its result
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="action"></param>
	/// <returns></returns>
	Task<T> InvokeOnUIAsync<T>(Func<T> action);
}
