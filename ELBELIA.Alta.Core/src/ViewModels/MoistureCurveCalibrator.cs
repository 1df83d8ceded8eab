/*
 * Runs a step-by-step wizard that measures a dry and a wet grain sample and builds a moisture
 * curve from them. StartCalibration returns the first state, and each state's Transition does its
 * device work, writes results onto the shared calibrator and returns the next state. The steps
 * therefore run in a fixed order: curve name, low sample, high sample, generation complete. The
 * calibrator's settings hold the typed values, which are read back through CurveName, DryPercent
 * and WetPercent. CompleteCalibration then logs inputs and coefficients, broadcasts a refresh
 * request and opens the new curve for editing.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Calibration;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core.Units;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using CalibrationState = ELBELIA.Alta.Calibration.CalibrationState;

namespace ELBELIA.Alta.ViewModels;

public partial class MoistureCurveCalibrator : ICalibrator
{
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;

    public MoistureCurveCalibrator(IMoistureCurveConfigurable moistureCurveConfigurable,
        IGrainMeasurer grainMeasurer,
        ILoggerFactory loggerFactory)
    {
        MoistureCurveConfigurable =
            moistureCurveConfigurable ?? throw new ArgumentNullException(nameof(moistureCurveConfigurable));

        GrainMeasurer = grainMeasurer ?? throw new ArgumentNullException(nameof(grainMeasurer));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<MoistureCurveCalibrator>();

        // One validator, built with 2, 50 and 2, is shared by the dry and wet settings, so both
        // accept the same values.
        var moistureValidator =
            new DecimalPropertyValueValidator(2d, 50d, 2);

        var chamberInsertsValidator = new NumericPropertyValueValidator(0, 3);

        // None of the four settings has a query action; each state adds the one it asks for to its
        // SettingProperties. The dry and wet settings differ only by key.
        DryMoisturePercentProperty = new DeviceProperty("DryMoisture",
            Properties.Resource.Moisture, queryAction: null,
            validator: moistureValidator,
            formatter: GrainGageDataUnits.MoistureDataSourceFormatter,
            devicePropertyUnits: GrainGageDataUnits.MoistureDataSourceUnits);

        WetMoisturePercentProperty = new DeviceProperty("WetMoisture",
            Properties.Resource.Moisture, queryAction: null,
            validator: moistureValidator,
            formatter: GrainGageDataUnits.MoistureDataSourceFormatter,
            devicePropertyUnits: GrainGageDataUnits.MoistureDataSourceUnits);

        // The existing curve names are read once here, so a curve added after this calibrator is
        // built is not in the validator's list.
        CurveNameProperty = new DeviceProperty("CurveName",
            Properties.Resource.Name, queryAction: null,
            validator: new CurveNameValidator(moistureCurveConfigurable.GetAvailableMoistureCurveNames()),
            formatter: new DefaultValueFormatter(),
            devicePropertyUnits: DevicePropertyUnits.None);

        ChamberInsertsProperty = new DeviceProperty("ChamberInserts",
            Properties.Resource.ChamberInserts, queryAction: null,
            validator: chamberInsertsValidator,
            formatter: new DefaultValueFormatter(),
            devicePropertyUnits: DevicePropertyUnits.None);
    }

    #region ICalibrator Members

    public IDeviceSetting ChamberInsertsProperty { get; }

    /// <summary>
    /// The cast expects the name setting to hold a string; HighSampleState passes it to the curve
    /// factory as the first argument.
    /// </summary>
    public string CurveName => (string)CurveNameProperty.Value!;
    public IDeviceSetting CurveNameProperty { get; }
    public IDeviceSetting DryMoisturePercentProperty { get; }
    public double DryPercent => Convert.ToDouble(DryMoisturePercentProperty.Value);
    /// <summary>
    /// LowSampleState writes this in volts after the dry cycle, and HighSampleState compares it
    /// with the wet voltage and uses it to build the curve.
    /// </summary>
    public double DryVoltage { get; set; }
    public IGrainMeasurer GrainMeasurer { get; }
    public MoistureCurve? MoistureCurve { get; set; }
    public IMoistureCurveConfigurable MoistureCurveConfigurable { get; }
    public double ProbeTemperature { get; set; }
    public IDeviceSetting WetMoisturePercentProperty { get; }
    public double WetPercent => Convert.ToDouble(WetMoisturePercentProperty.Value);
    public double WetVoltage { get; set; }

    public string Name => Properties.Resource.MoistureCurveCreation;
    public bool TareOnCompletion => false;

    public bool Advanced => false;

    /// <summary>
    /// Nothing is undone here, so a curve that HighSampleState already sent to the device stays
    /// there.
    /// </summary>
    public Task CancelCalibration()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The method logs first and then sends the "RefreshMoistureCurves" string through the default
    /// weak-reference messenger. It opens the edit message only when a curve was actually produced.
    /// </summary>
    public async Task CompleteCalibration()
    {
        LogCalibration();
        WeakReferenceMessenger.Default.Send(
            new GenericMessage<string>("RefreshMoistureCurves"));
        if (MoistureCurve is not null)
        {
            var curveSelectedMessage = new MoistureCurveEditMessage(true, false, MoistureCurve,
                MoistureCurveConfigurable, GrainMeasurer, null);
            await curveSelectedMessage.Show();
        }
    }

    /// <summary>
    /// Each call returns a new curve-name state, but values stored on this calibrator by an earlier
    /// run are not reset.
    /// </summary>
    public ICalibrationState StartCalibration()
    {
        return new CurveNameState(this, _loggerFactory);
    }

    /// <summary>
    /// The text goes only to the log. The plain lines format numbers in the current culture, while
    /// the formula lines force the invariant culture and so always use a period as the decimal
    /// separator.
    /// </summary>
    [Localizable(false)]
    protected void LogCalibration()
    {
        var builder = new StringBuilder();
        builder.AppendFormat("Actual Dry Moisture Percent: {0}{1}", DryPercent, Environment.NewLine)
            .AppendFormat("Measured Dry Voltage: {0}{1}", DryVoltage, Environment.NewLine)
            .AppendFormat("Actual Wet Moisture Percent: {0}{1}", WetPercent, Environment.NewLine)
            .AppendFormat("Measured Wet Voltage: {0}{1}", WetVoltage, Environment.NewLine);
        // Non-linear devices log a and b with a formula text for each; for example, wet 2 V, dry 1
        // V, wet 20 and dry 10 give "(2 - 1) / (LN(20) - LN(10)" for a. Linear devices log slope m
        // and offset b instead.
        if (!MoistureCurveConfigurable.IsLinearCurveDevice)
        {
            var A = GetA();
            var B = GetB(A);

            builder.AppendFormat("a: {0}{1}", A, Environment.NewLine)
                .AppendFormat(CultureInfo.InvariantCulture, "a formula: ({0} - {1}) / (LN({2}) - LN({3}){4}",
                    WetVoltage, DryVoltage, WetPercent, DryPercent, Environment.NewLine)
                .AppendFormat("b: {0}{1}", B, Environment.NewLine)
                .AppendFormat(CultureInfo.InvariantCulture, "b formula: {0} - {1} * LN({2}){3}", DryVoltage, A,
                    DryPercent,
                    Environment.NewLine);
        }
        else
        {
            // The slope and offset come from static MoistureCurve helpers, recomputed from the
            // four stored inputs rather than read from the stored curve.
            var m = MoistureCurve.GetSlope(WetVoltage, DryVoltage, WetPercent, DryPercent);
            var b = MoistureCurve.GetYOffset(DryVoltage, DryPercent, m);
            builder.AppendFormat("m: {0}{1}", m, Environment.NewLine)
                .AppendFormat("b: {0}{1}", b, Environment.NewLine);
        }

        builder.AppendLine("Generated Curve:").AppendLine(MoistureCurve.ToString());
        _logger.LogInformation("Moisture curve generation completed with the following details:\n{Details}",
            builder.ToString());
    }

    private double GetA()
    {
        return MoistureCurve.GetA(WetVoltage, DryVoltage, WetPercent, DryPercent);
    }

    private double GetB(double a)
    {
        return MoistureCurve.GetB(a, DryVoltage, DryPercent);
    }

    #endregion

    #region States

    public abstract class MoistureCurveFinalCalibrationState : CalibrationState
    {
        protected MoistureCurveFinalCalibrationState(MoistureCurveCalibrator calibrator,
            ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Calibrator = calibrator ?? throw new ArgumentNullException(nameof(calibrator));
        }

        protected MoistureCurveCalibrator Calibrator { get; }
    }

    /// <summary>
    /// Adds a fixed CanTransition flag. The second constructor lets a state hand its calibrator and
    /// logger factory straight to the next state, as LowSampleState does for HighSampleState.
    /// </summary>
    public abstract class MoistureCurveCalibrationState : MoistureCurveFinalCalibrationState
    {
        protected MoistureCurveCalibrationState(bool canTransition, MoistureCurveCalibrator calibrator,
            ILoggerFactory loggerFactory)
            : base(calibrator, loggerFactory)
        {
            CanTransition = canTransition;
        }

        protected MoistureCurveCalibrationState(bool canTransition, MoistureCurveCalibrationState previous)
            : this(canTransition, previous.Calibrator, previous.LoggerFactory)
        {
        }
    }

    public class CurveNameState : MoistureCurveCalibrationState
    {
        public CurveNameState(MoistureCurveCalibrator calibrator,
            ILoggerFactory loggerFactory)
            : base(true, calibrator, loggerFactory)
        {
            Message = Properties.Resource.EnterCurveName;
            TransitionMessage = Properties.Resource.MoistureCurveWizard_SettingUpForSampling;
            SettingProperties.Add(Calibrator.CurveNameProperty);
            // Chamber inserts are offered only on volume test-weight devices that expose
            // MinimumWeightThresholdOverride in the chamber grouping and have no module whose name
            // contains "BDS".
            if (Calibrator.GrainMeasurer.TestWeightType == TestWeightType.Volume
                && Calibrator.GrainMeasurer is Device device
                && device.FindInfoByPropertyName("MinimumWeightThresholdOverride",
                    ReservedPropertyGroupings.ChamberInfoGrouping) != null
                && !device.DeviceModules.Any(m => m.ModuleName.Contains("BDS")))
            {
                SettingProperties.Add(Calibrator.ChamberInsertsProperty);
            }
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            try
            {
                // Tares the first of the measurer, the calibrator and the configurable that is an
                // ITarableDevice. If none of them is, taring is skipped. Cancellation is checked
                // only after a tare.
                if ((Calibrator.GrainMeasurer as ITarableDevice ?? Calibrator as ITarableDevice ??
                    Calibrator.MoistureCurveConfigurable as ITarableDevice) is { } tarableDevice)
                {
                    await tarableDevice.Tare();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                return new CalibrationStateTransition(new LowSampleState(Calibrator, LoggerFactory));
            }
            catch (Exception exception)
            {
                // Any failure becomes an error transition carrying its message instead of
                // escaping, and that includes the OperationCanceledException thrown for a
                // cancelled token; each sample state does the same.
                return new CalibrationStateTransition(exception.Message, exception);
            }
        }
    }

    public class LowSampleState : MoistureCurveCalibrationState
    {
        public LowSampleState(MoistureCurveCalibrator calibrator,
            ILoggerFactory loggerFactory)
            : base(true, calibrator, loggerFactory)
        {
            Message = Properties.Resource.EnterLowMoisture;
            TransitionMessage = Properties.Resource.Calibration_RunningSample;
            SettingProperties.Add(Calibrator.DryMoisturePercentProperty);
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            try
            {
                await Calibrator.MoistureCurveConfigurable.RunCalibrationCycle();
                cancellationToken.ThrowIfCancellationRequested();
                // The voltage is read only after the cycle finishes, and it is converted from
                // millivolts to volts, so 1250 mV is stored as 1.25.
                Calibrator.DryVoltage
                    = (double)UnitConverter.ConvertValue(
                        Calibrator.MoistureCurveConfigurable.MoistureVoltageProperty.Value, Unit.Millivolts,
                        Unit.Volts);
                return new CalibrationStateTransition(new HighSampleState(this));
            }
            catch (Exception exception)
            {
                return new CalibrationStateTransition(exception.Message, exception);
            }
        }
    }

    /// <summary>
    /// The third step asks for the wet percent, reads the wet voltage and probe temperature, checks
    /// the pair, and then builds and uploads the curve.
    /// </summary>
    public class HighSampleState : MoistureCurveCalibrationState
    {
        public HighSampleState(MoistureCurveCalibrationState previous)
            : base(true, previous)
        {
            Message = Properties.Resource.EnterHighMoisture;
            TransitionMessage = Properties.Resource.Calibration_RunningSample;
            SettingProperties.Add(Calibrator.WetMoisturePercentProperty);
        }

        public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            try
            {
                await Calibrator.MoistureCurveConfigurable.RunCalibrationCycle();
                cancellationToken.ThrowIfCancellationRequested();
                Calibrator.WetVoltage
                    = (double)UnitConverter.ConvertValue(
                        Calibrator.MoistureCurveConfigurable.MoistureVoltageProperty.Value, Unit.Millivolts,
                        Unit.Volts);
                // The temperature comes from the same cycle as the wet voltage and becomes the
                // curve factory's second argument.
                Calibrator.ProbeTemperature
                    = Convert.ToDouble(Calibrator.MoistureCurveConfigurable.MoistureProbeTemperatureProperty.Value);

                // A wet voltage below the dry one rejects the sample: an error toast is shown and
                // this same state is returned, so only the wet sample is rerun and the dry reading
                // is kept. Equal voltages pass this check.
                if (Calibrator.WetVoltage < Calibrator.DryVoltage)
                {
                    ToastNotificationPost.SendError(Properties.Resource.Invalid_wet_sample___Voltage_read_higher_than_the_dry_sample___Try_running_the_wet_sample_again,
                        Properties.Resource.Invalid_Calibration);
                    return new CalibrationStateTransition(this);
                }

                // Chooses the linear or the non-linear factory by device type. Both take the name,
                // temperature, wet voltage, dry voltage, wet percent and dry percent, in that
                // order.
                Func<string, double, double, double, double, double, MoistureCurve> creationMethod
                    = Calibrator.MoistureCurveConfigurable.IsLinearCurveDevice
                    ? MoistureCurve.CreateNewLinearCurve
                    : MoistureCurve.CreateNewCurve;

                var curve = creationMethod.Invoke(Calibrator.CurveName,
                    Calibrator.ProbeTemperature,
                    Calibrator.WetVoltage,
                    Calibrator.DryVoltage,
                    Calibrator.WetPercent,
                    Calibrator.DryPercent);

                // The curve is uploaded before it is stored here, so if the upload throws,
                // MoistureCurve keeps its earlier value and the error transition is returned.
                await Calibrator.MoistureCurveConfigurable.UpdateCurve(curve);

                Calibrator.MoistureCurve = curve;
                return new CalibrationStateTransition(new GenerationCompleteState(Calibrator, LoggerFactory));
            }
            catch (Exception exception)
            {
                return new CalibrationStateTransition(exception.Message, exception);
            }
        }
    }

    public partial class GenerationCompleteState : MoistureCurveFinalCalibrationState
    {
        [ObservableProperty]
        private bool _isValidCurve;

        public GenerationCompleteState(MoistureCurveCalibrator calibrator,
            ILoggerFactory loggerFactory) : base(calibrator, loggerFactory)
        {
            var isValidCurve = true;
            var currentCurve = calibrator.MoistureCurve;
            // A curve needs more than two points, and each point after the first must have a
            // moisture and a voltage no lower than the first point's. Any point below the first
            // marks the curve invalid.
            if (currentCurve.MoisturePoints.Count > 2)
            {
                var currentPoint = currentCurve.MoisturePoints.First();
                foreach (var moisturePoint in currentCurve.MoisturePoints.Skip(1))
                {
                    if (currentPoint.Moisture > moisturePoint.Moisture ||
                        currentPoint.Voltage > moisturePoint.Voltage)
                    {
                        isValidCurve = false;
                        break;
                    }
                }
            }
            else
            {
                isValidCurve = false;
            }

            IsValidCurve = isValidCurve;
            // The field starts false, and the generated setter runs the change handler only when
            // the value changes. So for an invalid curve the handler is called here to set
            // CanTransition and the failure message.
            if (!isValidCurve)
            {
                OnIsValidCurveChanged(isValidCurve);
            }
        }

        /// <summary>
        /// A valid curve ends the wizard, with no further transition and the success text. An
        /// invalid curve allows a transition that goes back to the low-sample step.
        /// </summary>
        partial void OnIsValidCurveChanged(bool value)
        {
            CanTransition = !value;
            Message = value
                ? Properties.Resource.MoistureCurveWizard_CompetedSuccessfullyMessage
                : Properties.Resource.Invalid_curve_generated___Please_attempt_calibration_again;
        }

        #region ICalibrationState Members

        public override Task<ICalibrationStateTransition?> Transition(CancellationToken cancellationToken)
        {
            // Going back to the dry sample keeps the curve name already entered, since the name
            // setting is left unchanged.
            if (!IsValidCurve)
            {
                return Task.FromResult<ICalibrationStateTransition?>(new CalibrationStateTransition(
                    new LowSampleState(
                        Calibrator, LoggerFactory)));
            }

            return null!;
        }

        #endregion
    }

    private class CurveNameValidator : TextPropertyValueValidator
    {
        #region Fields

        private readonly ImmutableList<string> _curveNames;

        #endregion

        #region Constructors

        /// <summary>
        /// If the list is null, the lookup below treats every name as new. The values 1 and 18 are
        /// passed as given to the text validator base.
        /// </summary>
        public CurveNameValidator(ImmutableList<string> curveNames)
            : base(1, 18)
        {
            _curveNames = curveNames;
        }

        #endregion

        /// <summary>
        /// Returns the input unchanged, with no trimming, so the checks below see exactly what was
        /// typed.
        /// </summary>
        public override object Coerce(object value)
        {
            return value;
        }

        protected override void ValidateValue(object? value)
        {
            // The base checks run first, then the blank, duplicate and file-name checks in that
            // order, and the first failure throws.
            base.ValidateValue(value);
            var stringValue = (string?)value;
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                throw new PropertyValueValidationException(
                    Properties.Resource.MoistureCurveEditViewModel_this_Curve_name_required);
            }

            // The match is exact and case-sensitive, so "Corn" is refused when "Corn" exists but
            // "corn" is accepted.
            if (_curveNames?.Find(c => c == stringValue) != null)
            {
                throw new PropertyValueValidationException(Properties
                    .Resource.MoistureCurveEditViewModel_this_A_moisture_curve_with_this_name_already_exists_);
            }

            // A name that cannot be used as a file name is rejected, and the reason returned
            // through the out argument is discarded.
            if (!DorneBex.Core.IO.FilePath.ValidateFilename(stringValue, out _))
            {
                throw new PropertyValueValidationException(Properties
                    .Resource.MoistureCurveEditViewModel_this_Name_contains_invalid_characters);
            }
        }
    }

    #endregion
}
