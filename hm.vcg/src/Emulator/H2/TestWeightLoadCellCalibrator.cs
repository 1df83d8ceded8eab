/*
 * Emulates a two-step test-weight calibration. Command 1 starts the empty-chamber step and command
 * 2 starts the weighted step; each step shows a calibrating state for 500 ms and then a done
 * state. The calibrator then waits for finish command 3. The reported state moves through 1, 2, 3
 * and 4 in that order, and cancellation aborts any delay or wait.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    internal class TestWeightLoadCellCalibrator : Calibrator
    {
        private const byte CommandBeginEmpty = 0x01;
        private const byte CommandBeginWeight = 0x02;
        private const byte CommandFinish = 0x03;
        private const byte StateCalibratingEmpty = 0x01;
        private const byte StateCalibratingWeight = 0x03;
        private const byte StateDone = 0x04;
        private const byte StateEmptyDone = 0x02;

        public TestWeightLoadCellCalibrator(
            EmulatedGatewayModule gateway,
            ILoggerFactory loggerFactory)
            : base(
                gateway,
                loggerFactory)
        {
        }

        public override CalibrationMode CalibrationMode => CalibrationMode.TestWeight;

        protected override async Task RunCalibrator(CancellationToken cancellationToken, ControlReadySignal controlSignal)
        {
            // The wait is created before readiness is signalled, so a begin command sent
            // immediately afterwards is still caught.
            var emptyChamberBegin = this.WaitCommandOrAbort(CommandBeginEmpty, cancellationToken);
            controlSignal.SignalReadiness();
            await emptyChamberBegin;

            this.CalibrationState = StateCalibratingEmpty;
            await Task.Delay(500, cancellationToken);

            // Waiting for command 2 starts before the state shows that the empty step is done, so
            // a prompt reply to that state is not lost.
            var weightBegin = this.WaitCommandOrAbort(CommandBeginWeight, cancellationToken);
            this.CalibrationState = StateEmptyDone;

            await weightBegin;
            this.CalibrationState = StateCalibratingWeight;

            // The finish wait starts during the 500 ms weighted phase, so a finish command sent
            // then still completes it.
            var waitForFinish = this.WaitCommandOrAbort(CommandFinish, cancellationToken);
            await Task.Delay(500, cancellationToken);

            this.CalibrationState = StateDone;
            await waitForFinish;
        }
    }
}
