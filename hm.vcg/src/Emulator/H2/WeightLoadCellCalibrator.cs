/*
 * Emulates a three-step weight calibration covering the empty chamber, a first weight and a second
 * weight. Each step is started by its own command (1, 2 or 3) and reported as calibrating for 500
 * ms and then as done. The reported state runs from 1 through 7 in order, and finish command 4 is
 * awaited last. Cancellation aborts any delay or wait.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    internal class WeightLoadCellCalibrator : Calibrator
    {
        private const byte CommandBeginEmpty = 0x01;
        private const byte CommandBeginFirst = 0x02;
        private const byte CommandBeginSecond = 0x03;
        private const byte CommandFinish = 0x04;
        private const byte StateCalibratingEmpty = 0x01;
        private const byte StateCalibratingFirst = 0x03;
        private const byte StateCalibratingSecond = 0x05;
        private const byte StateDone = 0x07;
        private const byte StateEmptyDone = 0x02;
        private const byte StateFirstDone = 0x04;
        private const byte StateSecondDone = 0x06;

        public WeightLoadCellCalibrator(EmulatedGatewayModule gateway, ILoggerFactory loggerFactory)
            : base(
                gateway,
                loggerFactory)
        {
        }

        public override CalibrationMode CalibrationMode => CalibrationMode.Weight;

        protected override async Task RunCalibrator(CancellationToken cancellationToken, ControlReadySignal controlSignal)
        {
            // The wait is created before readiness is signalled, so a begin command sent
            // immediately afterwards still completes it.
            var emptyChamberBegin = this.WaitCommandOrAbort(CommandBeginEmpty, cancellationToken);
            controlSignal.SignalReadiness();
            await emptyChamberBegin;

            this.CalibrationState = StateCalibratingEmpty;
            await Task.Delay(500, cancellationToken);

            // Each command wait is created before the state that invites that command is
            // published, so a prompt command is not missed.
            var first = this.WaitCommandOrAbort(CommandBeginFirst, cancellationToken);
            this.CalibrationState = StateEmptyDone;

            await first;
            this.CalibrationState = StateCalibratingFirst;
            await Task.Delay(500, cancellationToken);

            var second = this.WaitCommandOrAbort(CommandBeginSecond, cancellationToken);
            this.CalibrationState = StateFirstDone;

            await second;
            this.CalibrationState = StateCalibratingSecond;
            await Task.Delay(500, cancellationToken);

            // State 6 is held for 500 ms and then moves to 7 without waiting for a command. A
            // finish command that arrives during that time still completes the wait created here.
            var waitForFinish = this.WaitCommandOrAbort(CommandFinish, cancellationToken);
            this.CalibrationState = StateSecondDone;

            await Task.Delay(500, cancellationToken);
            this.CalibrationState = StateDone;
            await waitForFinish;
        }
    }
}
