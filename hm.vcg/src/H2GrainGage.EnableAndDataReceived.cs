/*
 * Brings the H2 grain gage online and turns sub-cycle, cycle and plot measurements into data sent
 * to its attachments. Enabling loads settings and scripts, clears cached firmware versions,
 * enables the hardware modules in a fixed order, then runs the base enable and Initialize. If any
 * of that throws, it releases the CAN side and rethrows. OnDataReceived uses per-observer
 * synchronizers to wait for sub-cycle data before cycle data, and for both before plot data. It
 * then aggregates through GrainMeasurementAggregator and calls the Notify methods, which read
 * values for CurrentObserver. IsFlush is set when a cycle starts and read later when that cycle's
 * data arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Scripting;
using DorneBex.Core.Timers;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Emulator.H2;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices.VCG
{
    /// <summary>
    /// Represents a H2 Vision CAN Grain Gage.
    /// </summary>
    public partial class H2GrainGage : VCGDevice, IH2GrainGage
    {
        /// <inheritdoc/>
        protected override async ValueTask DisposeAsyncCore()
        {
            // Commands is disposed first and the emulator last. When emulation is on, the emulator
            // is the CAN port object handed out by GetCanPort, so it stays alive until the base
            // teardown has finished.
            Commands.Dispose();
            await base.DisposeAsyncCore().ConfigureAwait(false);

            // _emulator is only created by GetCanPort when EnableEmulator is set, so it is null on
            // real hardware.
            if (_emulator != null)
            {
                await _emulator.DisposeAsync().ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task<bool> EnableDevice()
        {
            // If the caller skipped Load, enabling loads the configuration itself and logs that
            // the expected call order was not followed.
            if (!IsLoaded)
            {
                Log.LoadNotCalledPriorToEnabling(Logger);
                Load();
            }

            // LoadScripts returns only the scripts that failed validation. They are reported here
            // but do not stop enabling.
            NotifyResults(LoadScripts());

            // IsEnabling stays true for the whole attempt and is cleared in the finally block,
            // whether enabling succeeds or throws.
            IsEnabling = true;
            // The location provider is started without being awaited, so it comes up alongside the
            // module enables. The task is null when there is no provider, and it is awaited only
            // once the gage itself is enabled.
            Task locationProviderEnableTask = FieldLocationProvider?.Enable();

            /// ---------------------------------------------
            /// Determine the firmware versions on the modules.
            /// ---------------------------------------------
            Log.DetectingH2Firmware(Logger);

            // when heading out to sea, better make sure you got the current card version and not just remember what it was last time:
            foreach (VCGHardwareModule module in GetHardwareModules().Cast<VCGHardwareModule>())
            {
                // The null-forgiving operator assumes every module has FirmwareInfo. Clearing the
                // version makes each module report it again during enable.
                module.FirmwareInfo!.InvalidateVersion();
            }

            try
            {
                // The modules are enabled one at a time in this order, each awaited before the
                // next. All four finish before the base device enable opens the device.
                await DiagnosticModule.Enable().ConfigureAwait(false);
                await CciModule.Enable().ConfigureAwait(false);
                await DspTiltSettingsModule.Enable().ConfigureAwait(false);
                await DspModule.Enable().ConfigureAwait(false);

                // The stopwatch covers only the base enable and Initialize, and its elapsed
                // milliseconds go into the Enabled log entry.
                var timer = Stopwatch.StartNew();

                Log.Enabling(Logger, Name, GrainGageType);
                await base.EnableDevice().ConfigureAwait(false);
                Log.InitializingAs(Logger, GrainGageType);
                await Initialize().ConfigureAwait(false);
                Log.Enabled(Logger, Name, timer.ElapsedMilliseconds);

                // The tare-check handler is attached only after Initialize has completed without
                // throwing.
                VcgCommands.H2StateInfo.TareCheckComplete += WhenTareCheckCompletes;

                WarnIfObsoleteHaltEnabled();

                // Awaiting the provider inside the try means a failure of the provider also lands
                // in the catch, which then disables the device side as well.
                if (locationProviderEnableTask != null)
                {
                    await locationProviderEnableTask.ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception)
            {
                // The disable is best effort: its own exception is swallowed so that the rethrow
                // below still carries the original enable failure.
                try
                {
                    // Need to make sure we release the CAN bus so that it isn't held open in a failed state
                    await base.DisableDevice().ConfigureAwait(false);
                }
                catch
                {
                }

                // The provider is disabled only if this call started it, which is when the task is
                // non-null.
                if (locationProviderEnableTask != null)
                {
                    FieldLocationProvider?.Disable();
                }

                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
            finally
            {
                // This runs on success and on failure alike. Heartbeat timeout suppression is
                // switched back off and the calibration command state is reset, so neither carries
                // over from the enable attempt.
                IsEnabling = false;
                Commands.Heartbeat.SuppressHeartbeatTimeout = false;
                Commands.Calibration.ResetState();
            }
        }

        /// <inheritdoc />
        protected override async Task EnableDiagnosticsCore()
        {
            // The diagnostics-disable flag is cleared before any actuator is moved.
            Commands.H2ControlCommands.DiagnosticsDisable = false;
            List<Task> diagnosticTasks = new();

            if (Actuators.Isolation != null)
            {
                // The isolation gate is closed only if it is a real actuator, meaning its type is
                // not None, and it is currently open. The flag records that diagnostics closed it,
                // as opposed to it having been closed already.
                if (Actuators.Isolation.ActuatorType != ActuatorType.None && !Actuators.Isolation.IsClosed)
                {
                    Log.ClosingIsolationGateUponEnteringDiagnostics(Logger);
                    _diagnosticIsolationClosed = true;
                    diagnosticTasks.Add(Actuators.Isolation.Close());
                }
            }

            if (Actuators.Separator != null)
            {
                // The separator is opened only when it is currently closed, and
                // _diagnosticSeparatorDrop records that diagnostics did it.
                if (Actuators.Separator.IsClosed)
                {
                    Log.DroppingSeparatorUponEnteringDiagnostics(Logger);
                    diagnosticTasks.Add(Actuators.Separator.Open());
                    _diagnosticSeparatorDrop = true;
                }
            }

            // Both actuator moves run at the same time. If either throws, the exception propagates
            // and base.EnableDiagnosticsCore is not reached.
            await Task.WhenAll(diagnosticTasks).ConfigureAwait(false);

            await base.EnableDiagnosticsCore().ConfigureAwait(false);
        }

        /// <summary>
        /// Without emulation the base class supplies the real port. Otherwise each call disposes
        /// any previous emulator and builds a new one from Emulator.xml under ConfigurationRoot,
        /// with the gateway's moisture sensor forced to EM. First() throws if the emulator has no
        /// gateway module.
        /// </summary>
        protected override ICanPort GetCanPort(string portName = null)
        {
            if (!EnableEmulator)
            {
                return base.GetCanPort(portName);
            }

            _emulator?.Dispose();
            var reportName = Path.Combine(ConfigurationRoot, "Emulator.xml");
            _emulator = new H2GrainGageEmulator(reportName, _timerProvider, LoggerFactory);
            _emulator.Modules.OfType<EmulatedGatewayModule>().First().MoistureSensorType = ELBELIA.Devices.VCG.Commands.MoistureSensorType.EM;
            return _emulator;
        }

        /// <summary>
        /// Gets the display name for the device.
        /// </summary>
        /// <value>The display name for the device.</value>
        protected virtual string GetDisplayName()
        {
            // Every listed H2 type except ELWS shares the H2 grain gage display name, and ELWS
            // gets the weigh system name. Any value not listed throws ArgumentOutOfRangeException.
            return GrainGageType switch
            {
                GrainGageType.Unknown or
                    GrainGageType.Single or
                    GrainGageType.Triple or
                    GrainGageType.Twin or
                    GrainGageType.Classic or
                    GrainGageType.Stationary or
                    GrainGageType.Generic => Resources.H2GrainGage_DisplayName_H2_GrainGage,
                GrainGageType.ELWS => Resources.H2GrainGage_GetDisplayName_W1_Weigh_System,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// The same installer instance is returned whatever module is passed in.
        /// </summary>
        protected override FirmwareInstaller GetFirmwareInstaller(IVCGModule module) => _vcgFirmwareInstaller;

        /// <summary>
        /// Handles the enable error.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        protected async Task HandleEnableError(string errorMessage, Exception innerException)
        {
            // Recovers from an enable failure by disabling the whole device through the virtual
            // DisableDevice chain.
            await DisableDevice().ConfigureAwait(false);
        }

        /// <summary>
        /// The Attachments can assert various locks, however, we only want to tell the H2 to lock with the most
        /// aggregated form of those locks.
        /// This method will locks down the H2 based on attachment lockdown states.
        /// </summary>
        /// <param name="internalLockState">State of the internal lock.</param>
        protected Task InvalidateCycleLock(CycleLock internalLockState = CycleLock.None)
        {
            // The locks are combined with bitwise OR. For example, starting from None, one
            // attachment asserting A and another asserting B gives A, then A|B. A third attachment
            // asserting A again is skipped by the HasFlag test.
            foreach (var attachment in AttachedDevices.OfType<IGrainGageAttachment>())
            {
                if (attachment.LockAsserted != CycleLock.None)
                {
                    if (internalLockState == CycleLock.None)
                    {
                        internalLockState = attachment.LockAsserted;
                    }
                    else if (!internalLockState.HasFlag(attachment.LockAsserted))
                    {
                        internalLockState |= attachment.LockAsserted;
                    }
                }
            }

            Log.AttachmentsAssertedLock(Logger, internalLockState);

            // With no lock, the evacuation confirmation handler is detached. Removing a handler
            // that is not attached is a no-op for C# events.
            if (internalLockState == CycleLock.None)
            {
                Commands.H2StateInfo.EvacConfirmationRequested -= OnEvacConfirm;
            }
            else
            {
                // Removing before adding keeps exactly one subscription, however many times the
                // lock is re-evaluated while a lock stays asserted.
                Commands.H2StateInfo.EvacConfirmationRequested -= OnEvacConfirm;
                Commands.H2StateInfo.EvacConfirmationRequested += OnEvacConfirm;
            }

            // The combined state is sent to the H2 even when it is None, so every call pushes the
            // current aggregate.
            return Commands.H2ControlCommands.Lock(internalLockState);
        }

        /// <summary>
        /// Each script is resolved from ScriptsPath and _defaultScriptsPath and loaded into
        /// ScriptRunner whatever its validation result. Any result other than Valid is added to the
        /// returned list. Single and left cycle scripts are loaded under cycle index 1, and right
        /// ones under index 2.
        /// </summary>
        protected virtual List<ScriptValidationItem> LoadScripts()
        {
            var helper = new ScriptHelper(new ScriptFilesValidator(null), LoggerFactory.CreateLogger<ScriptHelper>());
            // Matches h2.cycle(True) or h2.cycle(False) unless a '#' sits directly before it. For
            // example, "h2.cycle(True)" counts but "#h2.cycle(True)" does not.
            var cycleFlushScriptRequirement = new ScriptContentRequirement(@"(?<!#)h2.cycle\((?:True|False)\)", true);
            var flushScriptRequirements = new ScriptContentRequirements(null, new List<ScriptContentRequirement> { cycleFlushScriptRequirement });
            var validationList = new List<ScriptValidationItem>();

            // The single plot script has no content requirements; only the flush scripts and the
            // right plot script are checked against requirement sets.
            var singlePlotScriptPath = helper.GetScriptPath(SinglePlotScriptName, ScriptsPath, _defaultScriptsPath, false, out ScriptValidationResult scriptValidation, null);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 1, singlePlotScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(SinglePlotScriptName, ScriptsPath, scriptValidation));
            }

            var singleStripScriptPath = helper.GetScriptPath(SingleStripScriptName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Strip, 1, singleStripScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(SingleStripScriptName, ScriptsPath, scriptValidation));
            }

            var singleFlushScriptPath = helper.GetScriptPath(SingleFlushScriptName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, flushScriptRequirements);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Flush, 1, singleFlushScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(SingleFlushScriptName, ScriptsPath, scriptValidation));
            }

            var leftPlotScriptPath = helper.GetScriptPath(LeftPlotScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 1, leftPlotScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(LeftPlotScriptFileName, ScriptsPath, scriptValidation));
            }

            var leftStripScriptPath = helper.GetScriptPath(LeftStripScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Strip, 1, leftStripScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(LeftStripScriptFileName, ScriptsPath, scriptValidation));
            }

            var leftFlushScriptPath = helper.GetScriptPath(LeftFlushScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, flushScriptRequirements);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Flush, 1, leftFlushScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(LeftFlushScriptFileName, ScriptsPath, scriptValidation));
            }

            // This looser pattern also accepts two arguments or none. For example,
            // "h2.cycle(False,True)" and "h2.cycle()" match, but "h2.cycle(True, False)" does not,
            // because a space is not allowed.
            var rightCycleFlushScriptRequirement = new ScriptContentRequirement(@"(?<!#)h2.cycle\((?:True|False)*,*(?:True|False)*\)", true);
            var rightFlushScriptRequirements = new ScriptContentRequirements(null, new List<ScriptContentRequirement> { rightCycleFlushScriptRequirement });
            // The two-argument cycle requirement is applied to the right plot script, while the
            // right flush script gets its own requirement set below.
            var rightPlotScriptPath = helper.GetScriptPath(RightPlotScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, rightFlushScriptRequirements);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 2, rightPlotScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(RightPlotScriptFileName, ScriptsPath, scriptValidation));
            }

            var rightStripScriptPath = helper.GetScriptPath(RightStripScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Strip, 2, rightStripScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(RightStripScriptFileName, ScriptsPath, scriptValidation));
            }

            // Requires an uncommented h2.wait_plot_complete(True). It is combined with the
            // single-argument cycle requirement in a separate list of the requirement set.
            var rightPlotCompleteScriptRequirement = new ScriptContentRequirement(@"(?<!#)h2.wait_plot_complete\(True\)", false);
            var rightFlushCompleteScriptRequirements = new ScriptContentRequirements(
                                                               new List<ScriptContentRequirement> { rightPlotCompleteScriptRequirement },
                                                               new List<ScriptContentRequirement> { cycleFlushScriptRequirement });

            var rightFlushScriptPath = helper.GetScriptPath(RightFlushScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, rightFlushCompleteScriptRequirements);
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Flush, 2, rightFlushScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(RightFlushScriptFileName, ScriptsPath, scriptValidation));
            }

            // The countdown script may be missing, hence true for allowMissing. Its validation
            // result is never added to the list.
            var countdownScriptPath = helper.GetScriptPath(CountdownScriptFileName, ScriptsPath, _defaultScriptsPath, true, out scriptValidation, null);

            // The countdown script is loaded only when the resolved path is non-empty and the file
            // exists, so ScriptRunner may have no countdown script at all.
            if (!string.IsNullOrEmpty(countdownScriptPath) && File.Exists(countdownScriptPath))
            {
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Countdown, countdownScriptPath);
            }

            // The initialization, collection setup, calibration and tare scripts follow the same
            // pattern: load, then record an invalid result.
            var initializeScriptPath = helper.GetScriptPath(InitializationScriptFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Initialization, initializeScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(InitializationScriptFileName, ScriptsPath, scriptValidation));
            }

            var collectionSetupScriptPath = helper.GetScriptPath(CollectionSetupFileName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.CollectionSetup, collectionSetupScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(CollectionSetupFileName, ScriptsPath, scriptValidation));
            }

            var calibrationScriptPath = helper.GetScriptPath(CalibrationScriptName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Calibration, calibrationScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(CalibrationScriptName, ScriptsPath, scriptValidation));
            }

            var tareScriptPath = helper.GetScriptPath(TareScriptName, ScriptsPath, _defaultScriptsPath, false, out scriptValidation, null);
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Tare, tareScriptPath);

            if (scriptValidation != ScriptValidationResult.Valid)
            {
                validationList.Add(new ScriptValidationItem(TareScriptName, ScriptsPath, scriptValidation));
            }

            // The glean start and stop scripts use the same out variable, so neither validation
            // result reaches the list. A missing glean script is only logged.
            var gleanStartScriptPath = helper.GetScriptPath(GleanStartScriptName, ScriptsPath, _defaultScriptsPath, allowMissing: false, out scriptValidation, null);
            var gleanStopScriptPath = helper.GetScriptPath(GleanStopScriptName, ScriptsPath, _defaultScriptsPath, allowMissing: false, out scriptValidation, null);

            if (gleanStartScriptPath != null && File.Exists(gleanStartScriptPath))
            {
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.GleanStart, gleanStartScriptPath);
            }
            else
            {
                Log.NoStartGleanScriptFound(Logger, DisplayName);
            }

            if (gleanStopScriptPath != null && File.Exists(gleanStopScriptPath))
            {
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.GleanStop, gleanStopScriptPath);
            }
            else
            {
                Log.NoStopGleanScriptFound(Logger, DisplayName);
            }

            // An empty list means every validated script came back Valid.
            return validationList;
        }

        /// <summary>
        /// The countdown script is optional, so nothing runs when none was loaded.
        /// </summary>
        private async Task RunCountdownScript()
        {
            if (ScriptRunner.HasDeviceScript(DeviceScriptType.Countdown))
                await RunDeviceScript(DeviceScriptType.Countdown).ConfigureAwait(false);
        }

        /// <summary>
        /// Plot mode always runs the countdown script, and strip mode runs it only when
        /// SupportsCountdown is set. The script runs on the thread pool and is not awaited, so this
        /// method returns at once.
        /// </summary>
        protected override Task NotifyCountdownTimerStarted(CollectionMode collectionMode)
        {
            switch (collectionMode)
            {
                case CollectionMode.Plot:
                    Task.Run(RunCountdownScript).SafeFireAndForget(Logger);
                    break;
                case CollectionMode.Strip:
                    if (SupportsCountdown)
                    {
                        Task.Run(RunCountdownScript).SafeFireAndForget(Logger);
                    }
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Notifies the cycle data received.
        /// </summary>
        protected Task NotifyCycleDataReceived(int cycle)
        {
            // A missing weight is logged and sent as 0, while missing moisture and test weight
            // stay null.
            Log.RetrievingCycleData(Logger, cycle);

            var weightValue = GrainMeasurementAggregator.GetCycleValue(Weight, CurrentObserver, cycle) as GrainGageCycleValue;
            var moistureValue = GrainMeasurementAggregator.GetCycleValue(Moisture, CurrentObserver, cycle) as GrainGageCycleValue;
            var testWeightValue = GrainMeasurementAggregator.GetCycleValue(TestWeight, CurrentObserver, cycle) as GrainGageCycleValue;

            double? weight = weightValue?.GrainGageValue;
            double? moisture = moistureValue?.GrainGageValue;
            // EM moisture comes from the live EmMoisture property, not from the aggregator's
            // stored cycle values.
            double? emMoisture = EmMoisture.Value;
            double? testWeight = testWeightValue?.GrainGageValue;

            var totalCycleCount = GrainMeasurementAggregator.GetTotalCycleCount(CurrentObserver);
            // The flush flag is looked up by the total cycle count, not by the cycle argument.
            // When no record exists for that count, it is treated as not a flush.
            var isFlush = GrainMeasurementAggregator.IsFlushCycle(CurrentObserver, totalCycleCount)
                          ?? false; // If no record exists for this cycle, default to false.

            if (weight is null)
            {
                Log.FailedToFindWeightDataForCycle(Logger, cycle);
            }

            var cycleData = new GrainGageCycleData(weight ?? 0, moisture, testWeight, CurrentObserver, isFlush, GrainGageDataType.Cycle, totalCycleCount, emMoisture);
            return NotifyAttachmentsDataReceived(cycleData);
        }

        /// <summary>
        /// Notifies the plot data received.
        /// </summary>
        protected async Task NotifyPlotDataReceived()
        {
            // The plot total weight is awaited from the aggregator. Moisture and test weight are
            // plot aggregates from the same observer.
            var weightValue = await GrainMeasurementAggregator.GetTotalWeight(CurrentObserver).ConfigureAwait(false);
            var moistureValue = GrainMeasurementAggregator.GetPlotValue(Moisture, CurrentObserver) as GrainGagePlotValue;
            var testWeightValue = GrainMeasurementAggregator.GetPlotValue(TestWeight, CurrentObserver) as GrainGagePlotValue;

            // Unlike cycle data, plot data replaces every missing value with 0 and sends no EM
            // moisture.
            var weight = weightValue?.GrainGageValue ?? 0;
            var moisture = moistureValue?.GrainGageValue ?? 0;
            var testWeight = testWeightValue?.GrainGageValue ?? 0;

            var totalCycleCount = GrainMeasurementAggregator.GetTotalCycleCount(CurrentObserver);
            var isFlush = GrainMeasurementAggregator.IsFlushCycle(CurrentObserver, totalCycleCount)
                          ?? false; // If no record exists for this cycle, default to false.

            var plotData = new GrainGageCycleData(weight, moisture, testWeight, CurrentObserver, isFlush, GrainGageDataType.Plot, totalCycleCount, null);
            await NotifyAttachmentsDataReceived(plotData).ConfigureAwait(false);
        }

        /// <summary>
        /// Notifies the sub cycle data received.
        /// </summary>
        protected Task NotifySubCycleDataReceived(int subCycle)
        {
            // Sub-cycle values are passed on as nullable, so a missing weight reaches attachments
            // as null rather than 0.
            var weightValue = GrainMeasurementAggregator.GetSubCycleValue(Weight, CurrentObserver, subCycle);
            var moistureValue = GrainMeasurementAggregator.GetSubCycleValue(Moisture, CurrentObserver, subCycle);
            var testWeightValue = GrainMeasurementAggregator.GetSubCycleValue(TestWeight, CurrentObserver, subCycle);

            double? weight = weightValue?.GrainGageValue;
            double? moisture = moistureValue?.GrainGageValue;
            double? testWeight = testWeightValue?.GrainGageValue;

            var isFlush = GrainMeasurementAggregator.IsFlushSubCycle(CurrentObserver, subCycle)
                          ?? false; // If no record exists for this cycle, default to false.

            if (weight is null)
            {
                Log.FailedToFindWeightDataForSubCycle(Logger, subCycle, CurrentObserver, CurrentCycle);

                // Missing sub-cycle weight becomes a user-facing warning only while harvest mode
                // is active; otherwise it is only logged.
                if (Commands.H2StateInfo.HarvestModeActive)
                {
                    RaiseWarningOccurred(new WarningEventArgs(string.Format(Properties.Resources.H2GrainGage_NotifySubCycleDataReceived_Failed_to_find_sub_cycle__0__data_on_observer__1__Cycle___2_, subCycle, CurrentObserver, CurrentCycle)));
                }
            }

            // The sequence number sent is the aggregator's CurrentSubCycle rather than the
            // subCycle argument.
            var subCycleData = new GrainGageCycleData(
                weight,
                moisture,
                testWeight,
                CurrentObserver,
                isFlush,
                GrainGageDataType.SubCycle,
                GrainMeasurementAggregator.CurrentSubCycle,
                null);
            return NotifyAttachmentsDataReceived(subCycleData);
        }

        /// <summary>
        /// Called when countdown expired.
        /// </summary>
        /// <param name="collectionMode">The collection mode.</param>
        protected override Task OnCountdownTimerExpired(CollectionMode collectionMode)
        {
            // When the countdown expires, control passes to RequestCycleWaitIfFlushing with the
            // same collection mode.
            return RequestCycleWaitIfFlushing(collectionMode);
        }

        protected override Task OnCycleStarted(int observer, int currentCycle, bool flush)
        {
            // IsFlush is kept so the Cycle branch of OnDataReceived can also aggregate plot data
            // when a flush cycle's data arrives.
            IsFlush = flush;
            Log.CycleStarted(Logger, observer, currentCycle, flush, Commands.H2StateInfo.Flushing);
            return base.OnCycleStarted(observer, currentCycle, flush);
        }

        /// <summary>
        /// Each data type is forwarded only after the lower-level data for the same observer has
        /// arrived. Waits use DataWaitTimeout, and a timeout is only logged, so notification goes
        /// ahead, possibly with incomplete aggregates.
        /// </summary>
        protected virtual async Task OnDataReceived(GrainGageDataType type, int observer)
        {
            switch (type)
            {
                case GrainGageDataType.Plot:
                {
                    // wait for the cycle and subcycle completion.
                    var subCycleComplete = await GetSynchronizer(observer, GrainGageDataType.SubCycle).WaitForData(DataWaitTimeout).ConfigureAwait(false);

                    if (!subCycleComplete)
                    {
                        Log.SynchronizedVcgSubCycleDataCompletionDidntOccurAfterPlotDataReceived(Logger);
                    }

                    // The plot waits for sub-cycle completion first and then cycle completion, so
                    // the two timeouts can add up before plot data is sent.
                    var cycleComplete = await GetSynchronizer(observer, GrainGageDataType.Cycle).WaitForData(DataWaitTimeout).ConfigureAwait(false);

                    if (!cycleComplete)
                    {
                        Log.SynchronizedVcgCycleDataCompletionDidntOccurAfterPlotDataReceived(Logger);
                    }
                    await NotifyPlotDataReceived().ConfigureAwait(false);
                    break;
                }
                case GrainGageDataType.Cycle:
                {
                    var subCycleComplete = await GetSynchronizer(observer, GrainGageDataType.SubCycle).WaitForData(DataWaitTimeout).ConfigureAwait(false);

                    if (!subCycleComplete)
                    {
                        Log.SynchronizedVcgSubCycleDataCompletionDidntOccurAfterCycleDataReceived(Logger);
                    }

                    // Compute cycle data from sub cycles
                    Log.AggregatingCycleData(Logger, CurrentVCGCycle);
                    // Cycle values are built from the collected sub-cycles for CurrentCycle. The
                    // notification below is numbered with CurrentVCGCycle.
                    GrainMeasurementAggregator.AggregateCycleData(CurrentCycle);

                    // A flush cycle also aggregates plot data at once, using the IsFlush value
                    // stored by OnCycleStarted.
                    if (IsFlush)
                    {
                        Log.AggregatingPlotDataBecauseOfFlush(Logger, CurrentVCGCycle);
                        GrainMeasurementAggregator.AggregatePlotData(CurrentPlot);
                    }

                    // Notify Observers for the grain gage measurement
                    Log.NotifyingCycleDataReceived(Logger, CurrentVCGCycle);
                    await NotifyCycleDataReceived(CurrentVCGCycle).ConfigureAwait(false);
                    break;
                }
                // Sub-cycle data is sent without waiting, since nothing lower-level precedes it.
                case GrainGageDataType.SubCycle:
                {
                    Log.NotifyingSubCycleDataReceived(Logger, CurrentVCGCycle, CurrentSubCycle);
                    await NotifySubCycleDataReceived(CurrentSubCycle).ConfigureAwait(false);
                    break;
                }
                default:
                    // Any data type other than Plot, Cycle or SubCycle throws
                    // ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        protected override async Task OnPlotCompleted(int observer, int currentCycle)
        {
            // Waits up to PlotCompleteWaitTimeout for the plot synchronizer to finish. The base
            // completion runs even if the wait times out.
            bool plotComplete = await GetSynchronizer(observer, GrainGageDataType.Plot).WaitForCompletion(PlotCompleteWaitTimeout).ConfigureAwait(false);

            if (!plotComplete)
            {
                Log.SynchronizedVcgPlotCompletionDidntOccur(Logger);
            }

            // Notify Observers of plot completion
            await base.OnPlotCompleted(observer, currentCycle).ConfigureAwait(false);
        }

        protected virtual Task OnRefreshSettingsComplete()
        {
            // A SCiO moisture sensor fails enabling with DeviceEnableException.
            if (Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO)
            {
                throw new DeviceEnableException($"{DisplayName} should not be used with a SCiO sensor. Use the H3GrainGage instead");
            }

            // A missing moisture sensor only raises an Error-severity warning, and only for gage
            // types other than Generic.
            if (Commands.SystemInfo.MoistureSensorType == MoistureSensorType.None && GrainGageType != GrainGageType.Generic)
            {
                RaiseWarningOccurred(new WarningEventArgs("No Moisture sensor detected.") { Severity = Severity.Error });
            }

            return Task.CompletedTask;
        }
    }
}
