/*
 * Routes the VCG device's plot, cycle and sub-cycle start and complete events into timing data,
 * warnings and cycle scripts, and also handles collection start and stop, settings override and
 * refresh, and reconnect. Sub-cycle start resets per-observer synchronizers and launches a
 * background task that waits for sub-cycle, cycle and plot data and signals each synchronizer as
 * it arrives. The completion handlers wait on those signals and then call NotifyComplete, so work
 * is ordered: sub-cycle completion is waited for by cycle completion, which is waited for by plot
 * completion. CycleTimer and _plotTimer are restarted at cycle and plot start and read on
 * completion. CurrentCycle and the plot counter are shared state adjusted by these handlers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using static ELBELIA.Devices.VCG.Commands.Rpdo1Command;
using ELBELIA.Devices.VCG.Properties;
using Resource = ELBELIA.Devices.Properties.Resource;
using Rpdo1Commands = ELBELIA.Devices.VCG.Commands.Rpdo1Command.Commands;

namespace ELBELIA.Devices.VCG;

public partial class H2GrainGage : VCGDevice, IH2GrainGage
{
    /// <inheritdoc />
    protected override async ValueTask OnVCGCycleComplete(VCGCycleEventArgs args)
    {
        // The base handler runs first, so any base processing of the cycle finishes before the
        // aggregator records anything.
        await base.OnVCGCycleComplete(args).ConfigureAwait(false);
        int observer = args.Observer;
        bool flush = args.IsFlush;

        // The elapsed time is measured from the CycleTimer restart in OnVCGCycleStart.
        // Convert.ToInt32 rounds it to the nearest millisecond instead of truncating it.
        GrainMeasurementAggregator.AddCycleData(CycleTime, CurrentCycle, observer, Convert.ToInt32(CycleTimer.Elapsed.TotalMilliseconds));

        var subCycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.SubCycle);
        // This waits for OnVCGSubCycleComplete to call NotifyComplete on the sub-cycle
        // synchronizer, so sub-cycle processing finishes before cycle processing continues. A
        // timeout is only logged, and the handler carries on.
        var completionComplete =  await subCycleSynchronizer.WaitForCompletion(CompletionWaitTimeout).ConfigureAwait(false);
        if (!completionComplete)
        {
            Log.SynchronizedVcgSubCycleCompletionDidntOccurDuringCycleCompletion(Logger);
        }
        
        var cycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.Cycle);
        // The cycle synchronizer is signalled by the background task started in OnVCGSubCycleStart
        // for sub-cycle 1, once cycle data has arrived or failed.
        var dataComplete = await cycleSynchronizer.WaitForData(DataWaitTimeout).ConfigureAwait(false);
        if (!dataComplete)
        {
            Log.SynchronizedVcgCycleDataCompletionDidntOccurDuringCycleCompletion(Logger);
        }

        // The finally block always releases the cycle synchronizer, even if raising a warning
        // throws. Without it, OnVCGPlotComplete would sit in WaitForCompletion until its timeout.
        try
        {
            // WasCycleMinimumWeightMet returns a nullable result, and the comparison with false
            // means an unknown (null) result raises no warning. This branch applies only with no
            // calibration running, Harvest mode active and a non-flush cycle. Outside Harvest, the
            // plot data flag is used instead.
            if (Commands.Calibration.CalibrationState == CalibrationCommands.State.None && 
                Commands.H2StateInfo.HarvestModeActive &&
                !flush &&
                GrainMeasurementAggregator.WasCycleMinimumWeightMet(observer, CurrentCycle) == false)
            {
                // If a calibration is being performed, we are in Harvest, this cycle is not a flush, and the minimum weight threshold was not met, warn the user.
                // Some warnings are to be suppressed during calibrations because the mini/HP device being calibrated may expectedly produce them.
                RaiseWarningOccurred(new WarningEventArgs(Resources.H2GrainGage_OnVCGCycleComplete_Moisture_and_test_weight_data_may_not_be_accurate_for_the_last_cycle__as_the_minimum_weight_threshold_was_not_met__Ensure_that_there_is_enough_grain_to_fill_the_measurement_chamber__as_well_as_the_chamber_calibration_is_correct_, Resources.H2GrainGage_OnVCGCycleComplete_Minimum_weight_threshold_not_met));
            }
            else if (!Commands.H2StateInfo.HarvestModeActive && Commands.H2PlotData.MinWeightNotSatisfied.Value)
            {
                // If not in Harvest, the minimum weight not satisfied can be determined from the plot data
                RaiseWarningOccurred(new WarningEventArgs(Resources.H2GrainGage_OnVCGCycleComplete_Moisture_and_test_weight_data_may_not_be_accurate_for_the_last_cycle__as_the_minimum_weight_threshold_was_not_met__Ensure_that_there_is_enough_grain_to_fill_the_measurement_chamber__as_well_as_the_chamber_calibration_is_correct_, Resources.H2GrainGage_OnVCGCycleComplete_Minimum_weight_threshold_not_met));
            }
            
            // The excess vibration warning is limited to stationary gauges in Harvest. Because of
            // the else-if, a cycle that raises it does not also report low supply voltage, even
            // when both errors are in the list.
            if (Commands.Errors.ErrorIdList.Contains(VcgErrors.ExcessVibration) && Commands.H2StateInfo.HarvestModeActive && GrainGageType == GrainGageType.Stationary)
            {
                RaiseWarningOccurred(new WarningEventArgs(Resources.H2GrainGage_OnVCGCycleComplete_Excessive_Vibration_has_occurred__This_may_result_in_invalid_data_));
            }
            else if (Commands.Errors.ErrorIdList.Contains(VcgErrors.LowSupplyVoltage))
            {
                RaiseWarningOccurred(new WarningEventArgs(Resources.H2GrainGage_OnVCGCycleComplete_Power_supply_voltage_has_dropped_below_recommended_operating_voltage__Check_power_supply_));
            }
        }
        finally
        {
            // This releases the WaitForCompletion call in OnVCGPlotComplete for this observer.
            cycleSynchronizer.NotifyComplete();
        }
    }

    /// <inheritdoc />
    protected override async ValueTask OnVCGCycleStart(VCGCycleEventArgs args)
    {
        await base.OnVCGCycleStart(args).ConfigureAwait(false);
        // The timer restarts at every cycle start. Its elapsed time is read again at sub-cycle and
        // cycle completion.
        CycleTimer.Restart();
        
        var (observer, flush) = (args.Observer, args.IsFlush);
        // The cycle number stays unchanged while a Strip script, or the matching Flush or Plot
        // script, is queued or running for this observer. Otherwise observer 1 advances it and
        // other observers keep it. Example: with CurrentCycle 3 and no script, observer 1 gives 4
        // and observer 2 gives 3. Outside Harvest this value is computed but only used by the plot
        // adjustment below.
        var nextCycle = ScriptRunner.HasRunningOrQueuedCycleScript(CycleScriptType.Strip, observer) ||
                        ScriptRunner.HasRunningOrQueuedCycleScript(flush ? CycleScriptType.Flush : CycleScriptType.Plot, observer)
            ? CurrentCycle
            : observer == 1
                ? CurrentCycle + 1
                : CurrentCycle;

        // Outside Harvest the counter goes up on every cycle start. In Harvest, CurrentCycle is
        // set to the computed next cycle.
        if (!Commands.H2StateInfo.HarvestModeActive)
            CurrentCycle++;
        else
            CurrentCycle = nextCycle;

        // This only applies to multi-observer setups after the first cycle. Observer 1 steps the
        // plot counter back and every other observer steps it forward, which keeps the plot number
        // in line with the observer grouping described below.
        if (nextCycle > 1 && TotalObservers > 1)
        {
            //Cycles observers are grouped with cycles, e.g. cycle 1 observer 1-6, cycle 2 observer 7-12
            // and potentially there are cycle RPDOs pushed where the cycle number doesn't increment
            if (observer == 1)
            {
                DecrementCurrentPlot();
                Log.ResettingPlotBack(Logger, CurrentPlot, observer);
            }
            else
            {
               IncrementCurrentPlot();   
            }
        }
        //cycle scripts under poll collection mode are ran on harvest
        if (CollectionMode == CollectionMode.Plot)
        {
            // Flush cycles queue the Flush script, and all other cycles queue the Plot script.
            var scriptType = flush ? CycleScriptType.Flush : CycleScriptType.Plot;
            // This check keeps the same script from being queued twice for one observer. It also
            // covers the case where OnVCGPlotStart already queued the script because LockPlotStart
            // was set.
            if (ScriptRunner.HasRunningOrQueuedCycleScript(scriptType, observer))
            {
                Log.ScriptAlreadyQueuedWhenVcgCycleStarted(Logger, scriptType);
                return;
            }
        
            // The queued execution is awaited inside Task.Run and handed to SafeFireAndForget with
            // the logger, so this event handler returns without waiting for the script to finish.
            var execution = ScriptRunner.QueueCycleScript(scriptType, observer);
            
            // We don't want to block the error handler while we wait for the execution to complete.
            Task.Run(async () =>
                             {
                                 await execution.ConfigureAwait(false);
                             }).SafeFireAndForget(Logger);
        }
    }

    /// <inheritdoc />
    protected override async ValueTask OnVCGPlotComplete(VCGCycleEventArgs args)
    {
        await base.OnVCGPlotComplete(args).ConfigureAwait(false);
        var observer = args.Observer;

        // The logged elapsed time is read while the plot timer is still running, before the waits
        // below.
        Log.PlotCompleted(Logger,CurrentCycle, observer, _plotTimer.ElapsedMilliseconds);

        var cycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.Cycle);
        // Since we don't know if it completes before or after complete, we have to wait for both.
        var completionComplete =  await cycleSynchronizer.WaitForCompletion(CompletionWaitTimeout).ConfigureAwait(false);
        if (!completionComplete)
        {
            Log.SynchronizedVcgCycleCompletionDidntOccurDuringPlotCompletion(Logger);
        }
        
        var plotSynchronizer = GetSynchronizer(observer, GrainGageDataType.Plot);
        // Plot data is signalled by the background task started in OnVCGSubCycleStart, but only
        // for cycle 1, sub-cycle 1.
        var dataComplete = await plotSynchronizer.WaitForData(DataWaitTimeout).ConfigureAwait(false);
        if (!dataComplete)
        {
            Log.SynchronizedVcgPlotDataCompletionDidntOccurDuringPlotCompletion(Logger);
        }

        try
        {
            // The timer stops after both waits, so the recorded plot time includes any time spent
            // waiting above.
            _plotTimer.Stop();
            // The plot number and observer come from the aggregator and the device's
            // CurrentObserver, not from the event args' observer.
            GrainMeasurementAggregator.AddPlotData(CycleTime, GrainMeasurementAggregator.CurrentPlot, CurrentObserver, Convert.ToInt32(_plotTimer.Elapsed.TotalMilliseconds));

            // Cycles 1 through CurrentCycle are checked, and a null result counts as not met.
            // Example: with CurrentCycle 3, the warning is raised only if none of cycles 1, 2 and
            // 3 returned true. With CurrentCycle 0 the range is empty, so the warning is raised
            // whenever the other conditions hold.
            if (Commands.Calibration.CalibrationState == CalibrationCommands.State.None &&
                Commands.H2StateInfo.HarvestModeActive &&
                !Commands.SystemSettings.OverrideThreshold.Value &&
                !Enumerable.Range(1, CurrentCycle)
                           .Any(c => GrainMeasurementAggregator.WasCycleMinimumWeightMet(observer, c) ?? false))
            {
                // If a calibration is being performed, we are in Harvest, Minimum weight threshold is being used in the measurement, and no cycles met the minimum weight threshold, warn the user.
                // No warning should be produced if the Minimum weight threshold is overridden or ignored for the current HP cycle.
                // Some warnings are to be suppressed during calibrations because the mini/HP device being calibrated may expectedly produce them.
                RaiseWarningOccurred(new WarningEventArgs(Resources.H2GrainGage_OnVCGPlotComplete_Moisture_and_test_weight_data_are_not_available_for_the_last_plot__as_the_minimum_weight_threshold_was_not_met__Ensure_that_there_is_enough_grain_to_fill_the_measurement_chamber__as_well_as_the_chamber_calibration_is_correct_, Resources.H2GrainGage_OnVCGPlotComplete_Plot_data_not_available));
            }

            // IsFlush is compared with true explicitly, and only a true value is logged as a
            // completing flush.
            if (IsFlush == true)
            {
                Log.VcgCompletingFlush(Logger, observer);
            }

            // The flag is cleared at the end of every plot completion, flush or not.
            IsFlush = false;
        }
        finally
        {
            // This is released in finally, so later waiters on the plot synchronizer are not held
            // up by a failed warning check.
            plotSynchronizer.NotifyComplete();
        }
    }

    /// <inheritdoc />
    protected override async ValueTask OnVCGPlotStart(VCGCycleEventArgs args)
    {
        await base.OnVCGPlotStart(args).ConfigureAwait(false);
        var (observer, flush) = (args.Observer, args.IsFlush);

        if (CollectionMode == CollectionMode.Plot)
        {
            // In Plot mode the counter restarts at 0 for each plot. Outside Harvest, the first
            // OnVCGCycleStart then increments it to 1.
            CurrentCycle = 0;
        }

        // This will start at the beginning of the cycle.  We need the actual time that the plot starts.
        _plotTimer.Restart();
//if the plot start locking property is being used, kick off a script start at the start of the plot to improve responsiveness
        if (CollectionMode == CollectionMode.Plot && Commands.H2ControlCommands.LockPlotStart)
        {
            // This uses the same script choice as OnVCGCycleStart. Queuing it here means the later
            // cycle-start check finds the script already queued or running and does not queue it
            // again.
            var scriptType = flush ? CycleScriptType.Flush : CycleScriptType.Plot;
            // If the script is already queued or running, the handler returns without queuing
            // another.
            if (ScriptRunner.HasRunningOrQueuedCycleScript(scriptType, observer))
            {
                Log.ScriptAlreadyQueuedWhenVcgPlotStarted(Logger, scriptType);
                return;
            }
            Log.QueuingScriptEarlyBecausePlotLockPresent(Logger, scriptType, observer);
            // As in OnVCGCycleStart, the execution is awaited on a background task so this handler
            // is not blocked.
            var execution = ScriptRunner.QueueCycleScript(scriptType, observer);
            // We don't want to block the error handler while we wait for the execution to complete.
            Task.Run(async () =>
                             {
                                 await execution.ConfigureAwait(false);
                             }).SafeFireAndForget(Logger);
        }

    }

    /// <inheritdoc />
    protected override async ValueTask OnVCGSubCycleComplete(VCGCycleEventArgs args)
    {
        await base.OnVCGSubCycleComplete(args).ConfigureAwait(false);
        
        var observer = args.Observer;
        
        // The sub-cycle number is captured before any await, so the aggregator entry and the event
        // args use the same value even if CurrentSubCycle changes meanwhile.
        var subCycleNumber = CurrentSubCycle;
        GrainMeasurementAggregator.AddSubCycleData(CycleTime, subCycleNumber, observer, Convert.ToInt32(CycleTimer.Elapsed.TotalMilliseconds));
        
        var subCycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.SubCycle);
        // This waits for the background task from OnVCGSubCycleStart to call NotifyDataReceived on
        // the sub-cycle synchronizer.
        var dataComplete = await subCycleSynchronizer.WaitForData(DataWaitTimeout).ConfigureAwait(false);
        if (!dataComplete)
        {
            Log.SynchronizedVcgSubCycleDataCompletionDidntOccurDuringSubCycleCompletion(Logger);
        }

        try
        {
            // Unlike the start event, which pairs current values with previous ones, the
            // completion event repeats the current cycle and the current sub-cycle in both
            // positions.
            await RaiseSubCycleCompleted(
                new SubCycleEventArgs(observer,
                                      CurrentCycle,
                                      CurrentCycle,
                                      subCycleNumber,
                                      subCycleNumber)).ConfigureAwait(false);

            // A mismatch between the device's and the aggregator's sub-cycle numbers is only
            // logged, and processing continues.
            if (subCycleNumber != GrainMeasurementAggregator.CurrentSubCycle)
            {
                Log.H2ReceivedSubCycleStartEventsMismatch(Logger, subCycleNumber, GrainMeasurementAggregator.CurrentSubCycle);
            }

            Log.FinishedProcessingSubCycle(Logger, subCycleNumber);
        }
        finally
        {
            // Releasing the synchronizer here lets OnVCGCycleComplete's WaitForCompletion proceed.
            subCycleSynchronizer.NotifyComplete();
        }
    }

    /// <inheritdoc />
    protected override async ValueTask OnVCGSubCycleStart(VCGCycleEventArgs args)
    {
        await base.OnVCGSubCycleStart(args).ConfigureAwait(false);
        
        var observer = args.Observer;

        // These values are snapshotted so the background task below works with the numbers in
        // effect at this sub-cycle start.
        var subCycle = CurrentSubCycle;
        var currentCycle = CurrentVCGCycle;
        var currentPlot = CurrentPlot;
        
        // The previous cycle and sub-cycle are derived by subtracting one. Example: cycle 2,
        // sub-cycle 3 reports previous cycle 1 and previous sub-cycle 2.
        await RaiseSubCycleStarted(new SubCycleEventArgs(observer,
                                                         currentCycle,
                                                         currentCycle - 1,
                                                         subCycle,
                                                         subCycle - 1)).ConfigureAwait(false);
        
        var subCycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.SubCycle);
        // The reset happens before the background task starts, so completion handlers wait for
        // this sub-cycle's data rather than an earlier signal.
        subCycleSynchronizer.Reset();
        // The task waits in sequence: first for sub-cycle data, then for cycle data when this is
        // sub-cycle 1, then for plot data when it is also cycle 1. Each step signals its
        // synchronizer in finally, so waiters are released on failure too, and exceptions are
        // logged instead of thrown.
        Task.Run(async () =>
                     {
                         try
                         {
                             await AwaitDataReceived(GrainGageDataType.SubCycle, subCycle, observer, currentPlot, currentCycle).ConfigureAwait(false);
                         }
                         catch (Exception e)
                         {
                             Log.TaskResponsibleForWaitingForSubCycleDataFailed(Logger, e);
                         }
                         finally
                         {
                             subCycleSynchronizer.NotifyDataReceived();
                         }

                         // The cycle synchronizer is reset only at the first sub-cycle, and only
                         // after the sub-cycle data wait has ended.
                         if (subCycle == 1)
                         {
                             var cycleSynchronizer = GetSynchronizer(observer, GrainGageDataType.Cycle);
                             cycleSynchronizer.Reset();
                             try
                             {
                                 await AwaitDataReceived(GrainGageDataType.Cycle, currentCycle, observer, currentPlot, currentCycle).ConfigureAwait(false);
                             }
                             catch (Exception e)
                             {
                                 Log.TaskResponsibleForWaitingForCycleDataFailed(Logger, e);
                             }
                             finally
                             {
                                 cycleSynchronizer.NotifyDataReceived();
                             }
                         }

                         // Plot data is awaited only once per plot, at the first sub-cycle of the
                         // first cycle.
                         if (currentCycle == 1 && subCycle == 1)
                         {
                             var plotSynchronizer = GetSynchronizer(observer, GrainGageDataType.Plot);
                             plotSynchronizer.Reset();
                             try
                             {
                                 await AwaitDataReceived(GrainGageDataType.Plot, currentPlot, observer, currentPlot, currentCycle).ConfigureAwait(false);
                             }
                             catch (Exception e)
                             {
                                 Log.TaskResponsibleForWaitingForPlotDataFailed(Logger, e);
                             }
                             finally
                             {
                                 plotSynchronizer.NotifyDataReceived();
                             }
                         }
                     }).SafeFireAndForget(Logger);
    }

    /// <inheritdoc />
    protected override async Task OverrideSettings()
    {
        await base.OverrideSettings().ConfigureAwait(false);

        // In the emulator, validation, flag resets and settings persistence are all skipped, so
        // the skip flags keep whatever values they had.
        if (EnableEmulator)
        {
            return;
        }

        if (!SkipModuleValidation && !SkipSettingsRefresh)
        {
            // Tilt calibrations are validated only when the DSP tilt module is present and the
            // gage type is neither Stationary nor Generic.
            if (!DeviceModules.Contains(DspTiltSettingsModule) || 
                 GrainGageType == GrainGageType.Stationary || 
                 GrainGageType == GrainGageType.Generic)
            {
                Log.GrainGageTiltCalibrationsWillNotBeValidated(Logger, GrainGageType); 
            }   
            else
            {
                await DspTiltSettingsModule.ValidateTiltCalibrations().ConfigureAwait(false);
            }
        }

        // SkipInitialization is kept across the flag reset and restored afterwards. All the other
        // skip flags stay cleared; SkipSettingsRefresh is read before it is cleared.
        var skipInit = SkipInitialization;
        var skipSettingsRefresh = SkipSettingsRefresh;
        SkipSettingsRefresh = false;
        SkipFirmwareValidation = false;
        SkipInitialization = false;
        SkipModuleValidation = false;
        
        // Settings are persisted unless the caller asked to skip the settings refresh.
        if (!skipSettingsRefresh)
        {
            PersistSettings();
        }

        MigrateLegacyGrainGageMoistureCurves();
        // Because SkipInitialization is restored only after this line, it reads false while legacy
        // curves are migrated and shadow settings are invalidated.
        await InvalidateShadowSettings().ConfigureAwait(false);

        SkipInitialization = skipInit;
        Log.InitializedH2GrainGageAs(Logger, GrainGageType);
    }

    /// <inheritdoc />
    protected void RaiseAutoManualModeChanged() => AutoManualModeChanged?.Invoke(this, EventArgs.Empty);

    /// <inheritdoc />
    protected void RaiseDataReceived(GrainGageCycleData e) => DataReceived?.Invoke(this, e);

    /// <inheritdoc />
    protected override ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs args)
    {
        // The Commands null check guards the dereference. Any property other than GrainGageType
        // goes straight to the base handler.
        if (Commands == null || !args.Property.Equals(Commands.SystemSettings.GrainGageType))
        {
            return base.RaiseDevicePropertyChanged(args);
        }

        // The generic property change is converted to typed args so the new and old gage types can
        // be read.
        var typedArgs = args.ToTypedArgs<GrainGageType>();
        Log.UpdatingActuatorNamesBecauseSystemTypeChanged(Logger, typedArgs.NewValue, typedArgs.OldValue);

        switch (typedArgs.NewValue)
        {
            // Enable/disable test weight
            case GrainGageType.ELWS:
            // ELWS gauges have no test weight data source, and expose the minimum weight
            // threshold override as an alias of FullChamberWeight.
                TestWeightDataSource.IsEnabled = false;
                // The bool result is only used to decide whether to log the removal.
                if (UnregisterDataSource(TestWeight))
                {
                    Log.UnregisteredTestWeightDatasource(Logger);
                }

                if (typedArgs.NewValue == GrainGageType.ELWS)
                {
                    RegisterAlias<double>("MinimumWeightThresholdOverride",
                                  new(Resource.MinimumWeightThreshold,
                                      Resource.MinimumWeightThreshold_Description,true),
                                  Commands.WeightSensor.FullChamberWeight, DevicePropertySyncMode.OneWay)
                       .AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);
                }
                break;
            default:
                // Test weight is registered only when no data source with the same name exists,
                // which prevents duplicates when switching between non-ELWS types.
                if (DataSources.All(d => d.Name != TestWeight.Name))
                {
                    Log.RegisteringTestWeightDataSourceBecauseGrainGageIs(Logger, typedArgs.NewValue);
                    TestWeight.IsEnabled = true;
                    TestWeight.AsDataSource();
                }
                break;
        }

        return base.RaiseDevicePropertyChanged(args);
    }

    /// <summary>Raises the <see cref="SubCycleCompleted"/> event.</summary>
    /// <param name="e">The event args.</param>
    protected async ValueTask RaiseSubCycleCompleted(SubCycleEventArgs e) =>
        await SubCycleCompleted.InvokeAsync(this, e).ConfigureAwait(false);

    /// <summary>Raises the <see cref="SubCycleStarted"/> event.</summary>
    /// <param name="e">The event args.</param>
    protected async ValueTask RaiseSubCycleStarted(SubCycleEventArgs e) =>
        await SubCycleStarted.InvokeAsync(this, e).ConfigureAwait(false);

    /// <inheritdoc />
    protected override async Task Reconnect()
    {
        // Bypass initialization because we don't want to lose accumulated data, and we're pretty sure it's already initialized.
        SkipInitialization = true;
        SkipFirmwareValidation = true;
        Commands.Heartbeat.SuppressHeartbeatTimeout = true;
        // The finally block clears the flags and re-enables heartbeat timeout even if
        // base.Reconnect throws.
        try
        {
            await base.Reconnect().ConfigureAwait(false);
        }
        finally
        {
            SkipInitialization = false;
            SkipFirmwareValidation = false;
            Commands.Heartbeat.SuppressHeartbeatTimeout = false;
        }
    }

    /// <inheritdoc />
    protected override async Task RefreshSettingsCore()
    {
        // Enabled modules are refreshed one at a time, each awaited before the next starts, and
        // disabled modules are skipped.
        foreach (var module in DeviceModules.Where(m => m.IsEnabled))
        {
            // We need to refresh each module's settings, so the VCG DLL can correctly set itself up with the right settings.
            await module.RefreshSettings().ConfigureAwait(false);
        }

        // The callback suppresses the heartbeat timeout, resets the node, reinitializes the
        // control commands and then lifts the suppression, in that order.
        await RefreshSettings(this,
                              CommandProcessor,
                              Logger,
                              NotifyWarningOccurred,
                              async module =>
                              {
                                  // We don't want the heartbeat timeout to have a chance of fire because the risk of loss of communication is higher while we're restarting.
                                  VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;
                                  // This resets the state machine.
                                  await DspModule.ResetNode.ResetViaSdo().ConfigureAwait(false);
                                  // Initialization runs after the reset because the reset puts the
                                  // state machine back to its start.
                                  await VcgCommands.H2ControlCommands.Initialize().ConfigureAwait(false);
                                  VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
                              })
            .ConfigureAwait(false);
        // The completion hook runs only after every module and the device-level refresh have
        // finished.
        await OnRefreshSettingsComplete().ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override async Task SetupForCollectCore()
    {
        // Initialization is tried once. If the node is still not Operational, the exception
        // message appends the first error's display name, or nothing when the error list is null
        // or empty.
        if (NodeState is not NodeState.Operational)
        {
            await InitializeVCG().ConfigureAwait(false);
            if (NodeState is not NodeState.Operational)
            {
                var error = DspModule.Errors.ErrorIdList?.FirstOrDefault();
                throw new InvalidOperationException($"{Resources.H2GrainGage_SetupForCollect_GrainGage_could_not_be_initialized_to_an_operational_state__}{error?.ToDisplayName()}");
            }
        }

        // The load cells count as uncalibrated when both coefficients equal 2.0, both equal 3.0,
        // or either is zero or negative. Comparing against double.Epsilon amounts to exact
        // equality, so 2.0 and 3.0 together, or 2.0000001 and 2.0, are not flagged.
        var uncalibratedPlotLoadCells = (Math.Abs(Commands.WeightSensor.LoadCell1Coefficient.Value - 2.0) < double.Epsilon &&
                                         Math.Abs(Commands.WeightSensor.LoadCell2Coefficient.Value - 2.0) < double.Epsilon) ||
                                        (Math.Abs(Commands.WeightSensor.LoadCell1Coefficient.Value - 3.0) < double.Epsilon &&
                                         Math.Abs(Commands.WeightSensor.LoadCell2Coefficient.Value - 3.0) < double.Epsilon) ||
                                        Commands.WeightSensor.LoadCell1Coefficient.Value <= 0 ||
                                        Commands.WeightSensor.LoadCell2Coefficient.Value <= 0;
        
        // These warnings do not stop setup. Base setup still runs at the end.
        if (uncalibratedPlotLoadCells)
        {
            NotifyWarningOccurred(new(Resource.UncalibratedPlotLoadCellsWarning));
        }

        if (TestWeightDataSource.IsEnabled)
        {
            // The chamber counts as uncalibrated if either weight is below 1 or the compensated
            // volume is 1 or less.
            var uncalibratedMeasurementChamber = Commands.WeightSensor.FullBucketWeight.Value < 1 ||
                                                 Commands.WeightSensor.FullChamberWeight.Value < 1 ||
                                                 Commands.TestWeightSensor.CompensatedChamberVolume.Value <=
                                                 1;
            // Use the Chamber calibration warning
            if (uncalibratedMeasurementChamber)
            {
                NotifyWarningOccurred(new(Resource.ChamberCalibrationRequiredWarning));
            }

            var testWeightLoadCellCoefficient = Commands.TestWeightSensor.LoadCell3Coefficient.Value;
            // Only exact values of 2 or 1 flag the test weight load cell.
            if (Math.Abs(testWeightLoadCellCoefficient - 2) < double.Epsilon ||
                Math.Abs(testWeightLoadCellCoefficient - 1) < double.Epsilon)
            {
                NotifyWarningOccurred(new(Resource.UncalibratedTestWeightLoadCellWarning));
            }
        }

        // This warns only when compensation is enabled and the 1G value is exactly 1.
        if (Commands.WeightSensor.SlopeAndMotionCompensationEnabled.Value && Math.Abs(Commands.WeightSensor.SlopeAndMotion1GValue.Value - 1) < double.Epsilon)
        {
            NotifyWarningOccurred(new(Resource.SlopeAndMotionCalibrationWarning));
        }
        // Base setup runs after all the warnings, regardless of which ones were raised.
        await base.SetupForCollectCore().ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override async Task StartCollection(CollectionMode collectionMode)
    {
        // Collection requires the heartbeat's node state to be Operational. Otherwise nothing is
        // reset or sent.
        if (Commands.Heartbeat.NodeState != NodeState.Operational)
        {
            throw new InvalidOperationException("Node state must be operation before entering Harvest");
        }
        // Resetting the timer clears any elapsed time left over from an earlier collection.
        _plotTimer.Reset();

        Log.StartingCollectionOn(Logger, Name);
        // This warning applies only in Plot mode, when the streaming rate is zero or negative.
        if (Commands.WeightSensor.RealTimeStreamingRate.Value <= 0 && collectionMode == CollectionMode.Plot)
        {
            RaiseWarningOccurred(new(Resources
                                         .H2GrainGage_StartCollection_Real_time_streaming_is_disabled_so_weight_tripping_will_be_disabled_));
        }

        // Aggregated data is cleared before EnterHarvest is sent, so the first cycle events of the
        // new collection start from empty aggregates.
        ResetDataAggregation();
        // The test weight disable flag mirrors whether the test weight data source is enabled, and
        // it is set before the command is sent.
        Commands.H2ControlCommands.TestWeightDisable = !TestWeight.IsEnabled;
        try
        {
            // Strip collection maps to the Strip gateway mode, and Plot to Plot.
            await Commands.H2ControlCommands.Send(Rpdo1Commands.EnterHarvest,
                                                   collectionMode == CollectionMode.Strip
                                                       ? GatewayCollectionMode.Strip
                                                       : GatewayCollectionMode.Plot).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.StartingCollectionFailed(Logger, e);
            // The failure is logged and rethrown as a DeviceCommandException, with the original
            // exception kept as the inner exception.
            throw new DeviceCommandException("Failed to start collection", e);
        }
    }

    /// <inheritdoc />
    protected override async Task StopCollection(CollectionMode collectionMode)
    {
        // Both disable flags are cleared before ExitHarvest is sent.
        Commands.H2ControlCommands.MoistureDisable = false;
        Commands.H2ControlCommands.TestWeightDisable = false;

        Log.ExitingCollectionMode(Logger, collectionMode);
        await Commands.H2ControlCommands.Send(Rpdo1Commands.ExitHarvest).ConfigureAwait(false);
        // The plot timer is stopped after the exit command. The plot counter returns to 0 so the
        // next collection starts fresh.
        _plotTimer.Stop();

        CurrentPlot = 0;
    }

    /// <summary>
    /// Weight tare uses the base property, and test weight and moisture map to their data sources.
    /// LevelDetect returns null, and any other value throws ArgumentOutOfRangeException.
    /// </summary>
    internal override IDeviceProperty GetTareDeviceProperty(TareType type)
    {
        IDeviceProperty deviceProperty = type switch
        {
            TareType.Weight => base.GetTareDeviceProperty(type),
            TareType.TestWeight => TestWeightDataSource,
            TareType.Moisture => MoistureDataSource,
            TareType.LevelDetect => null,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
        return deviceProperty;
    }
}
