using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.PluginManager.Messaging;

/// <summary>
/// An OpenFileDialog message is used to request that the server show an Open File dialog.
/// </summary>
public class OpenFileDialogMsg
{
	/// <summary>
	/// A subscription event that is called by the server with the results of an Open File dialog.
	/// </summary>
	public event EventHandler<OpenFileDialogEventArgs>? Result;

	/// <summary>
	/// Gets or sets a value that determines if the open file dialog checks that the file(s) exist.
	/// </summary>
	public bool CheckFileExists
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets a value that determines if the open file dialog checks that the path(s) exist.
	/// </summary>
	public bool CheckPathExists
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets the filter string that will be displayed in the dialog for choosing file type.
	/// </summary>
	public string? Filter
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets the initial file folder to display in the Open File dialog.
	/// </summary>
	public string? InitialDirectory
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets a value that determines if the user can select more than one file in the dialog.
	/// </summary>
	public bool Multiselect
	{
		get; set;
	}

	/// <summary>
	/// The client should call this method to notify the server of the results of the file dialog.
	/// </summary>
	/// <param name="args"></param>
	public async ValueTask NotifyResult(OpenFileDialogEventArgs args)
	{
		// ConfigureAwait(true) resumes on the caller's context, so UI work after the handlers
		// finish stays on the UI thread.
		await Result.InvokeAsync(this, args).ConfigureAwait(true);
	}

	/// <summary>
	/// Sends the message to the mediator.
	/// </summary>
	public void Send()
	{
		// Sending returns before any result arrives; callers must subscribe to Result before
		// calling Send or Show.
		WeakReferenceMessenger.Default.Send<OpenFileDialogMsg>(this);
	}

	/// <summary>
	/// A server can use this method to show the OpenFileDialog.
	/// </summary>
	public void Show()
	{
		// Show only sends the message; the dialog and its Result callback depend on whichever
		// recipient is registered.
		Send();
	}
}
