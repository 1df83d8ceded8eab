#nullable enable
namespace ELBELIA.Devices;

/// <summary>
/// Represents the states during and after the CAN Multi-Packet send process
/// </summary>
internal enum MultiPacketSendState
{
	/// <summary>
	/// Indicates this Multi-Packet Send state object has not been used
	/// </summary>
	NotStarted,

	/// <summary>
	/// Indicates this Multi-Packet Send state object is awaiting clear to send response.
	/// </summary>
	AwaitingClearToSend,

	/// <summary>
	/// Indicates this Multi-Packet Send state object is awaiting end of message acknowledgement/response.
	/// </summary>
	AwaitingEndOfMessageAcknowledgement,

	/// <summary>
	/// Indicates this Multi-Packet Send state object has completed sending.
	/// </summary>
	Completed,
}
