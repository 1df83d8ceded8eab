using CommunityToolkit.Mvvm.Messaging;

namespace ELBELIA.PluginManager.Messaging;

/// <summary>
/// An enumeration that defines the types of messages that can be sent to the main window.
/// </summary>
public enum MainWindowMsgType
{
	/// <summary>
	/// A message received when the main view should be closed
	/// </summary>
	Close
}

/// <summary>
/// A <see cref="MainWindowMsg"/> is used to send messages to the main window. This class plays a role in the Mediator pattern.
/// </summary>
public class MainWindowMsg
{
	/// <summary>
	/// Creats a new instance of a <see cref="MainWindowMsg"/> class.
	/// </summary>
	/// <param name="type"></param>
	public MainWindowMsg(MainWindowMsgType type)
	{
		// The type is fixed at construction and exposed read-only, so a message cannot be
		// retargeted after it is sent.
		MsgType = type;
	}

	/// <summary>
	/// Gets the message type.
	/// </summary>
	public MainWindowMsgType MsgType
	{
		get;
	}

	/// <summary>
	/// Sends the message to the mediator.
	/// </summary>
	public void Send()
	{
		// WeakReferenceMessenger holds recipients weakly, so a closed window that never
		// unregistered does not stay alive to receive this.
		WeakReferenceMessenger.Default.Send<MainWindowMsg>(this);
	}
}
