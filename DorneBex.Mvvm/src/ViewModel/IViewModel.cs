using System.ComponentModel;

namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// Base interface for a ViewModel to be displayed by a View.
/// </summary>
public interface IViewModel : IDisposable, INotifyPropertyChanged
{
	/// <summary>
	/// Determine if the ViewModel has been previously disposed.
	/// </summary>
	bool IsDisposed { get; }

	/// <summary>
	/// Event raised when the ViewModel is disposed.
	/// </summary>
	event EventHandler Disposed;
}
