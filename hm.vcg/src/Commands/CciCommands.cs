/*
 * Mirrors CCI node traffic into the owning CciModule and builds the module's outgoing control
 * frame. The constructor registers the command with the device's registry and targets the CCI
 * node. SendData packs three module flags into an RPDO1 frame. ProcessReply takes CANopen frames
 * from that node, enables the module on first contact, checks the payload, then copies TPDO3
 * status bits or RPDO1 control bits into module properties.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class CciCommands : VCGCommand
{
    public CciCommands(CciModule parent, IVCGDevice vcgDevice, ILoggerFactory loggerFactory)
        : base((int)H2VCGCommandKeys.Cci, vcgDevice, loggerFactory)
    {
        CciModule = parent;
        vcgDevice.CommandRegistry.RegisterCommand(this);
        ReceiverNodeId = VCG.CCINodeId;
    }

    public CciModule CciModule { get; }

    public override bool IsHandler => true;

    public override CanData SendData
    {
        get
        {
            // Bytes 0–6 stay zero; only bits 0–2 of byte 7 carry the flags, matching the bits
            // ProcessReply reads back from RPDO1 frames.
            byte[] data = new byte[8];
            data[7] = data[7].SetBit(0, CciModule.RemoteCycleStart);
            data[7] = data[7].SetBit(1, CciModule.LockWeighBucket);
            data[7] = data[7].SetBit(2, CciModule.LockCycleStart);
            return CanData.CreateRpdo1Data(data, ReceiverNodeId);
        }
    }

    protected override CanCommandType Type => CanCommandType.Normal;

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.IsCanOpen && args.Data.Sender == VCG.CCINodeId)
        {
            // Enabling happens before the payload checks, so even a malformed frame from the CCI
            // node turns the module on.
            if (!CciModule.IsEnabled)
            {
                Logger.LogDebug("Detected CCI commands");
                await CciModule.Enable();
            }
            CanData data = args.Data;
            // Frames that fail this check return without setting Handled.
            if (data.Data == null || data.Data.Length < 1 || data.Data[0] != 0)
            {
                Logger.LogError("Invalid data received for CCI packet");
                return;
            }
            // Short frames are marked handled after raising a warning.
            if (data.Data.Length < 8)
            {
                Logger.LogError("Missing CAN data sent to the CCI command handler");
                Device.NotifyWarningOccurred(new WarningEventArgs("CCI CAN packet is missing data or not properly formed."));
                args.Handled = true;
                return;
            }
            byte flags = data.Data[7];
            switch (data.PacketType)
            {
                case PacketType.Tpdo3:
                    CciModule.IsChamberCalibrationInProgress = data.Data[4].IsBitSet(1);
                    // Volumes arrive in tenths, so a raw byte of 25 becomes 2.5.
                    CciModule.TripVolume = data.Data[5] / 10.0;
                    CciModule.ChamberVolume = data.Data[6] / 10.0;
                    CciModule.IsIdle = flags.IsBitSet(0);
                    CciModule.IsCycling = flags.IsBitSet(1);
                    CciModule.IsBottomGateClosed = flags.IsBitSet(2);
                    CciModule.IsFlushing = flags.IsBitSet(3);
                    CciModule.IsTopGateClosed = flags.IsBitSet(4);
                    CciModule.IsIsolationGateClosed = flags.IsBitSet(5);
                    CciModule.IsFlushCycleRequest = flags.IsBitSet(6);
                    CciModule.IsReadyToFill = flags.IsBitSet(7);
                    CciModule.LastCciTpdo = DateTime.Now;
                    CciModule.IsRightActive = data.Data[4].IsBitSet(2);
                    break;
                case PacketType.Rpdo1:
                    CciModule.RemoteCycleStart = flags.IsBitSet(0);
                    CciModule.LockWeighBucket = flags.IsBitSet(1);
                    CciModule.LockCycleStart = flags.IsBitSet(2);
                    CciModule.LastCciRpdo = DateTime.Now;
                    break;
                // Other packet types return before Handled is set.
                default:
                    Logger.LogError("Invalid data received for CCI packet");
                    return;
            }

            args.Handled = true;
        }
    }
}
