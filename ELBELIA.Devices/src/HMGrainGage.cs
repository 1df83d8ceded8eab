/*
 * Collects weight, moisture and test weight readings for each observer and cycle into a grain
 * measurement aggregator, and forwards cycle, sub-cycle and plot records to attached devices.
 * StartCollection builds the aggregator and subscribes to the three data sources. Each reading is
 * stored through a Set*CycleData method. When attached devices exist, InvalidateDataReceived then
 * checks sub-cycle, cycle and plot completeness in that order, and each record is notified only
 * once. In strip mode, plot data goes out only after FlushesDuringStrip complete flush cycles,
 * counted per observer under a shared semaphore. Tare and glean mode run device scripts, or drive
 * the actuators with a five-second limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices;

public abstract partial class HMGrainGage : PlotCollector, IHMGrainGage
{

    /// <summary>
    /// Cycle and sub-cycle numbers last sent to attachments, so the same record is not notified
    /// twice; OnPlotStarted sets both back to null so that numbering can repeat in the next plot.
    /// </summary>
    private int? _lastCycleDataNotified, _lastSubCycleDataNotified;
    
    /// <summary>
    /// Per-observer count of complete flush cycles in strip mode. It is compared with
    /// FlushesDuringStrip by CanProceed and InvalidatePlotDataReceived, and set back to 0 at plot
    /// start and after each plot notification.
    /// </summary>
    private readonly Dictionary<int, int> _flushCount = new();
    /// <summary>
    /// A single-slot SemaphoreSlim is not reentrant, so the three invalidate steps take it one
    /// after another rather than nested, and NotifyPlotDataReceived, which runs while it is held,
    /// must not take it again.
    /// </summary>
    private readonly SemaphoreSlim _flushCountLock = new(1, 1);
    
    private bool _isTareInProgress;

    #region Events

    public event EventHandler<ErrorEventArgs>? OnPreviewCommandFailed;

    public abstract event EventHandler AutoManualModeChanged;

    public event EventHandler? RemoteEnterPressed;

    public event EventHandler<TareWarningEventArgs>? TareWarning;

    public event EventHandler<AsyncEventArgs>? Tared;

    #endregion

    #region Enums

    /// <summary>
    /// Reported as required whether or not MoistureDataSource is enabled.
    /// </summary>
    public MoistureRequirementType MoistureRequired => MoistureRequirementType.Required;

    #endregion
    
    public abstract IList<IActuator> Actuators { get; }
    public abstract AutoManualMode AutoManualMode { get; }
    public abstract int FlushesDuringStrip { get; }
    public bool MoistureConnected => true;
    /// <summary>
    /// The property pattern treats a null source as disabled, as do TestWeightEnabled and
    /// WeightEnabled.
    /// </summary>
    public bool MoistureEnabled => MoistureDataSource is { IsEnabled: true };
    public abstract bool HaltOnLimitSwitchTimeout { get; set; }
    public abstract bool HaltOnTareWarning { get; set; }
    public IGrainMeasurementAggregator GrainMeasurementAggregator { get; private set; } = default!;
    public abstract double MinimumWeightThreshold { get; set; }
    public abstract IDataSourceProperty MoistureDataSource { get; }
    public abstract bool RepetitiveWeightSupported { get; }
    public abstract IDataSourceProperty TestWeightDataSource { get; }
    public abstract TestWeightType TestWeightType { get; }
    public bool TestWeightEnabled => TestWeightDataSource is { IsEnabled: true };

    public bool IsTareInProgress
    {
        get => _isTareInProgress;
        private set
        {
            // IsTareInProgressChanged fires only on a real change, so setting the same value twice
            // raises nothing.
            if (value == _isTareInProgress)
            {
                return;
            }
            
            _isTareInProgress = value;
            IsTareInProgressChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract IDataSourceProperty WeightDataSource { get; }
    public virtual bool WeightEnabled => WeightDataSource is { IsEnabled: true };
    /// <summary>
    /// True only while DisableDiagnosticsCore runs its disable sequence, including any glean exit
    /// it triggers.
    /// </summary>
    protected bool DisablingDiagnostics { get; private set; }

    public string CollectionVerbage => Properties.Resource.Harvest;

    public string CollectionImagePath => ImagePath;

    public abstract IMoistureCurveProvider MoistureCurveProvider { get; }

    public abstract IMoistureCurveConfigurable MoistureCurveConfigurable { get; set; }

    public abstract bool SkipInitialization { get; set; }

    public abstract bool SkipModuleValidation { get; set; }

    public abstract ICanPort CanPort { get; }

    public async Task Tare()
    {
        // The flag is cleared in finally, so a failing script does not leave it set. The exception
        // then propagates, Tared is skipped, and Tared handlers see the flag already false.
        IsTareInProgress = true;
        
        try
        {
            await RunDeviceScript(DeviceScriptType.Tare).ConfigureAwait(false);
        }
        finally
        {
            IsTareInProgress = false;
        }

        await RaiseTared().ConfigureAwait(false);
    }

    public event EventHandler? IsTareInProgressChanged;

    public abstract Task SetExternalTripSource(bool isExternalTripSource);
    public abstract Task RunTripCycle();

    public abstract Task ResetSettings();

    public async Task EnterGlean()
    {
        Logger.LogInformation("Entering glean mode");
        
        if (ScriptRunner.HasDeviceScript(DeviceScriptType.GleanStart))
        {
            await RunDeviceScript(DeviceScriptType.GleanStart).ConfigureAwait(false);
        }
        else
        {
            // One token is shared by all actuators. After 5000 ms the delay is cancelled, WhenAny
            // completes, and ThrowIfCancellationRequested makes WhenAll fault, so glean mode is
            // not entered. WhenAny returns the finished task without rethrowing its exception, so
            // an Open that faults before the limit is not surfaced here.
            using var cts = new CancellationTokenSource(5000);
            
            await Task.WhenAll(Actuators.Select(async a =>
            {
                await Task.WhenAny(a.Open(), Task.Delay(Timeout.Infinite, cts.Token)).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();
            })).ConfigureAwait(false);
        }

        // Reached only after the script or every actuator finished, so any failure above leaves
        // IsGleanModeActive false and no GleanStarted event.
        IsGleanModeActive = true;
        RaiseGleanStart();
    }

    public async Task ExitGlean()
    {
        Logger.LogInformation("Exiting glean mode");

        if (ScriptRunner.HasDeviceScript(DeviceScriptType.GleanStop))
        {
            await RunDeviceScript(DeviceScriptType.GleanStop).ConfigureAwait(false);
        }
        else if (ScriptRunner.HasDeviceScript(DeviceScriptType.CollectionSetup))
        {
            // The state at entry is captured first, so diagnostics is re-enabled after
            // CollectionSetup only if it was on beforehand.
            var diagnosticsWasEnabled = IsDiagnosticsEnabled;

            if (IsDiagnosticsEnabled)
            {
                await DisableDiagnostics().ConfigureAwait(false);
            }
                
            await RunDeviceScript(DeviceScriptType.CollectionSetup).ConfigureAwait(false);

            if (diagnosticsWasEnabled)
            {
                await EnableDiagnostics().ConfigureAwait(false);
            }
        }
        else
        {
            // Same five-second shared-token scheme as EnterGlean, closing instead of opening.
            using var cts = new CancellationTokenSource(5000);
            
            await Task.WhenAll(Actuators.Select(async a =>
            {
                await Task.WhenAny(a.Close(), Task.Delay(Timeout.Infinite, cts.Token)).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();
            })).ConfigureAwait(false);
        }

        // Cleared only after the chosen exit path completed without throwing.
        IsGleanModeActive = false;
        RaiseGleanStopped();
    }
    
    public bool IsGleanModeActive { get; protected set; }
    public event EventHandler? GleanStarted, GleanStopped;

    /// <inheritdoc />
    public abstract void Print(string data);

    protected abstract void OnDiagnosticsDisable();

    protected abstract void OnDiagnosticsEnable();

    public Task SimulateRemoteEnter()
    {
        // Both events are raised synchronously, cycle request first, and the returned task is
        // already complete.
        RaiseCycleRequested();
        RaiseRemoteEnterPressed();

        return Task.CompletedTask;
    }

    public bool HasRetrievedAllCycleData()
    {
        // Checks the current observer and cycle. Weight is always needed, while moisture and test
        // weight are needed only when their sources are enabled. For example, with moisture
        // enabled, test weight disabled, and weight and moisture both stored, the result is true.
        if (!GrainMeasurementAggregator.HasWeight(CurrentObserver, CurrentCycle))
        {
            return false;
        }

        if (MoistureEnabled && !GrainMeasurementAggregator.HasMoisture(CurrentObserver, CurrentCycle))
        {
            return false;
        }

        return !TestWeightEnabled || GrainMeasurementAggregator.HasTestWeight(CurrentObserver, CurrentCycle);
    }
    
    /// <inheritdoc />
    public event EventHandler<PrintErrorEventArgs>? PrintError;

    protected HMGrainGage(IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory) : base(scriptRunner, loggerFactory)
    {
        // Exposes this instance to device scripts under the name grain_gage.
        scriptRunner.AddVariable(new ScriptVariable("grain_gage", this));
    }

    protected internal virtual void RaisePrintError(PrintErrorEventArgs args)
    {
        PrintError?.Invoke(this, args);
    }

    protected internal virtual void RaiseRemoteEnterPressed()
    {
        RemoteEnterPressed?.Invoke(this, EventArgs.Empty);
    }

    protected internal virtual void RaiseTareWarning(TareWarningEventArgs tareWarningEventArgs)
    {
        TareWarning?.Invoke(this, tareWarningEventArgs);
    }
    protected override bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush)
    {
        // Both checks read CurrentObserver. When its flush count already equals
        // FlushesDuringStrip, the cycle may proceed; otherwise only a flush may proceed, and only
        // if FlushesDuringStrip is 0 or 1. With FlushesDuringStrip 3: a count of 2 gives false
        // even for a flush, and a count of 3 gives true.
        if (_flushCount.ContainsKey(CurrentObserver) && _flushCount[CurrentObserver] == FlushesDuringStrip)
        {
            return true;
        }
        
        return flush && FlushesDuringStrip <= 1;
    }

    /// <inheritdoc />
    protected override async Task DisableDiagnosticsCore()
    {
        // Does nothing if diagnostics is already off. The subclass hook runs before the base
        // disable, and any active glean mode is exited afterwards while DisablingDiagnostics is
        // still true.
        if (IsDiagnosticsEnabled)
        {
            DisablingDiagnostics = true;
            OnDiagnosticsDisable();
            await base.DisableDiagnosticsCore().ConfigureAwait(false);

            if (IsGleanModeActive)
            {
                Logger.LogInformation("Glean mode was active when diagnostics was exited. Auto disabling glean mode");
                await ExitGlean().ConfigureAwait(false);
            }

            DisablingDiagnostics = false;
        }

    }

    protected override Task EnableDiagnosticsCore()
    {
        // The subclass hook runs before the base enable.
        OnDiagnosticsEnable();
        return base.EnableDiagnosticsCore();
    }

    protected virtual IGrainMeasurementAggregator GetGrainMeasurementAggregator(
        DevicePropertyUnits weightUnits, 
        Dictionary<DevicePropertyIdentifier, IDeviceProperty> weightDependencyUnits, 
        DevicePropertyUnits moistureUnits, 
        Dictionary<DevicePropertyIdentifier, IDeviceProperty> moistureDependencyUnits, 
        DevicePropertyUnits testWeightUnits, 
        Dictionary<DevicePropertyIdentifier, IDeviceProperty> testWeightDependencyUnits)
    {
        // Virtual so a subclass can return another aggregator, such as one that also implements
        // ISubCycleGrainMeasurementAggregator. MinimumWeightThreshold is passed by value when
        // StartCollection runs, so later changes do not reach the aggregator that already exists.
        return new GrainMeasurementAggregator(weightUnits, weightDependencyUnits, moistureUnits, moistureDependencyUnits, testWeightUnits, testWeightDependencyUnits, MinimumWeightThreshold);
    }

    protected virtual async Task<bool> HasRetrievedPlotData()
    {
        // StopCollection sets the aggregator to null, so a reading handled after collection stops
        // ends here.
        if (GrainMeasurementAggregator == null)
        {
            Logger.LogError("Grain measurement aggregator does not exist.");
            return false;
        }
        
        var weight = await GrainMeasurementAggregator.GetTotalWeight(CurrentObserver).ConfigureAwait(false);
        
        // The result matches HasRetrievedAllCycleData for CurrentObserver and CurrentCycle.
        var done = HasRetrievedAllCycleData();

        if (done)
        {
            Logger.LogDebug("Plot weight data has been retrieved");
        }

        return done;
    }
    
    protected virtual async Task InvalidateDataReceived(int observer, int cycleNumber)
    {
        // A cycle counts as a flush while a Flush cycle script is running or queued for this
        // observer.
        var isFlush = ScriptRunner.HasRunningOrQueuedCycleScript(CycleScriptType.Flush, observer);

        await InvalidateSubCycleDataReceived(observer, cycleNumber, isFlush);
        
        // Plot completeness is checked only when this call actually sent the cycle record. Because
        // _lastCycleDataNotified blocks repeats, each cycle can advance the flush count at most
        // once.
        var invalidated = await InvalidateCycleDataReceived(observer, cycleNumber, isFlush).ConfigureAwait(false);
        if (!invalidated)
        {
            return;
        }
        
        await InvalidatePlotDataReceived(isFlush).ConfigureAwait(false);
    }

    protected virtual async Task InvalidatePlotDataReceived(bool isFlush)
    {
        using var _ = await _flushCountLock.WaitAsyncAsDisposable().ConfigureAwait(false);
        {
            // In strip mode only flush cycles count. With FlushesDuringStrip 2, the first complete
            // flush sets the count to 1 and sends nothing. The second sets it to 2, which matches,
            // so plot data is sent and NotifyPlotDataReceived sets the count back to 0.
            if (CollectionMode == CollectionMode.Strip)
            {
                if (!isFlush)
                {
                    return;
                }

                var done = await HasRetrievedPlotData().ConfigureAwait(false);
                if (done)
                {
                    if (!_flushCount.ContainsKey(CurrentObserver))
                    {
                        _flushCount.Add(CurrentObserver, 1);
                    }
                    else 
                    { 
                        _flushCount[CurrentObserver]++;
                    }   
                    
                    if (_flushCount[CurrentObserver] == FlushesDuringStrip)
                    {
                        await NotifyPlotDataReceived().ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // Outside strip mode, counts for every observer are dropped and the current one is
                // seeded with 0, so the averages receive a flush count of 0 and plot data is sent
                // on each complete cycle.
                _flushCount.Clear();
                _flushCount.Add(CurrentObserver, 0);
                
                var done = await HasRetrievedPlotData().ConfigureAwait(false);
                if (done)
                {
                    await NotifyPlotDataReceived().ConfigureAwait(false);
                }
            }
        }
    }

    /// <inheritdoc />
    protected override async ValueTask NotifyPlotCompleted(int observer, int currentCycle)
    {
        // WaitOne blocks the calling thread for up to 5 seconds. On timeout the error is only
        // logged and completion proceeds anyway.
        var sub = AttachedDataProcessingHandle;
        if (sub != null)
        {
            if(!sub.WaitOne(5000))
            {
                Logger.LogError("Notify plot complete timed out waiting for attached data event");
            }                
        }
        
        await base.NotifyPlotCompleted(observer, currentCycle).ConfigureAwait(false);
    }
    
    
    protected async Task NotifyPlotDataReceived()
    {
        // Called while _flushCountLock is held from InvalidatePlotDataReceived. A missing entry
        // gives 0, and this value is handed to both average queries.
        var flushCount = _flushCount.ContainsKey(CurrentObserver) ? 
            _flushCount[CurrentObserver] : 0;

        var weightTotal = (await GrainMeasurementAggregator.GetTotalWeight(CurrentObserver).ConfigureAwait(false)).GrainGageValue;
        
        // A missing average is sent as 0 rather than omitted.
        var moistureAvg = (await GrainMeasurementAggregator.GetAverageMoisture(CurrentObserver, flushCount).ConfigureAwait(false))?.GrainGageValue ?? 0;

        var testWeightAvg = (await GrainMeasurementAggregator.GetAverageTestWeight(CurrentObserver, flushCount).ConfigureAwait(false))?.GrainGageValue ?? 0;
        
        var cycleCount = GrainMeasurementAggregator.GetTotalCycleCount(CurrentObserver);
        // The aggregated values are always read, but a record is sent only when devices are
        // attached.
        if (AttachedDevices != null && AttachedDevices.Count > 0)
        {
            await NotifyPlotDataReceived(weightTotal, moistureAvg, testWeightAvg, cycleCount).ConfigureAwait(false);
        }

        // The count is set back to 0 whether or not anything was sent, which starts the next strip
        // group.
        if (_flushCount.ContainsKey(CurrentObserver))
        {
            _flushCount[CurrentObserver] = 0;
        }
    }
    
    protected virtual Task NotifyPlotDataReceived(double weightTotal, double moistureAvg, double testWeightAvg,
        int cycleCount)
    {
        // Plot records always set the flag that cycle records use for isFlush to true, and carry
        // the total cycle count where cycle records carry a cycle number.
        var data = new GrainGageCycleData(weightTotal, moistureAvg, testWeightAvg, CurrentObserver, true,
            GrainGageDataType.Plot, cycleCount);
        return NotifyAttachmentsDataReceived(data);
    }

    /// <inheritdoc />
    protected override async Task OnPlotCompleted(int observer, int currentCycle)
    {
        try
        {
            // Waits up to 5 seconds for attachment processing. A timeout is logged and does not
            // stop completion.
            var handle = AttachedDataProcessingHandle;
            if (handle != null && !handle.WaitOne(5000))
            {
                Logger.LogError("Attachment data was not processed in the expected time");
            }

            await base.OnPlotCompleted(observer, currentCycle).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally, so the observer's stored readings are cleared even if base
            // completion throws. The null-conditional covers an aggregator already removed by
            // StopCollection.
            GrainMeasurementAggregator?.Reset(observer);
        }
    }

    protected override Task OnPlotStarted(int observer, int currentCycle)
    {
        // Lets cycle and sub-cycle numbers that restart in the new plot be notified again.
        _lastCycleDataNotified = null;
        _lastSubCycleDataNotified = null;

        // Only an existing entry is set to 0. An observer with no entry gets one from
        // InvalidatePlotDataReceived.
        if (_flushCount.ContainsKey(observer))
        {
            _flushCount[observer] = 0;
        }
        
        return base.OnPlotStarted(observer, currentCycle);
    }

    protected virtual void RaiseGleanStart()
    {
        GleanStarted?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void RaiseGleanStopped()
    {
        GleanStopped?.Invoke(this, EventArgs.Empty);
    }
    
    protected void RaiseOnPreviewCommandFailed(object sender, ErrorEventArgs e)
    {
        OnPreviewCommandFailed?.Invoke(sender, e);
    }
    protected virtual async ValueTask RaiseTared()
    {
        await Tared.InvokeAsync(this, null).ConfigureAwait(false);
    }
    
    protected virtual Task SetMoistureCycleData(DevicePropertyValueReceivedEventArgs e, int observer, int cycleNumber)
    {
        // Unboxing with (double) throws InvalidCastException unless the boxed value is exactly a
        // double. The value is always stored; completeness is checked only when devices are
        // attached.
        this.GrainMeasurementAggregator.SetMoistureData((double)e.Value, observer, cycleNumber, e.DependencyValues);

        return AttachedDevices is {Count: > 0} ? 
            InvalidateDataReceived(observer, cycleNumber) : 
            Task.CompletedTask;
    }
    
    protected virtual Task SetTestWeightCycleData(DevicePropertyValueReceivedEventArgs e, int observer, int cycleNumber)
    {
        // Same pattern as moisture: always store, and invalidate only when devices are attached.
        this.GrainMeasurementAggregator.SetTestWeightData((double)e.Value, observer, cycleNumber, e.DependencyValues);

        return AttachedDevices is {Count: > 0} ? 
            InvalidateDataReceived(observer, cycleNumber) : 
            Task.CompletedTask;
    }
    
    protected virtual Task SetWeightCycleData(DevicePropertyValueReceivedEventArgs e, int observer, int cycleNumber)
    {
        Logger.LogDebug("Adding weight data {Value:N2} for observer {Observer} on cycle {Cycle}", e.Value, observer, cycleNumber);
        
        // Weight is the reading that every cycle, sub-cycle and plot check requires.
        this.GrainMeasurementAggregator.SetWeightData((double)e.Value, observer, cycleNumber, e.DependencyValues);
        
        return AttachedDevices is {Count: > 0} ? 
            InvalidateDataReceived(observer, cycleNumber) : 
            Task.CompletedTask;
    }

    protected override Task StartCollection(CollectionMode collectionMode)
    {
        // A null source keeps Unit.None and an empty dependency map.
        var weightUnits = new DevicePropertyUnits(Unit.None);
        var moistureUnits = new DevicePropertyUnits(Unit.None);
        var testWeightUnits = new DevicePropertyUnits(Unit.None);
        
        var weightDependencyUnits = new Dictionary<DevicePropertyIdentifier, IDeviceProperty>();
        var moistureDependencyUnits = new Dictionary<DevicePropertyIdentifier, IDeviceProperty>();
        var testWeightDependencyUnits = new Dictionary<DevicePropertyIdentifier, IDeviceProperty>();
        
        if (WeightDataSource != null)
        {
            weightUnits = WeightDataSource.DevicePropertyUnits;
            // Dependencies are keyed by GetId, and ToDictionary throws ArgumentException if two
            // dependencies share an id.
            weightDependencyUnits = WeightDataSource.Dependencies.ToDictionary(property => property.GetId(), property => property);
            WeightDataSource.ValueReceived += WhenWeightIsRetrieved;
        }

        if (MoistureDataSource != null)
        {
            moistureUnits = MoistureDataSource.DevicePropertyUnits;
            moistureDependencyUnits = MoistureDataSource.Dependencies.ToDictionary(property => property.GetId(), property => property);
            MoistureDataSource.ValueReceived += WhenMoistureIsRetrieved;
        }
        
        if (TestWeightDataSource != null)
        {
            testWeightUnits = TestWeightDataSource.DevicePropertyUnits;
            testWeightDependencyUnits = TestWeightDataSource.Dependencies.ToDictionary(property => property.GetId(), property => property);
            TestWeightDataSource.ValueReceived += WhenTestWeightIsRetrieved;
        }

        // Created after the handlers are attached. Handlers that run before this line return early
        // because they check for a null aggregator.
        this.GrainMeasurementAggregator = GetGrainMeasurementAggregator(weightUnits, weightDependencyUnits, moistureUnits, moistureDependencyUnits, testWeightUnits, testWeightDependencyUnits);
        
        return Task.CompletedTask;
    }

    protected override Task StopCollection(CollectionMode collectionMode)
    {
        if (WeightDataSource != null)
        {
            WeightDataSource.ValueReceived -= WhenWeightIsRetrieved;
        }

        if (MoistureDataSource != null)
        {
            MoistureDataSource.ValueReceived -= WhenMoistureIsRetrieved;
        }

        if (TestWeightDataSource != null)
        {
            TestWeightDataSource.ValueReceived -= WhenTestWeightIsRetrieved;
        }

        // The null-forgiving operator only silences the nullable warning. Code that may run
        // afterwards checks for null before use.
        this.GrainMeasurementAggregator = null!;

        return Task.CompletedTask;
    }

    private async Task<bool> InvalidateCycleDataReceived(int observer, int cycleNumber, bool isFlush)
    {
        // Every check returns false without notifying, so a later reading for the same cycle tries
        // again.
        using var _ = await _flushCountLock.WaitAsyncAsDisposable().ConfigureAwait(false);

        if (_lastCycleDataNotified == cycleNumber)
        {
            Logger.LogDebug("Cycle {0} data was notified previously", cycleNumber);
            return false;
        }

        if (GrainMeasurementAggregator == null)
        {
            return false;
        }
        
        if (!GrainMeasurementAggregator.HasWeight(observer, cycleNumber))
        {
            return false;
        }

        // A cycle is sent only once weight is present, and moisture and test weight too when their
        // sources are enabled.
        if (MoistureEnabled && !GrainMeasurementAggregator.HasMoisture(observer, cycleNumber))
        {
            return false;
        }
        
        if (TestWeightEnabled && !GrainMeasurementAggregator.HasTestWeight(observer, cycleNumber))
        {
            Logger.LogDebug("Test weight data for cycle has not yet be retrieved");
            return false;
        }

        // Values are read only after the Has* checks pass, and their Value is checked again before
        // use.
        var weight = await GrainMeasurementAggregator.GetWeightData(observer, cycleNumber).ConfigureAwait(false);
        
        if (weight?.Value == null)
        {
            return false;
        }
        
        var moisture = await GrainMeasurementAggregator.GetMoistureData(observer, cycleNumber).ConfigureAwait(false);
        
        if (MoistureEnabled && moisture?.Value == null)
        {
            return false;
        }
        
        var testWeight = await GrainMeasurementAggregator.GetTestWeightData(observer, cycleNumber).ConfigureAwait(false);
        
        if (TestWeightEnabled && testWeight?.Value == null)
        {
            return false;
        }
        
        // A disabled moisture or test weight value is still included if the aggregator returns
        // one, and is null otherwise.
        var data = new GrainGageCycleData(weight.GrainGageValue, moisture?.GrainGageValue, testWeight?.GrainGageValue, observer, isFlush, GrainGageDataType.Cycle, cycleNumber);
            
        Logger.LogDebug("Notifying cycle data received for cycle {0}", cycleNumber);
        
        await NotifyAttachmentsDataReceived(data).ConfigureAwait(false);

        // Recorded only after the notification completes, so a notification that throws lets a
        // later reading retry the same cycle.
        _lastCycleDataNotified = cycleNumber;

        return true;
    }

    private async Task InvalidateSubCycleDataReceived(int observer, int cycleNumber, bool isFlush)
    {
        using var _ = await _flushCountLock.WaitAsyncAsDisposable().ConfigureAwait(false);

        // Runs only when the aggregator also tracks sub-cycles; for other aggregators it does
        // nothing.
        if (GrainMeasurementAggregator is not ISubCycleGrainMeasurementAggregator subCycleAggregator)
        {
            return;
        }

        if (_lastSubCycleDataNotified == subCycleAggregator.CurrentSubCycle)
        {
            return;
        }

        var weight = await subCycleAggregator.GetSubCycleWeightData(observer, cycleNumber, subCycleAggregator.CurrentSubCycle).ConfigureAwait(false);
        
        if (weight?.Value == null)
        {
            return;
        }
        
        // All three sub-cycle values are required here, whatever the enabled state of the moisture
        // and test weight sources.
        var moisture = await subCycleAggregator.GetSubCycleMoistureData(observer, cycleNumber, subCycleAggregator.CurrentSubCycle).ConfigureAwait(false);
        
        if (moisture?.Value == null)
        {
            Logger.LogDebug("Moisture sub-sample data has not yet been received.");
            return;
        }
        
        var testWeight = await subCycleAggregator.GetSubCycleTestWeightData(observer, cycleNumber, subCycleAggregator.CurrentSubCycle).ConfigureAwait(false);
        
        if (testWeight?.Value == null)
        {
            Logger.LogDebug("Test weight sub-cycle data has not yet been received but weight {0} and moisture {1} had been", weight, moisture);
            return;
        }
        
        // Recorded before notifying, so a notification that throws is not retried for this
        // sub-cycle. The record carries the sub-cycle number in place of the cycle number.
        _lastSubCycleDataNotified = subCycleAggregator.CurrentSubCycle;

        var data = new GrainGageCycleData(weight.GrainGageValue, moisture.GrainGageValue, testWeight.GrainGageValue, observer, isFlush, GrainGageDataType.SubCycle, subCycleAggregator.CurrentSubCycle);
            
        Logger.LogDebug("Notifying sub-cycle data received for cycle {0} sub-cycle {1}", cycleNumber, subCycleAggregator.CurrentSubCycle);
        
        await NotifyAttachmentsDataReceived(data).ConfigureAwait(false);
    }

    private async void WhenMoistureIsRetrieved(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        // Readings are ignored when collection is off, no aggregator exists, the reading is
        // diagnostic, or moisture is disabled. Stored readings go to the observer and cycle that
        // are current on arrival.
        if (!CollectionEnabled || GrainMeasurementAggregator == null || e.Diagnostic || !MoistureEnabled)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            await SetMoistureCycleData(e, CurrentObserver, CurrentCycle).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }
    
    private async void WhenTestWeightIsRetrieved(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        // Same guards as the moisture handler, with the test weight enabled check.
        if (!CollectionEnabled || GrainMeasurementAggregator == null || e.Diagnostic || !TestWeightEnabled)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            await SetTestWeightCycleData(e, CurrentObserver, CurrentCycle).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private async void WhenWeightIsRetrieved(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        // Unlike the other two handlers, weight is not gated on its source being enabled.
        if (!CollectionEnabled || GrainMeasurementAggregator == null || e.Diagnostic)
        {
            return;
        }
        
        await e.HandleAsync(async () =>
        {
            await SetWeightCycleData(e, CurrentObserver, CurrentCycle).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }
}
