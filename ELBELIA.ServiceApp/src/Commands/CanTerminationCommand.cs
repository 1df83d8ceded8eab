/*
 * Reads and writes the module's CAN termination flag as an integer SDO entry on the module's own
 * node, keeping the last value in TerminationEnabled. A store sets the property first and then
 * writes 1 or 0. A read completes when the reply on the TerminationEnabled subindex arrives; any
 * nonzero little-endian value in it means enabled.
 */
using System.Threading.Tasks;
using ELBELIA.Devices;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class CanTerminationCommand : StandaloneSDOCommand<ModuleInfo>
{
    public CanTerminationCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base(CAN_IndexId.VCG_ModuleInfoIndexId, 12288, module, loggerFactory)
    {
        ReceiverNodeId = module.Address;
    }

    public bool TerminationEnabled { get; set; }

    public Task RetrieveTerminationEnabled() => Read(ModuleInfo.TerminationEnabled);

    public Task StoreTerminationEnabled(bool value)
    {
        TerminationEnabled = value;
        return Write<int>(value ? 1 : 0, ModuleInfo.TerminationEnabled);
    }

    protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.SubIndex == (byte)ModuleInfo.TerminationEnabled)
        {
            TerminationEnabled = EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.Little) != 0;
            args.Handled = true;
            return CompleteCommand();
        }

        // Replies on other subindexes stay unhandled and leave the command pending.
        return default;
    }
}
