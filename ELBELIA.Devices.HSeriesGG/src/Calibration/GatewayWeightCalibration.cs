/*
 * Runs the bucket weight calibration of an H2 grain gage as a chain of state objects.
 * StartCalibration returns the first state, which asks for the calibration weight. Each later
 * state's Transition sends a calibration control command, waits through Wait for the matching gage
 * state, and then builds the next state, passing along the mass and the load cell coefficients
 * read before calibration began. The order is start, empty, left weight, right weight, coefficient
 * summary and remove weight. Diagnostics are turned on when the start state is built and turned
 * off again by CancelCalibration, which CompleteCalibration also calls.
 */
using ELBELIA.Alta.Calibration;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG.Calibration;

/// <summary>
/// Holds the gage and logger factory only to hand them to the first state; everything for a single
/// run lives in the state objects.
/// </summary>
public class GatewayWeightCalibration : ICalibrator
{
    private readonly IH2GrainGage _grainGage;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public GatewayWeightCalibration(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
    {
        _grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<GatewayWeightCalibration>();
    }

    public string Name => Resource.Cal_WeighBucketCalibration;

    /// <summary>
    /// Asks the caller to tare once this calibration has finished.
    /// </summary>
    public bool TareOnCompletion => true;

    public bool Advanced { get; set; }

    public async Task CancelCalibration()
    {
        var calibration = _grainGage.Commands.Calibration;

        // Abort is sent only while the gage reports a calibration in progress. In the None or
        // Aborted state there is nothing to stop, so no command is sent.
        if (calibration.CalibrationState != CalibrationCommands.State.None
            && calibration.CalibrationState != CalibrationCommands.State.Aborted)
        {
            await calibration.Send(CalibrationCommands.WeightCalibrationControl.Abort);
        }

        // Runs whether or not an abort was sent, and undoes the DiagnosticsDisable = false set by
        // WeightCalibrationStartState.
        _grainGage.Commands.H2ControlCommands.DiagnosticsDisable = true;
    }

    /// <summary>
    /// Finishing goes through the same path as cancelling: an abort is sent only if the gage still
    /// reports an active calibration state, and diagnostics are switched off either way.
    /// </summary>
    public Task CompleteCalibration() => CancelCalibration();

    public ICalibrationState StartCalibration()
    {
        _logger.LogInformation("Beginning weight calibration");

        // Each call builds a new state chain, so nothing from an earlier run is reused.
        return new WeightCalibrationStartState(_grainGage, _loggerFactory);
    }

    /// <summary>
    /// Base for every state here. It only fixes CanTransition, which is true for every state except
    /// the last one, RemoveWeightState.
    /// </summary>
    public abstract class WeightH2CalibrationState : H2CalibrationState
    {
        protected WeightH2CalibrationState(bool canTransition, IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(grainGage, loggerFactory)
        {
            CanTransition = canTransition;
        }
    }

    public class WeightCalibrationStartState : WeightH2CalibrationState
    {
        public WeightCalibrationStartState(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(true, grainGage, loggerFactory)
        {
            // Diagnostics are enabled as soon as the chain starts. CancelCalibration, also reached
            // through CompleteCalibration, disables them again.
            GrainGage.Commands.H2ControlCommands.DiagnosticsDisable = false;

            Message = Resource.Cal_EnsureLevelGrainGage + Environment.NewLine + Environment.NewLine + Resource.Cal_EnterCalibrationWeight;
            TransitionMessage = Resource.Cal_BucketSettingWeight;

            // The weight setting is the only value the user enters in this run; Transition reads
            // it when the user moves on.
            SettingProperties.Add(CalibrationWeightProperty);
        }

        private IDeviceSetting? _calibrationWeightProperty;
        /// <summary>
        /// Created on first access and then cached, so the setting added in the constructor and the
        /// one read in Transition are the same object and carry the same entered value.
        /// </summary>
        public IDeviceSetting CalibrationWeightProperty =>
            _calibrationWeightProperty ?? (_calibrationWeightProperty = CreateCalibrationWeightProperty());

        /// <summary>
        /// Starts with a null value and uses the gage's weight data units; the validator and
        /// formatter are given the bounds 450.0 and 15000.0 and two decimal places.
        /// </summary>
        private static IDeviceSetting CreateCalibrationWeightProperty()
            => new DeviceProperty(
                "c_weight",
                Resource.CalibrationWeightPropertyDisplayName,
                null,
                validator: new DecimalPropertyValueValidator(450.0, 15000.0, 2),
                formatter: new DecimalValueFormatter(2, 2),
                devicePropertyUnits: GrainGageDataUnits.WeightDataSourceUnits);

        public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            // Needs a value to have been entered, because the setting starts out null and is cast
            // straight to double here.
            var calibrationMass = (double)CalibrationWeightProperty.Value;

            Logger.LogInformation("Beginning bucket weight calibration with weight {CalibrationMass:N1}", calibrationMass);
            // No device command is sent at this step. The mass only travels into
            // CalibrateEmptyState, which sends it with BeginEmpty.
            return Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new CalibrateEmptyState(calibrationMass, GrainGage, LoggerFactory)));
        }
    }

    public class CalibrateEmptyState : WeightH2CalibrationState
    {
        /// <summary>
        /// Narrowed to float, the form in which it is passed with BeginEmpty; for example, an entry
        /// of 1000.25 is sent as 1000.25f.
        /// </summary>
        private readonly float _calibrationMass;

        public CalibrateEmptyState(double calibrationMass, IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(true, grainGage, loggerFactory)
        {
            _calibrationMass = (float)calibrationMass;

            Message = Resource.CAL_H2RemoveWeightFromBucket;
            TransitionMessage = Resource.Cal_EmptyBucketTransitionMessage;

            // Both load cell voltages are listed as data for this step; the left and right states
            // list the same two.
            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell1Voltage);
            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell2Voltage);
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            // The coefficients are captured before BeginEmpty is sent, so they hold the values
            // from before calibration. NewCoefficientsState later shows them next to the new ones.
            var original = new
            {
                LoadCell1 = GrainGage.Commands.WeightSensor.LoadCell1Coefficient.Value,
                LoadCell2 = GrainGage.Commands.WeightSensor.LoadCell2Coefficient.Value
            };

            try
            {
                // Only this first step sends the mass; the later Begin commands are sent without
                // any value.
                await GrainGage.Commands.Calibration.Send(CalibrationCommands.WeightCalibrationControl.BeginEmpty, _calibrationMass);
            }
            catch (Exception exception)
            {
                // A failure to send becomes an error transition that carries the exception, so it
                // does not propagate out of Transition.
                return new CalibrationStateTransition(VCG.Properties.Resources.CalibrateEmptyState_Transition_Failed_to_begin_weight_calibration, exception);
            }

            // Wait returns null once the gage reaches EmptyCalibrationComplete with a Success
            // status. On a timeout or a failed status it returns an error transition, which is
            // handed back unchanged.
            var timeout = await Wait(
                CalibrationCommands.State.EmptyCalibrationComplete,
                VCG.Properties.Resources.CalibrateEmptyState_Transition_Timeout_waiting_for_empty_weight_calibration_to_complete, cancellationToken);
            // The original coefficients are passed along through the left and right states until
            // NewCoefficientsState uses them.
            return timeout ?? new CalibrationStateTransition(new LeftCalibrationState(original.LoadCell1, original.LoadCell2, GrainGage, LoggerFactory));
        }
    }

    public class LeftCalibrationState : WeightH2CalibrationState
    {
        private readonly double _originalLoadCell1;
        private readonly double _originalLoadCell2;

        public LeftCalibrationState(double originalLoadCell1, double originalLoadCell2, IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(true, grainGage, loggerFactory)
        {
            _originalLoadCell1 = originalLoadCell1;
            _originalLoadCell2 = originalLoadCell2;

            Message = Resource.CAL_H2PlaceCalibrationWeightOneSide;
            TransitionMessage = Resource.Cal_GenericTransitionMessage;

            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell1Voltage);
            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell2Voltage);

            VideoPath = DeviceResources.FindResourceFile(GrainGage, "H2AddWeight*");
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            try
            {
                // Sent without a mass argument, unlike BeginEmpty.
                await GrainGage.Commands.Calibration.Send(CalibrationCommands.WeightCalibrationControl.BeginFirstWeight);
            }
            catch (Exception exception)
            {
                return new CalibrationStateTransition(VCG.Properties.Resources.LeftCalibrationState_Transition_Failed_to_receive_response_from_left_calibration__Command_did_not_respond_, exception);
            }

            // On success the chain moves to the right side; a timeout or failed status ends it
            // here with the error transition.
            var timeout = await Wait(
                CalibrationCommands.State.PwLeftCalibrationComplete,
                VCG.Properties.Resources.LeftCalibrationState_Transition_Timeout_waiting_for_left_weight_calibration_to_complete, cancellationToken);
            return timeout ?? new CalibrationStateTransition(new RightCalibrationState(_originalLoadCell1, _originalLoadCell2, GrainGage, LoggerFactory));
        }
    }

    public class RightCalibrationState : WeightH2CalibrationState
    {
        private readonly double _originalLoadCell1;
        private readonly double _originalLoadCell2;

        public RightCalibrationState(double originalLoadCell1, double originalLoadCell2, IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(true, grainGage, loggerFactory)
        {
            _originalLoadCell1 = originalLoadCell1;
            _originalLoadCell2 = originalLoadCell2;

            Message = Resource.CAL_H2MoveCalibrationWeightOtherSide;
            TransitionMessage = Resource.Cal_GenericTransitionMessage;

            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell1Voltage);
            DataProperties.Add(GrainGage.DiagnosticModule.LoadCell2Voltage);

            VideoPath = DeviceResources.FindResourceFile(GrainGage, "H2MoveWeight*");
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            try
            {
                // Same pattern as the left step: a send failure becomes an error transition
                // carrying the exception.
                await GrainGage.Commands.Calibration.Send(CalibrationCommands.WeightCalibrationControl.BeginSecondWeight);
            }
            catch (Exception exception)
            {
                return new CalibrationStateTransition(VCG.Properties.Resources.RightCalibrationState_Transition_Failed_to_receive_response_from_right_calibration__Command_did_not_respond_, exception);
            }

            var timeout = await Wait(
                CalibrationCommands.State.PwCalibrationComplete,
                VCG.Properties.Resources.RightCalibrationState_Transition_Timeout_waiting_for_right_weight_calibration_to_complete, cancellationToken);
            // The result cannot be returned straight through as in the earlier states, because
            // success must also send Done before moving on.
            if (timeout != null)
            {
                return timeout;
            }

            // Done is sent only after both weight steps have succeeded, and NewCoefficientsState
            // is built only after the send returns.
            await GrainGage.Commands.Calibration.Send(CalibrationCommands.WeightCalibrationControl.Done);
            return new CalibrationStateTransition(new NewCoefficientsState(_originalLoadCell1, _originalLoadCell2, GrainGage, LoggerFactory));
        }
    }

    public class NewCoefficientsState : WeightH2CalibrationState
    {
        private readonly double _originalLoadCell1;
        private readonly double _originalLoadCell2;

        public NewCoefficientsState(double originalLoadCell1, double originalLoadCell2, IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(true, grainGage, loggerFactory)
        {
            _originalLoadCell1 = originalLoadCell1;
            _originalLoadCell2 = originalLoadCell2;
        }

        /// <summary>
        /// Both coefficients are queried from the gage before Value is read. This way the summary
        /// shows the values this calibration produced rather than the cached ones captured in
        /// CalibrateEmptyState.
        /// </summary>
        public override async Task Initialize()
        {
            await GrainGage.Commands.WeightSensor.LoadCell1Coefficient.QueryPropertyValue();
            await GrainGage.Commands.WeightSensor.LoadCell2Coefficient.QueryPropertyValue();

            var loadCellOne = GrainGage.Commands.WeightSensor.LoadCell1Coefficient.Value;
            var loadCellTwo = GrainGage.Commands.WeightSensor.LoadCell2Coefficient.Value;

            var originalLoadCell1Property = GrainGage.Commands.WeightSensor.LoadCell1Coefficient;
            var originalLoadCell2Property = GrainGage.Commands.WeightSensor.LoadCell2Coefficient;

            // The format receives, in order, the two display names, the two original values, the
            // two new values and the unit abbreviation. All four numbers are converted using the
            // load cell 1 property's units.
            Message = string.Format(Resource.Cal_TwoLoadCellSummary,
                originalLoadCell1Property.DisplayName, originalLoadCell2Property.DisplayName,
                DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(originalLoadCell1Property, _originalLoadCell1),
                DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(originalLoadCell1Property, _originalLoadCell2),
                DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(originalLoadCell1Property, loadCellOne),
                DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(originalLoadCell1Property, loadCellTwo),
                DevicePropertyFormatter.ConvertToDisplayUnitsShort(originalLoadCell1Property.DevicePropertyUnits));

            Logger.LogInformation("Completed bucket weight calibration {Message}", Message);
        }

        /// <summary>
        /// Moves on to RemoveWeightState without sending any device command.
        /// </summary>
        public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
            => Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new RemoveWeightState(GrainGage, LoggerFactory)));
    }

    /// <summary>
    /// Final state: CanTransition is false, and Transition throws NotSupportedException if it is
    /// called anyway.
    /// </summary>
    public class RemoveWeightState : WeightH2CalibrationState
    {
        public RemoveWeightState(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(false, grainGage, loggerFactory)
        {
            Message = Resource.Cal_RemoveCalibrationWeight;

            VideoPath = DeviceResources.FindResourceFile(GrainGage, "H2RemoveWeight");
        }

        public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }
}
