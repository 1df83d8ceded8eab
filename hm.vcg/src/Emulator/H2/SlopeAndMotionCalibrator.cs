/*
 * Emulates slope-and-motion calibration as a fixed sequence. It waits for the begin command, then
 * reports calibrating, then saving, then finished, and finally waits for the end command. Each
 * timed phase lasts 500 ms, and cancellation aborts any delay or wait.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    internal class SlopeAndMotionCalibrator : Calibrator
    {
        private const byte CommandBegin = 0x01;
        private const byte CommandEnd = 0x02;
        private const byte StateCalibrating = 0x01;
        private const byte StateFinished = 0x03;
        private const byte StateSaving = 0x02;
        public SlopeAndMotionCalibrator(
            EmulatedGatewayModule gateway,
            ILoggerFactory loggerFactory)
            : base(
                gateway,
                loggerFactory)
        {
        }

        public override CalibrationMode CalibrationMode => CalibrationMode.SlopeAndMotion;

        protected override async Task RunCalibrator(CancellationToken cancellationToken, ControlReadySignal controlSignal)
        {
            // The wait starts before readiness is signalled, so a begin command sent right after
            // readiness still completes it.
            var begin = this.WaitCommandOrAbort(CommandBegin, cancellationToken);
            controlSignal.SignalReadiness();
            await begin;

            this.CalibrationState = StateCalibrating;
            await Task.Delay(500, cancellationToken);
            // Status is cleared to 0 halfway through the 1000 ms calibrating phase.
            this.CalibrationStatus = 0;
            await Task.Delay(500, cancellationToken);

            this.CalibrationState = StateSaving;
            await Task.Delay(500, cancellationToken);

            // The end wait is created before the state turns Finished, so an end command sent in
            // response to that state is not missed.
            var end = this.WaitCommandOrAbort(CommandEnd, cancellationToken);
            this.CalibrationState = StateFinished;
            await end.ConfigureAwait(false);
        }
    }
}
