/*
 * Changes a module's CAN node ID. SetNodeId fetches the module's serial, then sends command 5 with
 * the serial padded to eight bytes and the new ID as a ninth byte. ProcessReply completes the
 * command on a command-5 reply whose sender matches the new ID in its low four bits; if that
 * sender is not exactly the requested ID, a legacy reset is issued.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;
public class NodeIdCommand : ServiceVCGCommand
{
    public NodeIdCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base(5, module, loggerFactory)
    {
        // A receiver of 0 is never shifted by the base class's address-change handler.
        ReceiverNodeId = 0;
    }

    public override bool IsHandler => true;
    public override CanData SendData { get; }
    protected override CanCommandType Type => default;

    byte _newNodeId;
    byte _responseNodeId;

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending)
            return ValueTask.CompletedTask;

        // Only the low nibbles are compared and the command ID's top bit is masked off. For
        // example, new ID 0x23 accepts a reply from sender 0x13.
        if ((args.Data.Sender & 0x0f) == (_newNodeId & 0x0f) && (args.Data.CommandId & 0x7f) == 5)
        {
            _responseNodeId = args.Data.Sender;
            args.Handled = true;
            return CompleteCommand();
        }

        return ValueTask.CompletedTask;
    }

    public async Task SetNodeId(byte value)
    {
        Logger.LogInformation("Changing node ID for module from {0:X} to {1:X}.", Module.Address, value);

        _newNodeId = value;

        // Need the serial number to do this.
        await Module.Commands.SerialNumber
            .RetrieveSerial();

        var bytes = System.Text.Encoding.Latin1.GetBytes(Module.RawSerial.PadRight(8, ' '));

        byte[] sendData = new byte[9];
        // Send the same serial number first.
        Array.Copy(bytes, sendData, Math.Min(bytes.Length, 8));
        sendData[8] = value;

        await Send(false, default(CanCommandType), new CanData(5, Module.Address, sendData), default);
        
        if (_responseNodeId != _newNodeId)
        {
            // Set the address back to ourself.
            await Module.LegacyCommands.ResetNode.ExecuteReset(_responseNodeId, _newNodeId);
        }
    }
}
