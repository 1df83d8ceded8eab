/*
 * Resets a module and waits for a frame with command id 0x08 from an expected node. ExecuteReset
 * sends command id 0x01 to the chosen address and records which node should answer. AwaitBootup
 * registers a pending result with a timer and sends nothing. ProcessReply completes the command
 * when the expected sender replies.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class LegacyResetCommand : ServiceVCGCommand
{
    private byte _expectedNodeID;

    public LegacyResetCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(1, module, loggerFactory)
    {
        ReceiverNodeId = 0;
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public IDeviceCommandResult AwaitBootup(int timeout = 5000)
    {
        _expectedNodeID = Module.Address;
        var result = new DeviceCommandResult(CommandKey);
        AddPendingResult(result);
        TimeoutProvider.Start(timeout);
        return result;
    }

    public Task ExecuteReset(byte? address = null, byte? expectedNodeId = null)
    {
        // The expected sender defaults first to the target address and then to the module's own
        // address, so a reset sent to one node can wait for a reply from another node.
        _expectedNodeID = expectedNodeId ?? address ?? Module.Address;
        var data = new CanData(0x01, address ?? Module.Address);
        return Send(false, CanCommandType.Normal, data, 5000);
    }

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending) return ValueTask.CompletedTask;
        if (args.Data.Sender == _expectedNodeID && (args.Data.CommandId & 0x7F) == 0x08)
        {
            args.Handled = true;

            return CompleteCommand();
        }

        return ValueTask.CompletedTask;
    }
}
