#nullable enable
using System;

namespace ELBELIA.Devices;

/// <summary>
/// A CAN Port detector encapsulates the logic which identifies what device(s) are listening on a CAN port
/// </summary>
public interface ICanPortDetector
{
	/// <summary>
	/// Gets the value of the Command Byte to use when doing a CheckConnection
	/// </summary>
	byte CheckConnectionSequenceNumber { get; }

	/// <summary>
	/// Gets which CAN Node the detector requires to pass.  Or
	/// null - for Auto Detect
	/// </summary>
	byte? RequiredNodeId { get; }

	/// <summary>
	/// Gets the frame that is a broadcast ping packet for this protocol
	/// </summary>
	CanFrame BroadcastPingPacket { get; }

	/// <summary>
	/// Gets the frame that will be used to validate traffic to this port
	/// </summary>
	CanFrame? CanConverterPingPacket { get; }

	/// <summary>
	/// Validates that the received packet (assumes broadcast) is a ping packet
	/// </summary>
	bool ValidatePingPacket(CanFrame? frame);
}
