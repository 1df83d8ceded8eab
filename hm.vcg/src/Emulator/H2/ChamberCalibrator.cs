/*
 * Emulates a chamber calibration run. After a Begin frame it tares the gateway, closes whichever
 * of its gates are present and waits for all actuations. It then handles frames until Finish. Each
 * Process Sample frame resets the data aggregator, numbers the sample and runs one calibration
 * cycle; Delete Sample and unknown codes are ignored. CalibrationState reports busy, awaiting
 * sample or finished along the way, and the aggregator is reset again when the run completes
 * normally.
 */
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator.H2;

class ChamberCalibrator : Calibrator
{
    private const byte CommandBegin = 0x01;
    private const byte CommandProcessSample = 0x02;
    private const byte CommandFinish = 0x04;
    private const byte CommandDeleteSample = 0x06;

    private const byte StateBusy = 0x01;
    private const byte StateAwaitingSample = 0x02;
    private const byte StateFinished = 0x04;

    public ChamberCalibrator(EmulatedGatewayModule gateway, ILoggerFactory loggerFactory) : base(gateway, loggerFactory)
    {
    }

    public override CalibrationMode CalibrationMode => CalibrationMode.Chamber;

    protected override async Task RunCalibrator(CancellationToken cancellationToken, ControlReadySignal controlSignal)
    {
        // The waiter exists before readiness is signalled, so a Begin frame sent as soon as Start
        // returns is caught; frames with other codes are dropped meanwhile.
        var waitTask = WaitCommandOrAbort(CommandBegin, cancellationToken);
        controlSignal.SignalReadiness();

        await waitTask;

        CalibrationState = StateBusy;

        await Gateway.Tare(EmulatedGatewayModule.TareCommand.TareAll, cancellationToken);

        // make sure all the gates are set to their starting positions: 
        if (Gateway.TopGate != null)
            await Gateway.TopGate.Close();

        if (Gateway.BottomGate != null)
            await Gateway.BottomGate.Close();

        if (Gateway.Separator != null)
            await Gateway.Separator.Close();

        if (Gateway.EvacuationGate != null)
            await Gateway.EvacuationGate.Close();

        if (Gateway.LeftGate != null)
            await Gateway.LeftGate.Close();

        if (Gateway.RightGate != null)
            await Gateway.RightGate.Close();

        if (Gateway.Right2Gate != null)
            await Gateway.Right2Gate.Close();

        if (Gateway.Right2Gate != null)
            await Gateway.Right2Gate.Close();


        await Gateway.WaitActuations(cancellationToken);


        var done = false;
        var count = 0;

        while (!done && !cancellationToken.IsCancellationRequested)
        {
            // Registering the waiter before publishing StateAwaitingSample means a frame sent in
            // reaction to that state cannot slip past.
            var command = WaitCommandOrAbort(cancellationToken);

            CalibrationState = StateAwaitingSample;

            var cc = await command;

            switch (cc[1])
            {
                case CommandProcessSample:
                    CalibrationState = StateBusy;
                    Gateway.DataAggregator.Reset();
                    // The counter wraps in a byte: samples 1 to 255 keep their number, and the
                    // 256th gets 0.
                    Gateway.DataAggregator.CycleData.Counter = (byte)++count;
                    await Gateway.RunCalibrationCycle(cancellationToken);
                    break;
                case CommandFinish:
                    CalibrationState = StateFinished;
                    done = true;
                    break;
                case CommandDeleteSample:
                    break;
                default:
                    break;
            }
        }
    }

    protected override async Task CompleteCalibration()
    {
        await base.CompleteCalibration();
        Gateway.DataAggregator.Reset();
    }
}
