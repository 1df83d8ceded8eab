namespace DorneBex.Mvvm;

/// <summary>
/// Update the progress of a long running operation
/// </summary>
public interface IProgressNotifier
{
	/// <summary>
	/// A token use for cancelling an operation.
	/// </summary>
	CancellationToken CancellationToken { get; }

	/// <summary>
	/// Update the progress.
	/// </summary>
	/// <param name="progress"></param>
	void UpdateProgress(Progress progress);

	/// <summary>
	/// Update the status.
	/// </summary>
	/// <param name="status"></param>
	void UpdateStatus(string status);
}
