using System.Windows.Input;

namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// A [ViewModel] for progress to be shown to the user.
/// </summary>
public interface IProgressViewModel : IViewModel
{
	/// <summary>
	/// If supplied, a command that handles the cancelling of an operation.
	/// </summary>
	ICommand CancelCommand { get; }

	/// <summary>
	/// Determine if the operation in progress is cancellable.
	/// </summary>
	bool IsCancellable { get; }

	/// <summary>
	/// Determine if the progress view model has a status set.
	/// </summary>
	bool HasStatus { get; }

	/// <summary>
	/// Information about the current progression.
	/// </summary>
	Progress Progress { get; }

	/// <summary>
	/// A status message to update the user.
	/// </summary>
	string Status { get; }
}
