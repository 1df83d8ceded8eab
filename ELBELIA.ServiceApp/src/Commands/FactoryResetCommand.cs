using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class FactoryResetCommand : StandaloneSDOCommand<CanSettings>, IFactoryResetCommand
{
    /// <summary>
    /// Kept to reach the heartbeat monitor that tracks the restart.
    /// </summary>
    private readonly ModuleInterface _module;

    public FactoryResetCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base(CAN_IndexId.VCG_CAN_IndexId, (byte)CanSettings.NodeId, module, loggerFactory)
    {
        _module = module;
        // SDO requests are always mapped to the device's "main" node.
        ReceiverNodeId = (byte)(module.Address + 2);
    }

    /// <summary>
    /// Execute a factory reset.
    /// </summary>
    /// <exception cref="TimeoutException"></exception>
    public async Task ExecuteReset()
    {
        // The reset is requested by writing this fixed value, little-endian, to the RestoreDefaults
        // subindex.
        CanData sdoRequest = CanData.CreateSdoRequest(true, CAN_IndexId.VCG_CAN_IndexId,
            (byte)CanSettings.RestoreDefaults, ReceiverNodeId, EndianAwareBitConverter.GetBytes(8743, Endianness.Little));
        Logger.LogInformation("Executing factory reset.");
        await Send(false, CanCommandType.Normal, sdoRequest);

        const int retryMs = 5000;
        // Restart is confirmed in two stages: BootUp must be seen within 5 s, then
        // Operational within a further 2 s.
        bool success = await _module.VcgCommands.Heartbeat.AwaitNext(NodeState.BootUp, TimeSpan.FromMilliseconds(retryMs));
        if (!success)
        {
            throw new TimeoutException("Timeout waiting for module to restart after factory reset.");
        }
        success = await _module.VcgCommands.Heartbeat.AwaitNext(NodeState.Operational, TimeSpan.FromMilliseconds(2_000));
        if (!success)
        {
            throw new TimeoutException("Timeout waiting for module to restart after factory reset.");
        }
    }

    protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        // Only the reply on RestoreDefaults completes the command; replies on other subindexes stay
        // unhandled.
        if (args.Data.SubIndex == (byte)CanSettings.RestoreDefaults)
        {
            args.Handled = true;
            return CompleteCommand();
        }

        return default;
    }
}
