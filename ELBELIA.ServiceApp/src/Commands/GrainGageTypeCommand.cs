/*
 * Reads and writes the module's grain gage system type through SDO access to the system settings
 * object, addressed to a node two above the module address. RetrieveType issues a read, and
 * ProcessSdoReply decodes the reply into the property. StoreType writes the value and then follows
 * the module's heartbeat, returning only after it sees a boot-up and then an operational state.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class GrainGageTypeCommand : StandaloneSDOCommand<ELBELIA.Devices.VCG.VCG.Sdo.SystemSettings>, IGrainGageTypeCommand
{
    private readonly ModuleInterface _module;

    public GrainGageTypeCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(VCG.Sdo.SystemSettingsIndex, 7, module,
        loggerFactory)
    {
        _module = module;
        ReceiverNodeId = (byte)(module.Address + 2);
    }

    protected override CanCommandType Type => CanCommandType.Normal;

    public GrainGageType GrainGageType { get; set; }

    public Task RetrieveType() => Read(ELBELIA.Devices.VCG.VCG.Sdo.SystemSettings.GrainGageSystemType);

    public async Task StoreType(GrainGageType type)
    {
        // The property is set before the write is sent, so it keeps the requested type even if a
        // later heartbeat wait times out.
        GrainGageType = type;
        // The type goes out as a four-byte little-endian integer.
        var data = CanData.CreateSdoRequest(true, VCG.Sdo.SystemSettingsIndex, 0, ReceiverNodeId,
            EndianAwareBitConverter.GetBytes((int)type, Endianness.LittleEndian));
        Logger.LogInformation("Changing GrainGageType to {0}.", type);
        await Send(false, CanCommandType.Normal, data);

        // The two waits run in order: boot-up must arrive within 5000 ms, then operational within
        // a further 2000 ms, and a TimeoutException is thrown if either is missed.
        if (!await _module.VcgCommands.Heartbeat.AwaitNext(NodeState.BootUp, TimeSpan.FromMilliseconds(5000)))
            throw new TimeoutException("Timeout waiting for module to restart after GrainGageType change.");

        if (!await _module.VcgCommands.Heartbeat.AwaitNext(NodeState.Operational, TimeSpan.FromMilliseconds(2000)))
            throw new TimeoutException("Timeout waiting for module to restart after GrainGageType change.");
    }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.SubIndex == 0)
        {
            GrainGageType = (GrainGageType)EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
            args.Handled = true;
            await CompleteCommand();
        }
    }
}
