/*
 * Base for the service commands; it keeps the module reference and follows the module's address
 * changes. A non-zero ReceiverNodeId moves by the same amount as the address: with receiver 0x15,
 * a move from 0x10 to 0x20 gives 0x25.
 */
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;
public abstract class ServiceVCGCommand : VCGCommand
{
    protected ServiceVCGCommand(int commandKey, ModuleInterface module, ILoggerFactory loggerFactory)
        : base(commandKey, module, loggerFactory)
    {
        Module = module;
        module.AddressChanged += HandleAddressChange;
    }

    public ModuleInterface Module { get; }

    private void HandleAddressChange(object sender, DorneBex.Core.ValueChangedEventArgs<byte> args)
    {
        if (ReceiverNodeId != 0)
            ReceiverNodeId = (byte)(ReceiverNodeId + args.NewValue - args.OldValue);
    }
}
