using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Provides a <see cref="ICanPort"/> asynchronous API.
/// </summary>
/// <remarks>
/// This implementation runs synchronously in read operations over the port, it is a no-op in the write (output) operations.
/// </remarks>
public interface IInterceptableCanPort : ICanPort
{
	/// <summary>
	/// Raised when a CAN frame has been sent from this port.
	/// </summary>
	event EventHandler<CanFrameEventArgs> CanFrameSent;

	/// <summary>
	/// Provides port processing of a received can frame.
	/// </summary>
	/// <remarks>
	/// This processing does not account for asynchronous replies.
	/// </remarks>
	ValueTask ProcessPortData(CanFrame canFrame);
}
