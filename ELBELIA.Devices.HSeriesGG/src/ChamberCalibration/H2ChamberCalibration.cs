/*
 * Runs moisture and test weight calibration of a grain gage's chamber, either as a full
 * calibration or as a recalibration from a base curve. Both start methods capture the device's
 * insert count, set the run type, and build and load a ChamberCalibrationStartState that receives
 * this instance. Completion saves the curve to disk only for full runs, then turns the recorded
 * cycles into curve samples and shows the curve edit view. Cancellation aborts a running device
 * calibration, writes back the captured insert count and clears plot data, so a start method must
 * run first for the restored count to mean anything.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

public class H2ChamberCalibration : IChamberCalibrator, ICalibrator, IDescriptor
{
    #region Fields

    private readonly PluginConfiguration _configuration;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly IH2GrainGage _grainGage;
    private readonly ILogger _logger;
    /// <summary>
    /// Kept so that calibration states built at start can create their own loggers.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Set only by the two start methods. CompleteCalibration reads it to skip the disk save, and
    /// passes its inverse as the first argument of the edit message.
    /// </summary>
    private bool _isRecalibration;
    /// <summary>
    /// Insert count captured by StartCalibration and StartRecalibration; CancelCalibration writes it
    /// back.
    /// </summary>
    private int _systemChamberInsertCountInitial;

    #endregion

    #region Properties

    /// <summary>
    /// Starts as Full. StartCalibration sets Full and StartRecalibration sets Prompt before the
    /// start state is built with it.
    /// </summary>
    public ChamberCalibrationType CalibrationType { get; set; } = ChamberCalibrationType.Full;

    #endregion

    #region Constructors

    public H2ChamberCalibration(IH2GrainGage grainGage, IServiceProvider serviceProvider, PluginConfiguration configuration, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
    {
        _grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<H2ChamberCalibration>();
        _isRecalibration = false;
    }

    #endregion

    #region Methods

    public async Task CancelCalibration()
    {
        ExceptionDispatchInfo? abortFailure = null;
        // Aborts only when the command is in none of None (idle), Finished or Aborted; otherwise
        // the device is left alone and only the restore and reset below run.
        if (_grainGage.Commands.Calibration is not ({ CalibrationState: CalibrationCommands.State.None or CalibrationCommands.State.Finished or CalibrationCommands.State.Aborted }))
        {
            _logger.LogInformation("Cancelling chamber calibration from state {State}", _grainGage.Commands.Calibration!.CalibrationState);

            // An exception from the abort is held until the insert count restore and plot reset
            // have run, then rethrown so the caller knows the device may still be calibrating.
            try
            {
                await _grainGage.Commands.Calibration.AbortChamberCalibration();
                _logger.LogInformation("Successfully aborted chamber calibration");
            }
            catch (Exception ex)
            {
                abortFailure = ExceptionDispatchInfo.Capture(ex);
            }
        }

        // Runs whether the abort was skipped, succeeded or failed, so the insert count is always
        // restored before any exception surfaces.
        await _grainGage.Commands.SystemSettings.InsertCount.TrySetValueAsync(_systemChamberInsertCountInitial, true, false).ConfigureAwait(false);

        _grainGage.Commands.H2PlotData.Reset();
        // Throw rethrows the captured abort exception with its original stack trace, and only
        // after the reset above.
        abortFailure?.Throw();
    }

    public async Task CompleteCalibration()
    {
        _logger.LogInformation("Completed chamber calibration: {MoistureCurve}", _grainGage.MoistureCurveProvider.MoistureCurve.ToString());

        if (!_isRecalibration)
        {
            _logger.LogDebug("Updating curve on disk.");
            // A recalibration leaves the stored curve untouched here.
            await _grainGage.MoistureCurveConfigurable!.UpdateCurve(_grainGage.MoistureCurveProvider.MoistureCurve);
        }

        // Select's indexed overload supplies the zero-based position, so the first CycleInfo
        // becomes sample number 1.
        var samples = MoistureSamples.Select(CreateSampleFromCycleInfo).ToList();
        await new Alta.ViewModels.MoistureCurveEditMessage(!_isRecalibration, false, _grainGage.MoistureCurveProvider.MoistureCurve, _grainGage.MoistureCurveConfigurable!, _grainGage, samples).Show();
    }

    public ICalibrationState StartCalibration()
    {
        // Read before any state runs, so that CancelCalibration can put the device back to this
        // count.
        _systemChamberInsertCountInitial = _grainGage.Commands.SystemSettings.InsertCount.Value;
        // Clears any base curve and recalibration flag left by an earlier recalibration so a full
        // run does not start from it and still saves its curve.
        BaseCalibration = null;
        _isRecalibration = false;
        CalibrationType = ChamberCalibrationType.Full;
        return StartCalibrationInternal();
    }

    #endregion

    #region IChamberCalibrator

    /// <summary>
    /// Null for a full run. On recalibration its M2GrainModel is also handed to the start state,
    /// with GrainModel.None used when it is null.
    /// </summary>
    public MoistureCurve BaseCalibration { get; private set; }

    public bool CanRecalibrate => true;

    public MoistureModelType MoistureModel { get; set; }

    /// <summary>
    /// The calibration choices the start state records for the states after it.
    /// </summary>
    public string? MoistureCurveName { get; set; }
    public string? TestWeightCurveName { get; set; }
    public GrainModel M2GrainModel { get; set; }
    public int? ChamberInsertsCount { get; set; }
    public IList<CycleInfo> MoistureSamples { get; set; }
    public string[] ScioConstituents { get; set; }
    public string ScioCrop { get; set; }

    public ICalibrationState StartRecalibration(MoistureCurve baseCalibration)
    {
        // Captured here as well, so cancelling a recalibration also restores the count.
        _systemChamberInsertCountInitial = _grainGage.Commands.SystemSettings.InsertCount.Value;
        BaseCalibration = baseCalibration;
        CalibrationType = ChamberCalibrationType.Prompt;
        // StartCalibration resets it to false, so only recalibration runs skip the disk update.
        _isRecalibration = true;
        return StartCalibrationInternal();
    }

    #endregion

    #region IDescriptor

    public string DisplayName => Name;

    public string Description => Alta.Properties.Resource.H2ChamberCalibration_Description_Moisture___TestWeight_Calibration;

    public string Name => Devices.Properties.Resource.ChamberCalibration;

    public bool TareOnCompletion => false;

    public bool Advanced => false;

    public IDictionary<string, object> Descriptors => null;

    #endregion

    #region Utility

    /// <summary>
    /// The (cycle, index) signature matches Select's indexed overload used in CompleteCalibration.
    /// </summary>
    private Alta.ViewModels.MoistureCurveSample CreateSampleFromCycleInfo(CycleInfo cycle, int sampleIndex)
    {
        var sample = new Alta.ViewModels.MoistureCurveSample
        {
            ConstituentData = cycle.Constituents
        };
        sample.SetSampleNumber(sampleIndex + 1);
        SetSampleMoisture(sample, cycle);

        SetLocalizedWeight(sample, cycle);
        SetLocalizedTestWeight(sample, cycle);
        SetLocalizedCompensatedChamberVolume(sample);

        if (!string.IsNullOrEmpty(cycle.ProbeTemperature))
        {
            // TryParse leaves the out value at 0 on failure, so a non-empty but unparsable text
            // still sets a temperature of 0.
            double.TryParse(cycle.ProbeTemperature, out var temperature);
            sample.SetTemperature(temperature);
        }

        // The offset from the current curve is added only when that curve has an M2 grain model.
        if (_grainGage.MoistureCurveProvider.MoistureCurve.M2GrainModel != GrainModel.None)
        {
            sample.SetOffset(_grainGage.MoistureCurveProvider.MoistureCurve.M2Offset);
        }

        return sample;
    }

    private void SetLocalizedCompensatedChamberVolume(Alta.ViewModels.MoistureCurveSample sample)
    {
        var units = new DeviceProperties.DevicePropertyUnits(DorneBex.Core.Units.Unit.CubicCentimeters, DorneBex.Core.Units.Unit.CubicCentimeters, DorneBex.Core.Units.Unit.CubicInches);
        // The volume comes from the current curve rather than from the cycle, so every sample of
        // one run gets the same converted value.
        var compensatedChamberVolumeRef = DeviceProperties.DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, _grainGage.MoistureCurveProvider.MoistureCurve.EffectiveCupVolume);

        sample.SetCompensatedChamberVolume(compensatedChamberVolumeRef);
    }

    private void SetLocalizedTestWeight(Alta.ViewModels.MoistureCurveSample sample, CycleInfo cycle)
    {
        // TestWeight wins. TestWeight2 is used only when the first is empty or fails to parse. For
        // example, "" and "56.2" give 56.2, and when neither parses no reference is set.
        if ((!string.IsNullOrEmpty(cycle.TestWeight) && double.TryParse(cycle.TestWeight, out var testWeight)) || (!string.IsNullOrEmpty(cycle.TestWeight2) && double.TryParse(cycle.TestWeight2, out testWeight)))
        {
            var testWeightRef = DeviceProperties.DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_grainGage.TestWeightDataSource.DevicePropertyUnits, testWeight);
            sample.SetTestWeightRef(testWeightRef);
        }
    }

    private void SetLocalizedWeight(Alta.ViewModels.MoistureCurveSample sample, CycleInfo cycle)
    {
        // Falls back to Weight2 only when Weight is null.
        sample.ChamberWeight = cycle.Weight ?? cycle.Weight2;
    }

    private void SetSampleMoisture(Alta.ViewModels.MoistureCurveSample sample, CycleInfo cycle)
    {
        if (!string.IsNullOrEmpty(cycle.Moisture))
        {
            // As with temperature, a non-empty text that fails to parse sets 0 for moisture, the
            // reference and the voltage.
            double.TryParse(cycle.Moisture, out var moisture);
            sample.SetMoisture(moisture);
        }

        if (!string.IsNullOrEmpty(cycle.Moisture2))
        {
            double.TryParse(cycle.Moisture2, out var moistureRef);
            sample.SetMoistureRef(moistureRef);
        }

        if (!string.IsNullOrEmpty(cycle.MoistureVoltage))
        {
            double.TryParse(cycle.MoistureVoltage, out var voltage);
            sample.SetVoltage(voltage);
        }

        // Add reference constituent data to the sample.
        if (cycle.ReferenceConstituents != null && cycle.ReferenceConstituents.TryGetValue("Moisture", out var moistureString) && double.TryParse(moistureString, out var moistureValue))
        {
            // Overrides any reference taken from Moisture2. For example, Moisture2 "14.1" with a
            // reference constituent "14.3" leaves 14.3.
            sample.SetMoistureRef(moistureValue);
        }
    }

    private Alta.Calibration.CalibrationState StartCalibrationInternal()
    {
        _logger.LogInformation("Beginning chamber calibration of type {CalibrationType}", CalibrationType);

        // The API client of the first Scio module, or null when the gage has none.
        var apiClient = _grainGage.DeviceModules.OfType<VCG.Scio.ScioModule>().FirstOrDefault()?.ApiClient;
        var state = new ChamberCalibrationStartState(_grainGage, this, _serviceProvider, _loggerFactory, _configuration, CalibrationType, BaseCalibration, BaseCalibration?.M2GrainModel ?? GrainModel.None, apiClient, _dispatcher);
        // The state is loaded before it is returned, so callers receive a ready state.
        state.Load();
        return state;
    }

    #endregion
}
