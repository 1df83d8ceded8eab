/*
 * Receives CAN frames pushed to it; the frame argument may be null.
 */
#nullable enable
namespace ELBELIA.Devices;

public interface ICanFrameHandler
{
	void ReceiveCanFrame(CanFrame? frame);
}
