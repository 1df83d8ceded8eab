/*
 * Reads the grain gage type from a legacy module and changes it through a factory reset.
 * RetrieveType sends command id 0x78 with control byte 1, and ProcessReply takes the type from
 * byte 1 of a 45-byte reply. StoreType only sets the property; the factory reset command reads
 * that property when it sends the analog defaults.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class LegacyGrainGageTypeCommand : ServiceVCGCommand, IGrainGageTypeCommand
{
    public const byte ControlAnalogSettings = 1;

    public LegacyGrainGageTypeCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(7, module,
        loggerFactory)
    {
        ReceiverNodeId = module.Address;
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public GrainGageType GrainGageType { get; set; }

    public Task RetrieveType()
    {
        var data = new CanData(0x78, ReceiverNodeId, ControlAnalogSettings);
        return Send(false, CanCommandType.Normal, data);
    }

    public Task StoreType(GrainGageType type)
    {
        GrainGageType = type;
        return Module.LegacyCommands.FactoryReset.ExecuteReset();
    }

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending) return ValueTask.CompletedTask;
        // Replies of any other length are ignored and leave the command pending.
        if ((args.Data.CommandId & 0x7F) == 0x78 && args.Data.Data.Length == 45)
        {
            GrainGageType = (GrainGageType)args.Data.Data[1];
            args.Handled = true;

            return CompleteCommand();
        }

        return ValueTask.CompletedTask;
    }
}
