using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Emulator.H2;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;
using IActuator = ELBELIA.Devices.Actuators.IActuator;
using IActuatorProvider = ELBELIA.Devices.Actuators.IActuatorProvider;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Represents an instance of the V-Series grain gage hardware.
/// </summary>
[SuppressMessage("Design", "CA1001:Disposable fields might not be disposed", Justification = "Synchonizers disposed on collection end")]
public partial class H2GrainGage : VCGDevice, IH2GrainGage
{
    private const string CalibrationScriptName = "Calibration.py";
    private const string CollectionSetupFileName = "CollectionSetup.py";
    private const string CountdownScriptFileName = "Countdown.py";
    private const string GleanStartScriptName = "GleanStart.py";
    private const string GleanStopScriptName = "GleanStop.py";
    private const string InitializationScriptFileName = "Initialization.py";
    private const string LeftFlushScriptFileName = "LeftFlush.py";
    private const string LeftPlotScriptFileName = "LeftPlot.py";
    private const string LeftStripScriptFileName = "LeftStrip.py";

    /// <summary>
    /// Relative path to moisture curve teach data folder.
    /// </summary>
    public const string MoistureCurveFolderName = "Curves";

    private const string RightFlushScriptFileName = "RightFlush.py";
    private const string RightPlotScriptFileName = "RightPlot.py";
    private const string RightStripScriptFileName = "RightStrip.py";

    /// <summary>
    /// Relative path to scripts folder.
    /// </summary>
    [SuppressMessage("Design", "CA1001:Disposable fields might not be disposed", Justification = "Only one instance will be instantiated, so the object will be cleaned up when the process ends.")]
    public const string ScriptsFolderName = "Scripts";

    private const string SingleFlushScriptName = "Flush.py";
    private const string SinglePlotScriptName = "Plot.py";
    private const string SingleStripScriptName = "Strip.py";
    private const string TareScriptName = "Tare.py";

    /// <summary>
    /// The device name for the HVOp1, used to look up the configuration, image, and provide device information.
    /// </summary>
    public const string VCGGrainGageName = "H2GrainGage";

    private readonly ITimerProvider _timerProvider;

    private readonly VCGFirmwareInstaller _vcgFirmwareInstaller;
    private readonly Stopwatch _plotTimer = new Stopwatch();
    /// <summary>Restarted at each cycle start; cycle and sub-cycle data record its elapsed time.</summary>
    private Stopwatch CycleTimer { get; } = new Stopwatch();

    private readonly ConcurrentDictionary<int, (Synchronizer VcgObserver, Synchronizer SoftwareObserver, Synchronizer HardwareObserver)> _synchronizers = [];
    private string _defaultCurvesPath;
    private string _defaultScriptsPath;
    private bool _diagnosticIsolationClosed;
    private bool _diagnosticSeparatorDrop;
    private H2GrainGageEmulator _emulator;
    private bool _hasQueuedCycle;

    private string _moistureCurvesPath;
    private LevelSensorSdoCommands.TripTrigger? _previousTripSource;

    /// <summary>
    /// Initializes a new instance of the <see cref="H2GrainGage"/> class.
    /// </summary>
    /// <param name="configurationRoot">The path to where configuration data is stored (user settings).</param>
    /// <param name="deviceRoot">The path to where device data is stored (read only).</param>
    /// <param name="serialPortProvider">The serial port provider to use for communications.</param>
    /// <param name="timerProvider">The <see cref="ITimerProvider"/> to use for timers.</param>
    /// <param name="scriptRunner">The <see cref="IDeviceScriptRunner"/> to run scripts.</param>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory"/> to create loggers from.</param>
    public H2GrainGage(string configurationRoot, string deviceRoot, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
        : this(configurationRoot, deviceRoot, VCGGrainGageName, serialPortProvider, timerProvider, scriptRunner, loggerFactory)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="H2GrainGage"/> class.
    /// </summary>
    /// <param name="configurationRoot">The path to where configuration data is stored (user settings).</param>
    /// <param name="deviceRoot">The path to where device data is stored (read only).</param>
    /// <param name="deviceName">The name of the device being emulated.</param>
    /// <param name="serialPortProvider">The serial port provider to use for communications.</param>
    /// <param name="timerProvider">The <see cref="ITimerProvider"/> to use for timers.</param>
    /// <param name="scriptRunner">The <see cref="IDeviceScriptRunner"/> to run scripts.</param>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory"/> to create loggers from.</param>
    protected H2GrainGage(string configurationRoot, string deviceRoot, string deviceName, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
        : base(configurationRoot, deviceRoot, serialPortProvider, timerProvider, scriptRunner, loggerFactory, deviceName)
    {
        _timerProvider = timerProvider;

        SupportsEmulation = true;

        Commands = H2VCGCommands.CreateInstance(this, LoggerFactory);
        VcgCommands = Commands;
        Commands.H2ControlCommands.PreviewCommandFailed += RunOnPreviewCommandFailed;
        Commands.SystemInfo.MoistureSensorTypeProperty.ValueReceived += OnMoistureSensorTypeValueReceived;

        // Raised once the command objects and their event handlers exist, before the modules are
        // added.
        RaiseCommandInitializationComplete(this, EventArgs.Empty);

        MoistureCurveConfigurable = new MoistureConfiguration(this, Path.Combine(ConfigurationRoot, MoistureCurveFolderName), null, LoggerFactory.CreateLogger<MoistureConfiguration>());

        DiagnosticModule = new DiagnosticModule(this, LoggerFactory);
        AddModuleWithoutEvents(DiagnosticModule);

        // CCI module is added during startup so that scripts could potentially turn it off prior to initialization
        CciModule = new CciModule(this, LoggerFactory);
        AddModuleWithoutEvents(CciModule);
        CciModule.Warning += OnModuleWarningOccurred;
        CciModule.CollectionHaltedChanged += WhenCciHaltsCollection;
        Enabled += WhenEnabled;

        // The node IDs passed here and to DspModule are fixed values given to each module's
        // constructor.
        DspTiltSettingsModule = new DspTiltSettingsModule(this, VCG.GatewayNodeId, LoggerFactory);
        AddModuleWithoutEvents(DspTiltSettingsModule);

        DspModule = new VCGHardwareModule(this, Resource.DSP_Module, VCG.DspNodeId, LoggerFactory);
        AddModuleWithoutEvents(DspModule);

        RepetitiveWeightSupported = false;
        RegisterProperties();
        _vcgFirmwareInstaller = new VCGFirmwareInstaller(this, serialPortProvider, FirmwareVersionRequirement, LoggerFactory);
        // Firmware is searched for in both folders; the second is resolved relative to the device
        // root.
        _vcgFirmwareInstaller.AddSearchPath(Path.Combine(DeviceRoot, @"..\..\H-SeriesGG\Firmware\v7"));
        _vcgFirmwareInstaller.AddSearchPath(Path.Combine(DeviceRoot, @"..\Firmware")); // only present in the real setup situation, not in development (except market)
        ConfigureScriptEngine();
    }

    /// <summary>
    /// Gets the H2-specific actuator command host.
    /// </summary>
    public H2ActuatorCommandHost Actuators => Commands.ActuatorCommands as H2ActuatorCommandHost;

    /// <inheritdoc/>
    public override DeviceProperty<int> CycleTime { get; protected set; }

    /// <inheritdoc/>
    public string DeviceImage { get; set; }

    /// <inheritdoc/>
    public IFieldLocationProvider FieldLocationProvider { get; set; }

    /// <inheritdoc/>
    public override string ImagePath => DeviceImage;

    /// <inheritdoc/>
    public bool IsLoaded { get; private set; }

    /// <inheritdoc/>
    protected internal DeviceProperty<double> EmMoisture { get; } = VCGProperties.EmMoisture;

    /// <inheritdoc/>
    protected internal DeviceProperty<double> Moisture { get; } = VCGProperties.Moisture;

    /// <summary>
    /// Gets the test weight property.
    /// </summary>
    protected internal DeviceProperty<double> TestWeight { get; } = VCGProperties.TestWeight;

    /// <inheritdoc/>
    public MoistureConfiguration MoistureCurveConfigurable { get; }

    /// <inheritdoc/>
    public override bool SkipFirmwareValidation
    {
        get => GetValue<bool>();
        set => SetValue(value);
    }

    /// <inheritdoc/>
    protected internal override VCGCommandRegistry CommandRegistry => Commands as VCGCommandRegistry;

    /// <inheritdoc/>
    /// <remarks>
    /// The list order will match the toplevel moisture sample member order.
    /// For H1, the order is:
    /// [0] - Filtered Weight (lb)
    /// [1] - Raw Weight (lb)
    /// [2] - Moisture Content (%, unfiltered)
    /// [3] - Temperature (deg F)
    /// [4] - Instantaneous YPS
    /// [5] - Corrected Moisture Content (%, filtered)
    /// [6] - Uncorrected Moisture Content (%, filtered)
    /// [7] - Moisture Type (Char)
    /// [8] - Chamber Volume (cuft)
    /// [9] - Clean Chamber Volume (cuft)
    /// [10] - ADC (counts)
    /// </remarks>
    public virtual IReadOnlyList<DeviceProperty> ConstituentDataSourceProperties => WeightDataSource.Dependencies
        .Union(MoistureDataSource.Dependencies)
        .Union(TestWeightDataSource.Dependencies)
        .Union(new DeviceProperty[] { Commands.TestWeightSensor.CompensatedChamberVolume, Commands.SystemSettings.InsertCount })
        .Cast<DeviceProperty>()
        .ToList();

    /// <summary>
    /// Occurs when a command fails in preview.
    /// </summary>
    public event EventHandler<ErrorEventArgs> OnPreviewCommandFailed;

    /// <summary>
    /// Gets a value indicating whether module is initialized or not.
    /// </summary>
    /// <remarks>Do not change this setting unless instructed to do so by a member of the ELBELIA Engineering team.</remarks>
    public override bool SkipInitialization
    {
        get => GetValue<bool>();
        set => SetValue(value);
    }

    /// <summary>
    /// Gets a value indicating whether settings validation is skipped or not.
    /// </summary>
    /// <remarks>Do not change this setting unless instructed to do so by a member of the ELBELIA Engineering team.</remarks>
    public override bool SkipSettingsRefresh
    {
        get => GetValue<bool>();
        set => SetValue(value);
    }

    /// <summary>
    /// Request a calibration cycle on an H2.
    /// </summary>
    /// <returns>A task for running the calibration cycle.</returns>
    public virtual async Task RunCalibrationCycle()
    {
        Log.RunningCalibrationCycle(Logger);
        // Set before the cycle request so plot completion from the device is treated as an
        // externally driven harvest cycle; it is cleared again when the cycle ends or fails.
        Commands.H2StateInfo.ExternalHarvestCyclesExpected = true;

        // Aggregated data is cleared first so the calibration cycle's results are not mixed with
        // earlier samples.
        ResetDataAggregation();

        try
        {
            await Commands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleRequest).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.CalibrationCycleFailed(Logger, ex);
            Commands.H2StateInfo.ExternalHarvestCyclesExpected = false;
            return;
        }

        // The timeout allows 20 s plus 10 s per sub-cycle, so with MaxSubCycleCount of 3 the wait
        // is 20000 + 30000 = 50000 ms.
        try
        {
            await Commands.H2StateInfo.AwaitPlotCompletion(20000 + (10000 * MaxSubCycleCount), false).ConfigureAwait(false);
        }
        finally
        {
            Commands.H2StateInfo.ExternalHarvestCyclesExpected = false;
        }
    }

    /// <summary>
    /// Sends the calibration sample file for processing.
    /// </summary>
    /// <param name="knownMoisture">(Optional) Known moisture reference, in percentage.</param>
    /// <param name="knownTestWeight">(Optional) Known test weight reference, in lb/bu.</param>
    /// <returns>A <see cref="Task"/> for processing the calibration sample.</returns>
    /// <remarks>At least one of the parameters must be provided.</remarks>
    public virtual Task ProcessCalibrationSample(double? knownMoisture, double? knownTestWeight) => Commands.Calibration.ProcessSample(knownMoisture, knownTestWeight);

    /// <inheritdoc/>
    public override string DisplayName => GetDisplayName();

    /// <inheritdoc/>
    public IMoistureCurveProvider MoistureCurveProvider => Commands?.MoistureCurve;

    /// <inheritdoc/>
    IMoistureCurveConfigurable IHMGrainGage.MoistureCurveConfigurable
    {
        get => MoistureCurveConfigurable;
        set => throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public async Task SetExternalTripSource(bool isExternalTripSource)
    {
        if (isExternalTripSource)
        {
            var current = Commands.LevelSensor.LevelTripSource.Value;
            // If the trip source is already disabled, nothing is saved, so a later restore falls
            // back to the default for the grain gage type.
            if (current == LevelSensorSdoCommands.TripTrigger.Disabled)
            {
                Log.TripSourceAlreadyDisabled(Logger);
                return;
            }

            Log.DisablingTripSource(Logger);
            // The current source is saved before disabling so that turning the external source off
            // later can put it back.
            _previousTripSource = current;
            // Disable the trip source if it is the internal one, since the external source is being used
            await Commands.LevelSensor.LevelTripSource.SetValueAsync(LevelSensorSdoCommands.TripTrigger.Disabled).ConfigureAwait(false);
            // The value is stored after being set so the change persists in the device rather than
            // only in the live setting.
            await Commands.LevelSensor.LevelTripSource.StorePropertyValue().ConfigureAwait(false);
        }
        else
        {
            if (_previousTripSource is null)
            {
                // With no saved source, a default is chosen by gage type: weight trip for
                // single-chamber types, left-or-right trip for Triple and Twin, and none for types
                // that have no default. An enum value not listed here throws.
                _previousTripSource = GrainGageType switch
                {
                    GrainGageType.Single or GrainGageType.Classic or GrainGageType.ELWS => LevelSensorSdoCommands.TripTrigger.Weight,
                    GrainGageType.Triple or GrainGageType.Twin => LevelSensorSdoCommands.TripTrigger.LeftOrRight,
                    GrainGageType.Unknown or GrainGageType.Stationary or GrainGageType.Generic => null,
                    _ => throw new ArgumentOutOfRangeException(),
                };
                Log.PreviousTripSourceUnknown(Logger, _previousTripSource);
            }

            // A null default means the trip source is left untouched.
            if (_previousTripSource is not null)
            {
                Log.RestoringTripSource(Logger, _previousTripSource);
                await Commands.LevelSensor.LevelTripSource.SetValueAsync(_previousTripSource.Value).ConfigureAwait(false);
                await Commands.LevelSensor.LevelTripSource.StorePropertyValue().ConfigureAwait(false);
            }
        }
    }

    /// <inheritdoc />
    public Task RunTripCycle()
    {
        Log.SendingSoftwareTripCycleRequest(Logger);
        return Commands.H2ControlCommands.Send(Rpdo1Command.Commands.SoftwareTrip);
    }

    /// <summary>
    /// Configures the specified firmware file into the firmware update list.
    /// </summary>
    /// <param name="path">path of the firmware file to test</param>
    /// <exception cref="ArgumentException">path is not an existent file nor an existent directory</exception>
    /// <remarks>The specified path will be searched for H2GrainGage and VCGBase binaries to make a firmware set.</remarks>
    public override void AddFirmwareSearchPath(string path)
    {
        foreach (var installer in FirmwareInstallers)
        {
            installer.AddSearchPath(path);
        }
    }

    /// <inheritdoc />
    public IH2VCGCommands Commands { get; }
    /// <inheritdoc/>
    public string CollectionVerbage => Resource.Harvest;

    /// <inheritdoc/>
    public string CollectionImagePath => ImagePath;

    /// <inheritdoc/>
    public event EventHandler<SubCycleEventArgs> SubCycleStarted;

    /// <inheritdoc/>
    public event EventHandler<SubCycleEventArgs> SubCycleCompleted;

    /// <inheritdoc/>
    public int MaxSubCycleCount => Commands.SystemSettings.MaxSubCycleCount.Value;

    /// <inheritdoc/>
    public virtual string SessionProviderName => Name;

    /// <inheritdoc/>
    public bool IsSessionDataEnabled => IsEnabled;

    /// <inheritdoc/>
    public override string Name => VCGGrainGageName;

    /// <inheritdoc/>
    public override bool SupportsCountdown => GrainGageType != GrainGageType.Triple || IsDeveloperModeActive;
    /// <inheritdoc/>
    public override bool IsManualCycleAllowed => GrainGageType != GrainGageType.Triple || IsDeveloperModeActive;
    /// <inheritdoc/>
    public override int TotalObservers => GrainGageType is GrainGageType.ELWS or GrainGageType.Generic ? 2 : 1;
    /// <inheritdoc/>
    public override bool CanCollectInMode(CollectionMode collectionMode)
    {
        // Classic gages only cycle one at a time, while Stationary, ELWS and Generic only collect
        // continuously; Unknown and unlisted types cannot collect.
        switch (GrainGageType)
        {
            case GrainGageType.Unknown:
                return false;
            case GrainGageType.Classic:
                return collectionMode == CollectionMode.Plot;
            case GrainGageType.Single:
            case GrainGageType.Triple:
            case GrainGageType.Twin:
                return true;
            case GrainGageType.Stationary:
            case GrainGageType.ELWS:
            case GrainGageType.Generic:
                return collectionMode == CollectionMode.Strip;
            default:
                Log.UnknownGrainGageType(Logger, GrainGageType);
                return false;
        }
    }
    /// <inheritdoc/>
    public override bool HaltOnTareWarning
    {
        get => Commands.SystemSettings.HaltOnTareWarning.Value;
        set
        {
            // The value is set in memory only and is not stored to the device.
            Commands.SystemSettings.HaltOnTareWarning.SetValue(value);
            Log.HaltOnTareWarningNotSaved(Logger);
        }
    }

    /// <inheritdoc />
    public override async Task Tare()
    {
        Log.PerformingTare(Logger);
        // A Tare script, when present, takes the place of the built-in TareAll command; the Tared
        // event is raised in both cases.
        if (ScriptRunner.HasDeviceScript(DeviceScriptType.Tare))
        {
            Log.PerformingTareFromScript(Logger);
            await RunDeviceScript(DeviceScriptType.Tare).ConfigureAwait(false);
        }
        else
        {
            Log.PerformingTareAllCommand(Logger);
            await Commands.H2ControlCommands.Send(Rpdo1Command.Commands.TareAll).ConfigureAwait(false);
        }

        await RaiseTared().ConfigureAwait(false);
        Log.CompletedTare(Logger);
    }

    /// <inheritdoc/>
    IList<IActuator> IActuatorProvider.Actuators => Commands.ActuatorCommands.Actuators;
    /// <inheritdoc/>
    public override IDataSourceProperty MoistureDataSource => Moisture;
    /// <inheritdoc/>
    public override IDataSourceProperty TestWeightDataSource => TestWeight;
    /// <inheritdoc/>
    public override TestWeightType TestWeightType => GrainGageType switch
    {
        GrainGageType.ELWS or GrainGageType.Generic or GrainGageType.Stationary => TestWeightType.Volume,
        _ => TestWeightType.EM,
    };

    /// <inheritdoc/>
    public event EventHandler AutoManualModeChanged;
    /// <inheritdoc/>
    public AutoManualMode AutoManualMode => AutoManualMode.Auto;

    /// <inheritdoc/>
    public bool HaltOnLimitSwitchTimeout => Commands.SystemSettings.HaltOnLimitSwitchTimeout.Value;
    /// <inheritdoc/>
    public event EventHandler RemoteEnterPressed;

    /// <inheritdoc/>
    public IDiagnosticLogger CalibrationLogger { get; set; }
    /// <inheritdoc/>
    public Task SimulateRemoteEnter()
    {
        RaiseCycleRequested();
        RaiseRemoteEnterPressed();
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public double TripWeightThreshold => Commands.WeightSensor.WeightTripThreshold.Value;

    /// <summary>
    /// Gets the path to the scripts.
    /// </summary>
    public string ScriptsPath { get; protected set; }

    /// <inheritdoc/>
    public override bool MoistureConnected => Commands.SystemInfo.MoistureSensorType != MoistureSensorType.None;

    /// <inheritdoc/>
    public event EventHandler<GrainGageCycleData> DataReceived;

    /// <summary>
    /// Loads the H2 settings.
    /// </summary>
    public void Load()
    {
        // User curves and scripts live under the configuration root, while the defaults come from
        // the read-only device root; the paths must be set before validation and loading.
        _moistureCurvesPath = Path.Combine(ConfigurationRoot, MoistureCurveFolderName);
        _defaultCurvesPath = Path.Combine(DeviceRoot, MoistureCurveFolderName);
        _defaultScriptsPath = Path.Combine(DeviceRoot, ScriptsFolderName);
        ScriptsPath = Path.Combine(ConfigurationRoot, ScriptsFolderName);

        ValidateDefaultMoistureCurves(_moistureCurvesPath, _defaultCurvesPath);
        LoadSettingsFromDisk();
        // IsLoaded becomes true only after settings load without throwing.
        IsLoaded = true;
    }

    /// <inheritdoc/>
    protected internal override async Task AwaitDataReceived(GrainGageDataType type, int expectedCounter, int observer, int currentPlot, int currentVcgCycle)
    {
        // The base wait completes before the DataReceived handling for this observer runs.
        await base.AwaitDataReceived(type, expectedCounter, observer, currentPlot, currentVcgCycle).ConfigureAwait(false);
        await OnDataReceived(type, observer).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected internal void RaiseRemoteEnterPressed() => RemoteEnterPressed?.Invoke(this, EventArgs.Empty);

    /// <inheritdoc/>
    protected override async Task Attach(IPlotCollectorAttachment device)
    {
        // The executing assembly is loaded into the attachment's script engine before the base
        // attach, so scripts can use these types.
        if (device is IScriptable scriptable)
            scriptable.EngineWrapper.LoadAssembly(Assembly.GetExecutingAssembly());

        await base.Attach(device).ConfigureAwait(false);
        if (device is IGrainGageAttachment grainGageAttachment)
            grainGageAttachment.LockAssertionChanged += OnLockAssertionChanged;
    }

    /// <inheritdoc />
    protected override bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush)
    {
        if (GrainGageType == GrainGageType.Stationary)
        {
            //cancel each if there's a manual collection in progress
            if (IsPlotInProgress || IsCycling)
                return false;

            return true;
        }

        return base.CanProceed(observer, currentCycle, cycleCount, flush);
    }

    /// <inheritdoc/>
    protected override async Task<string> ConfigureGrainGageType()
    {
        GrainGageType type;
        var eArgs = new ErrorEventArgs(VcgErrors.GrainGageTypeUnconfigured.ToDisplayName())
        {
            RetryText = Resource.Yes,
            IgnoreText = Resource.No,
            IsWarning = true
        };

        // The actuator module count suggests the type: two or more means Twin, one means Single,
        // and none means Classic. The user is asked to confirm the suggestion.
        if (ActuatorModules.Count > 1)
        {
            eArgs.Message = Properties.Resources.H2GrainGage_ConfigureGrainGageType__2_actuator_modules_present__Configure_as_an_H2_Twin_;
            type = GrainGageType.Twin;
        }
        else if (ActuatorModules.Count == 1)
        {
            eArgs.Message = Properties.Resources.H2GrainGage_ConfigureGrainGageType__1_actuator_module_present__Configure_as_an_H2_Single_;
            type = GrainGageType.Single;
        }
        else
        {
            eArgs.Message = Properties.Resources.H2GrainGage_ConfigureGrainGageType_No_actuator_modules_detected__Configure_as_an_H2_Classic_;
            type = GrainGageType.Classic;
        }

        RaiseErrorOccurred(eArgs);

        // Retry is labelled Yes, so accepting the suggestion sets that type and skips the second
        // prompt.
        if (eArgs.Retry)
        {
            await SetGrainGageType(type).ConfigureAwait(false);
            return IgnoreErrors;
        }

        // The second prompt offers every type except Unknown and the rejected suggestion. Only
        // three buttons exist, so the first two types fill Ignore and Retry, and each later type
        // overwrites Abort, leaving the last one there.
        var allowedTypes = Enum.GetValues(typeof(GrainGageType)).Cast<GrainGageType>().Where(t => t != GrainGageType.Unknown && t != type).ToList();
        eArgs = new ErrorEventArgs(Properties.Resources.H2GrainGage_ConfigureGrainGageType_Which_GrainGage_type_is_this_) {IsWarning = true};
        foreach (var val in allowedTypes)
        {
            if (eArgs.IgnoreText == null)
                eArgs.IgnoreText = val.ToString();
            else if (eArgs.RetryText == null)
                eArgs.RetryText = val.ToString();
            else
                eArgs.AbortText = val.ToString();
        }

        RaiseErrorOccurred(eArgs);

        // If a chosen label fails to parse, TryParse leaves the type at the enum default.
        if (eArgs.Ignore)
            Enum.TryParse(eArgs.IgnoreText, out type);
        else if (eArgs.Retry)
            Enum.TryParse(eArgs.RetryText, out type);
        else if (eArgs.Abort)
            Enum.TryParse(eArgs.AbortText, out type);
        else
        {
            // With no button chosen, null is returned and the type is not set.
            Log.GrainGageTypeCouldNotBeDetermined(Logger);
            return null;
        }

        await SetGrainGageType(type).ConfigureAwait(false);

        return IgnoreErrors;
    }

    /// <summary>
    /// Sets the script engine header configuration.
    /// </summary>
    protected virtual void ConfigureScriptEngine()
    {
        var thisAssembly = Assembly.GetExecutingAssembly();
        ScriptRunner.LoadAssembly(thisAssembly);
        // The header below reads the device and logger variables, so every script gets them.
        ScriptRunner.AddVariable(new ScriptVariable(ReservedScriptVariables.Device, this));
        ScriptRunner.AddVariable(new ScriptVariable(ReservedScriptVariables.Logger, LoggerFactory.CreateScriptLogger()));
        // These header lines go before every device script, so scripts can use h2 and its aliases
        // gateway, actuate and tare without importing them.
        ScriptRunner.Header.Add("from sys import exit");
        ScriptRunner.Header.Add("from scriptutil import *");
        ScriptRunner.Header.Add("from vcg import *");
        ScriptRunner.Header.Add("h2 = H2Control.Get(device,logger)");
        ScriptRunner.Header.Add("gateway = h2");
        ScriptRunner.Header.Add("actuate = h2");
        ScriptRunner.Header.Add("tare = h2");
    }

    /// <inheritdoc/>
    protected override Task Cycle(CollectionMode collectionMode) => RequestCycleWaitIfFlushing(collectionMode);

    /// <inheritdoc/>
    protected override async Task Detach(IPlotCollectorAttachment device)
    {
        await base.Detach(device).ConfigureAwait(false);

        if (device is IGrainGageAttachment grainGageAttachment)
            grainGageAttachment.LockAssertionChanged -= OnLockAssertionChanged;
    }

    /// <inheritdoc/>
    protected override async Task DisableDevice()
    {
        Log.Disabling(Logger, DisplayName);
        // Prevent H2 harvest mode exit from causing a heartbeat timeout.
        Commands.Heartbeat.SuppressHeartbeatTimeout = true;

        if (CollectionEnabled)
        {
            Log.DisablingCollectionMode(Logger);
            await Commands.H2ControlCommands.ExitHarvestMode().ConfigureAwait(false);
        }

        // The tare-check handler is removed before the base disable so a late tare check does not
        // reach a disabled device.
        VcgCommands.H2StateInfo.TareCheckComplete -= WhenTareCheckCompletes;

        await base.DisableDevice().ConfigureAwait(false);
        // We don't want the heartbeat timeout to be lessened if the device is enabled
        // again before the time has come, but only suppressed on the next device enable.
        Commands.Heartbeat.SuppressHeartbeatTimeout = false;

        if (FieldLocationProvider?.IsEnabled ?? false)
        {
            await FieldLocationProvider.Disable().ConfigureAwait(false);
        }

        // The field is cleared before awaiting so a repeated disable does not save or dispose the
        // same emulator twice.
        var emulator = _emulator;
        _emulator = null;
        if (emulator is not null)
        {
            // Save settings to file to be present upon next emulation start.
            emulator.Save();
            await emulator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    protected override async Task DisableDiagnosticsCore()
    {
        // Firmware handles most of the diagnostics.
        Commands.H2ControlCommands.DiagnosticsDisable = true;

        if (IsGleanModeActive)
        {
            Log.ExitingGleanUponExitingDiagnostics(Logger);
            await ExitGlean().ConfigureAwait(false);
        }

        var async_diagnostics = new List<Task>();

        // The isolation actuator is reopened only when diagnostics closed it and it is still
        // closed, and only when an isolation type is fitted.
        if (Actuators.Isolation is not null && Actuators.Isolation.ActuatorType != ActuatorType.None &&
            _diagnosticIsolationClosed && Actuators.Isolation.IsClosed)
        {
            async_diagnostics.Add(Actuators.Isolation.Open());
        }

        // The separator is closed only if diagnostics dropped it and it is still open.
        if (_diagnosticSeparatorDrop && Actuators.Separator.IsOpen)
        {
            async_diagnostics.Add(Actuators.Separator.Close());
        }

        // Both actuator moves run at the same time; the base disable waits for both to finish.
        await Task.WhenAll(async_diagnostics).ConfigureAwait(false);

        await base.DisableDiagnosticsCore().ConfigureAwait(false);
        // The flags are cleared only after the base disable, so an exception before this point
        // leaves them set for the next attempt.
        _diagnosticIsolationClosed = false;
        _diagnosticSeparatorDrop = false;
    }
}
