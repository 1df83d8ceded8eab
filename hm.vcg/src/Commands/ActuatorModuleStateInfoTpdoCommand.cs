/*
 * Decodes TPDO1 frames into a digital input mode: bit 1 of the first data byte selects Counter
 * when set and LimitSwitch otherwise. DigitalInputModeChanged is raised for every TPDO1 frame,
 * whether or not the mode changed.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using static ELBELIA.Devices.VCG.DeviceProperties.VCGPropertyGroups;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorModuleStateInfoTpdoCommand : TpdoCommand
{
    public ActuatorModuleStateInfoTpdoCommand(IVCGCommunication vcgCommunication, 
        byte senderNodeId, 
        ILoggerFactory loggerFactory) 
        : base(CustomCommandsHelper.GetTpdo1CommandKey(senderNodeId),
        vcgCommunication, 
        senderNodeId, 
        loggerFactory)
    {
    }

    public DigitalInputMode DigitalInputMode { get; private set; }

    public event EventHandler<AsyncEventArgs>? DigitalInputModeChanged;

    public override void Dispose()
    {
        
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Only the packet type is checked here, not the sender.
        if (args.Data.PacketType != PacketType.Tpdo1)
        {
            return;
        }
        // The frame is marked handled before decoding, so a failure in the handler still leaves it
        // handled.
        args.Handled = true;
        DigitalInputMode = (args.Data.Data[0]).IsBitSet(1)
            ? DigitalInputMode.Counter : DigitalInputMode.LimitSwitch;
        await DigitalInputModeChanged.InvokeAsync(this, null);
    }
}
