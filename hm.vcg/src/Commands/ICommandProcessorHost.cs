/*
 * Extends a CAN port host with a command processor. The processor is activated from a command
 * registry, can be disabled, and receives command failures and CAN errors.
 */
namespace ELBELIA.Devices.VCG.Commands;

public interface ICommandProcessorHost : ICanPortHost
{
    IVCGCommandProcessor CommandProcessor { get; }
    Task ActivateAndEnable(IVCGCommandRegistry commandRegistry);
    Task Disable();

    Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand command);

    Task ProcessCanError(CanErrorReceivedEventArgs errorArgs);
}
