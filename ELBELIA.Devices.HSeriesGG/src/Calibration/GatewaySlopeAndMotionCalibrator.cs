/*
 * Runs a slope-and-motion calibration on a grain gage as a short chain of calibration states.
 * StartCalibration returns a begin state that shows the slope-and-motion voltage. Its Transition
 * records the current 1G value, sends the begin command and polls the device until it reports
 * finished. It then checks the status, sends the end command and passes the recorded value to a
 * finish state. The finish state queries the 1G value again and builds a message comparing the old
 * and new values in display units. Cancelling or completing sends an abort only while the handler
 * reports a calibration in progress.
 */
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.Properties;
using ELBELIA.Alta.Calibration;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.Calibration;

public class GatewaySlopeAndMotionCalibrator : ICalibrator
{
    private readonly IVCGDevice _grainGage;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public GatewaySlopeAndMotionCalibrator(IVCGDevice grainGage, ILoggerFactory loggerFactory)
    {
        _grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<GatewaySlopeAndMotionCalibrator>();
    }

    public string Name => Resource.GatewaySlopeAndMotionCalibrator_Name_Slope___Motion_Calibration;
    public bool TareOnCompletion => true;
    public bool Advanced { get; set; }

    /// <summary>
    /// An abort is sent only when the handler state is something other than None, SmFinished or
    /// Aborted; in those three states nothing is sent.
    /// </summary>
    public async Task CancelCalibration()
    {
        var calibrator = _grainGage.VcgCommands.Calibration;
        if (calibrator.CalibrationState is not CalibrationCommands.State.None and
            not CalibrationCommands.State.SmFinished and
            not CalibrationCommands.State.Aborted)
            await _grainGage.VcgCommands.Calibration.Send(CalibrationCommands.SlopeAndMotionCalibration.AbortCalibration);
    }

    /// <summary>
    /// Completion reuses the cancel path, so after a successful run (state SmFinished) no command
    /// goes to the device.
    /// </summary>
    public Task CompleteCalibration() => CancelCalibration();

    public ICalibrationState StartCalibration()
    {
        _logger.LogInformation("Beginning slope and motion calibration");
        return new SlopeAndMotionBeginState(_grainGage, _loggerFactory);
    }

    public abstract class SlopeAndMotionCalibrationState : CalibrationState
    {
        /// <summary>
        /// canTransition records whether the state offers a further step; the begin state passes
        /// true and the finish state passes false.
        /// </summary>
        protected SlopeAndMotionCalibrationState(bool canTransition, IVCGDevice h2, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            CanTransition = canTransition;
            H2 = h2 ?? throw new ArgumentNullException(nameof(h2));
        }

        protected IVCGDevice H2 { get; }
    }
    public class SlopeAndMotionBeginState : SlopeAndMotionCalibrationState
    {
        public SlopeAndMotionBeginState(IVCGDevice h2, ILoggerFactory loggerFactory) : base(true, h2, loggerFactory)
        {
            Message = Resource.Cal_EnsureLevelGrainGage;
            TransitionMessage = Resource.Cal_SMTransitionMessage;
            // Registers the slope-and-motion voltage as a data property of this state, so the
            // value is available while the user levels the gage.
            this.DataProperties.Add(H2.DiagnosticModule.SlopeAndMotionVoltage);
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            Logger.LogInformation("Sending 'begin' slope and motion calibration command");
            // Read before the begin command so the finish state can compare the 1G value from
            // before calibration with the new one.
            var start = H2.VcgCommands.WeightSensor.SlopeAndMotion1GValue.Value;
            try
            {
                await H2.VcgCommands.Calibration.Send(CalibrationCommands.SlopeAndMotionCalibration.BeginCalibration);
            }
            catch (Exception ex)
            {
                // A failure to send the begin command is returned as a failed transition carrying
                // the exception instead of being thrown.
                return new CalibrationStateTransition(Resource.SlopeAndMotionBeginState_Transition_Failed_to_begin_Slope___Motion_calibration, ex);
            }

            var handler = H2.VcgCommands.Calibration;
            // Checks the handler state every 500 ms for up to 30 seconds; the predicate also
            // throws on each check once cancellation is requested.
            if (!await AsyncSpinWait.SpinUntil(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return handler.CalibrationState == CalibrationCommands.State.SmFinished;
            }, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(500)))
            {
                // If SmFinished is not seen in time, a failed transition wrapping a
                // TimeoutException is returned and no end command is sent.
                return new CalibrationStateTransition(VCG.Properties.Resources.SlopeAndMotionBeginState_Transition_Timeout_waiting_for_calibration_to_finish, new TimeoutException(Resource.SlopeAndMotionBeginState_Transition_Command_timed_out));
            }

            // Reaching SmFinished does not by itself mean success, so the status is checked
            // separately and the display status goes into the error message.
            if (handler.CalibrationStatus != CalibrationCommands.Status.Success)
            {
                return new CalibrationStateTransition(
                    string.Format($"{VCG.Properties.Resources.SlopeAndMotionBeginState_Transition_Calibration_failed_with_error___0_}",
                    handler.CalibrationDisplayStatus),
                    new DeviceCommandException(VCG.Properties.Resources.SlopeAndMotionBeginState_Transition_Calibration_Failed));
            }

            // End is sent only after a successful status; an exception from this send is not
            // caught here.
            await H2.VcgCommands.Calibration.Send(CalibrationCommands.SlopeAndMotionCalibration.EndCalibration);
            return new CalibrationStateTransition(new SlopeAndMotionFinishCalibrationState(start, H2, LoggerFactory));
        }
    }

    public class SlopeAndMotionFinishCalibrationState : SlopeAndMotionCalibrationState
    {
        private readonly double _previous1GValue;
        
        public SlopeAndMotionFinishCalibrationState(double previous1GValue, IVCGDevice h2, ILoggerFactory loggerFactory)
            : base(false, h2, loggerFactory)
        {
            _previous1GValue = previous1GValue;
        }

        public override async Task Initialize()
        {
            // Queries the device first so that Value holds the 1G value after calibration rather
            // than the earlier one.
            await this.H2.VcgCommands.WeightSensor.SlopeAndMotion1GValue.QueryPropertyValue();
            var p = this.H2.VcgCommands.WeightSensor.SlopeAndMotion1GValue;
            var previous = Devices.DeviceProperties.DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(p, _previous1GValue);
            var current = Devices.DeviceProperties.DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(p, this.H2.VcgCommands.WeightSensor.SlopeAndMotion1GValue.Value);
            // The summary format takes the display name, previous value, current value and short
            // unit name in that order.
            Message = string.Format(Resource.Cal_SMVoltageSummary, p.DisplayName, previous, current, Devices.DeviceProperties.DevicePropertyFormatter.ConvertToDisplayUnitsShort(p.DevicePropertyUnits));
            Logger.LogInformation("Finished slope and motion calibration: {Message}", Message);
        }
        public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            // The finish state is built with canTransition false, and calling Transition on it
            // throws.
            throw new NotSupportedException();
        }
    }
}
