namespace ELBELIA.PluginManager.Messaging;

/// <summary>
/// Event data which is passed out when the OpenFileDialog has been closed.
/// </summary>
public class OpenFileDialogEventArgs : AsyncEventArgs
{
	/// <summary>
	/// The file name which was selected by the user, or <see langword="null"/> if no file was selected.
	/// </summary>
	public string? FileName
	{
		// Holds a single selection; when Multiselect is set, the full selection belongs in
		// FileNames.
		get; set;
	}

	/// <summary>
	/// The array of file names selected by the user.
	/// </summary>
	public string[]? FileNames
	{
		get; set;
	}

	/// <summary>
	/// The result of the open file dialog.
	/// </summary>
	/// <remarks>
	/// Typically we don't want to expose the Result for libraries, but a message should always have a result.
	/// Specifcally, the result can be <see langword="null"/> in some situations.
	/// </remarks>
	public bool? Result
	{
		// Null marks a dialog closed without an accept or cancel answer, so callers must not treat
		// it as false.
		get; set;
	}
}
