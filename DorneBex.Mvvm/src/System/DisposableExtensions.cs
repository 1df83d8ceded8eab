using System.Reactive.Disposables;

namespace System;

/// <summary>
/// Ties a disposable's lifetime to a group, so disposing the group later disposes everything added
/// to it.
/// </summary>
public static class DisposableExtensions
{
	/// <summary>
	/// Adds the incoming <see cref="IDisposable"/> to the CompositeDisposable and returns the <see cref="IDisposable"/> itself.
	/// </summary>
	/// <typeparam name="T">The type if the <see cref="IDisposable"/>.</typeparam>
	/// <param name="disposable">The <see cref="IDisposable"/> being extended.</param>
	/// <param name="compositeDisposable">The <see cref="CompositeDisposable"/> collection used to dispose of multiple <see cref="IDisposable"/> objects.</param>
	/// <returns>The <see cref="IDisposable"/> itself.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="disposable"/> is null.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="compositeDisposable"/> is null.</exception>
	public static T DisposeWith<T>(this T disposable, CompositeDisposable compositeDisposable)
		where T : IDisposable
	{
		// Both checks run before Add, so a null argument throws before the group is changed.
		ArgumentNullException.ThrowIfNull(disposable);
		ArgumentNullException.ThrowIfNull(compositeDisposable);

		compositeDisposable.Add(disposable);
		// Returning the same instance lets the call sit at the end of a creation expression and
		// keep the result.
		return disposable;
	}
}
