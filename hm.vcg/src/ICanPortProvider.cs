/*
 * Creates a CAN port instance for callers that need one.
 */
namespace ELBELIA.Devices.VCG;

public interface ICanPortProvider
{
    ICanPort CreateCanPort();
}
