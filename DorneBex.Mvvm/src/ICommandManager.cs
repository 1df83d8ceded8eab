namespace DorneBex.Mvvm;

/// <summary>
/// Requests that commands re-evaluate whether they can execute.
/// </summary>
public interface ICommandManager
{
	/// <summary>
	/// Ask all commands to re-check their executable state.
	/// </summary>
	void InvalidateRequerySuggested();
}
