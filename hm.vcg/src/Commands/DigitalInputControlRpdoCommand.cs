/*
 * Switches an actuator module's digital input between modes by sending a cyclic RPDO1 frame every
 * 500 ms until the module reports the requested mode. ConfigureDigitalInputMode records the target
 * and starts sending. The handler on ActuatorModuleStateInfoTpdoCommand's mode-change event stops
 * sending and completes the command once the reported mode matches. Dispose detaches that handler.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class DigitalInputControlRpdoCommand : RpdoCommand
{
    private const int DigitalInputModeBit = 2;

    private const int SendInterval = 500;

    private readonly ActuatorModuleStateInfoTpdoCommand _actuatorModuleStateInfo;

    private VCG.DigitalInputMode _targetDigitalInputMode;

    public DigitalInputControlRpdoCommand(
        IVCGCommunication device,
        byte receiverNodeId,
        ActuatorModuleStateInfoTpdoCommand actuatorModuleStateInfo,
        ILoggerFactory loggerFactory)
        : base(CustomCommandsHelper.GetRpdo1CommandKey(receiverNodeId), device, receiverNodeId, pdoIndex: 1, cyclicSendInterval: SendInterval, timeout: ReplyTimeout, loggerFactory: loggerFactory)
    {
        _actuatorModuleStateInfo = actuatorModuleStateInfo;
        _actuatorModuleStateInfo.DigitalInputModeChanged += WhenDigitalInputModeChanged;
    }

    /// <summary>
    /// This is static and read when each command is constructed, so a change only affects commands
    /// created afterwards.
    /// </summary>
    public static int ReplyTimeout { get; set; } = 10000;

    public override CanData SendData => BuildCanData();

    private CanData BuildCanData()
    {
        // Only bit 2 is used: Counter gives byte 0x04, any other mode gives 0x00.
        byte[] byteArray = [ByteExtension.SetBit(0, DigitalInputModeBit, _targetDigitalInputMode == VCG.DigitalInputMode.Counter)];

        return CanData.CreateRpdo1Data(byteArray, ReceiverNodeId);
    }

    public Task ConfigureDigitalInputMode(VCG.DigitalInputMode mode)
    {
        // When the module already reports the mode, no frames are sent and the returned task is
        // already complete.
        if (_actuatorModuleStateInfo.DigitalInputMode == mode)
        {
            // Nothing to do here.
            return Task.CompletedTask;
        }

        _targetDigitalInputMode = mode;

        return StartSending();
    }

    public override void Dispose()
    {
        _actuatorModuleStateInfo.DigitalInputModeChanged -= WhenDigitalInputModeChanged;
    }

    private async void WhenDigitalInputModeChanged(object sender, AsyncEventArgs e)
    {
        // Mode changes that do not reach the target leave the cyclic send running.
        if (_actuatorModuleStateInfo.DigitalInputMode != _targetDigitalInputMode)
        {
            return;
        }

        StopSending();

        await e.HandleAsync(async () => await CompleteCommand()).ConfigureAwait(false);
    }
}
