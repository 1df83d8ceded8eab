/*
 * Sends commands over a single CAN port. Commands are activated one at a time or from a registry,
 * and can be deactivated. The processor is enabled before use, and each send can override the
 * payload and command type. CAN errors are raised as an event.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace ELBELIA.Devices.VCG.Commands;

public interface IVCGCommandProcessor : IAsyncDisposable
{
    ICanPort CanPort { get; }
    bool IsEnabled { get; }

    void ActivateCommand(IVCGCommand command);
    void ActivateCommands(IVCGCommandRegistry commandRegistry);

    event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

    void DeactivateCommand(IVCGCommand command);

    Task Enable();
    Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand vcgCommand);

    Task ProcessCanError(CanErrorReceivedEventArgs e);

    ValueTask Send(IVCGCommand command, CanData? data = null,
                   CanCommandType? type = null);
}
