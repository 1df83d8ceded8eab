/*
 * Defines a change-notifying message sub-screen that exposes a header and asynchronous Next and OK
 * commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.ViewModels.Maps;

internal interface INewMapSubScreenMessage : INotifyPropertyChanged
{
	string Header { get; }

	IAsyncRelayCommand NextCommand { get; }

	IAsyncRelayCommand OkCommand { get; }

	/// <summary>
	/// Raised to ask the owner to close this sub-screen.
	/// </summary>
	event EventHandler<NewMapAsyncEventArgs>? CloseRequested;
}
