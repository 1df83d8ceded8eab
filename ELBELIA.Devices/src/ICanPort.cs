using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface exposing CAN control
/// </summary>
public interface ICanPort : IAsyncDisposable
{
	/// <summary>
	/// Raised when data has been read from the CAN port
	/// </summary>
	event EventHandler<CanDataReceivedEventArgs> CanDataReceived;

	/// <summary>
	/// Raised when an error occurred in CAN IO
	/// </summary>
	event EventHandler<CanErrorReceivedEventArgs> CanErrorReceived;

	/// <summary>
	/// Raised when a new CAN frame has been identified in the port data
	/// </summary>
	event EventHandler<CanFrameEventArgs> CanFrameReceived;

	/// <summary>
	/// Gets all known communicating addresses
	/// </summary>
	ImmutableList<byte> CommunicatingAddresses { get; }

	/// <summary>
	/// Gets whether this port is open
	/// </summary>
	bool IsOpen { get; }

	/// <summary>
	/// Validates the and refreshes the CAN Communication Ports state.
	/// </summary>
	/// <returns>A boolean value indicating the success or 
	/// failure of the connection.</returns>
	Task<bool> CheckConnection();

	/// <summary>
	/// Starts the port operations
	/// </summary>
	Task Open();

	/// <summary>
	/// Writes data using CAN protocol
	/// </summary>
	/// <param name="canAddress">The CAN address of the destination</param>
	/// <param name="commandId">The command being sent</param>
	/// <param name="data">The command parameters (payload)</param>
	ValueTask Write(byte canAddress, byte commandId, byte[] data);

	/// <summary>
	/// Writes data using CAN protocol
	/// </summary>
	/// <param name="data">Command/payload to write</param>
	ValueTask Write(CanData data);

	/// <summary>
	/// Writes data using CAN protocol
	/// </summary>
	/// <param name="frame">Raw CAN frame data to write</param>
	ValueTask Write(CanFrame frame);
}
