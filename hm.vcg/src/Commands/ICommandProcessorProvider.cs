/*
 * Creates a command processor bound to the CAN port it is given.
 */
namespace ELBELIA.Devices.VCG.Commands;

public interface ICommandProcessorProvider
{
    IVCGCommandProcessor CreateCommandProcessor(ICanPort canPort);
}
