/*
 * Handles the lifecycle, error handling, settings storage and actuator-module tracking of the VCG
 * device. EnableDevice subscribes to the plot, cycle and sub-cycle events of H2StateInfo, clears
 * the actuator modules, builds and enables a command processor, and then validates modules;
 * DisableDevice reverses all of this. HandleError turns VcgErrors codes into user error events and
 * uses PendingVcgErrors and IgnoredVcgErrors to skip codes that are already being handled or were
 * dismissed. AwaitDataReceived polls the plot data handlers until they reach a sync value,
 * prompting the user on timeout. PersistSettings and LoadSettingsFromDisk share a shadow file that
 * is used while the device is not enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices.VCG
{
    public abstract partial class VCGDevice
    {
        protected internal event EventHandler CommandInitializationComplete;

        /// <summary>
        /// Each status is awaited in turn so the local hardware modules exist before the whole
        /// collection is passed to the actuator commands.
        /// </summary>
        protected internal async Task InvalidateConnectedModules(IReadOnlyCollection<ActuatorModuleStatus> actuatorModules)
        {
            foreach (var module in actuatorModules)
            {
                await AddOrCreateActuatorHardwareModule(module).ConfigureAwait(false);
            }

            await VcgCommands.ActuatorCommands.InvalidateConnectedModules(actuatorModules).ConfigureAwait(false);
        }

        // For internal components to surface warning notifications (including OnLoad failures)
        protected internal void NotifyWarningOccurred(WarningEventArgs warningEventArgs)
        {
            RaiseWarningOccurred(warningEventArgs);
        }

        // The intent of this method is to solve for an issue where data is missing. This should not happen, but has happened in the past.
        protected internal virtual async Task AwaitDataReceived(GrainGageDataType type, int expectedCounter, int observer, int currentPlot, int currentVcgCycle)
        {
            // A non-positive counter is only logged; the wait still runs using the sync value
            // derived from it.
            if (expectedCounter <= 0)
            {
                Log.ExpectedCounterInvalid(Logger, Name, type, expectedCounter);
            }

            var timer = Stopwatch.StartNew();
            // Every required handler of this data type must report this sync value before the wait
            // ends.
            var expectedSyncValue = GetSyncValueToAwait(type, expectedCounter, currentPlot, currentVcgCycle);

            Log.WaitingForGrainGageData(Logger, type, expectedCounter, expectedSyncValue);

            // Observer 1 is expected while the left side is active and observer 2 while the right
            // side is active; a mismatch is logged but does not change the wait.
            if ((observer == 1 && VcgCommands.H2StateInfo.IsRightActive)
                || (observer == 2 && !VcgCommands.H2StateInfo.IsRightActive))
            {
                Log.ObserverDoesNotMatchFirmwareStatus(Logger, observer);
            }

            // lastData stays null until the first pass finds a lagging handler, so the first check
            // runs at once and later passes sleep 30 ms each.
            PlotDataHandler lastData = null;
            long lastLog = timer.ElapsedMilliseconds;
            while (true)
            {
                if (lastData != null)
                {
                    await Task.Delay(30).ConfigureAwait(false);
                }
                
                // A null result means every required handler of this type has the expected sync
                // value, or that there are no required handlers of this type.
                var firstRequiredHandler = VcgCommands.H2PlotData.Handlers.Where(h => h.DataType == type && h.Required).FirstOrDefault(h => h.SyncValue != expectedSyncValue);

                // This is the target behavior, when all the required status's for a given data type and sync value are ready
                if (firstRequiredHandler == null)
                {
                    if (lastData != null)
                    {
                        Log.ReceivedLastRequiredData(Logger, type, expectedCounter, lastData.Name);
                    }

                    Log.ReceivedGrainGageData(Logger, type, expectedCounter, expectedSyncValue, timer.ElapsedMilliseconds);
                    // Both paths leave the loop; finishing in under 40 ms only adds the extra log
                    // entry.
                    if (timer.ElapsedMilliseconds >= 40)
                    {
                        break;
                    }

                    Log.DidNotWaitLongForData(Logger, type, expectedCounter, expectedSyncValue);
                    break;
                }

                lastData = firstRequiredHandler;

                // Progress checks are throttled to one per 500 ms of elapsed time.
                if (timer.ElapsedMilliseconds - lastLog > 500)
                {
                    lastLog = timer.ElapsedMilliseconds;
                    // The 10 second limit uses Elapsed.Seconds, the seconds part of the elapsed
                    // time, not the total.
                    if (timer.Elapsed.Seconds > 10)
                    {
                        // For example, at 12 s elapsed Seconds is 12 and this logs, but at 61 s it
                        // is 1 and nothing is logged.
                        Log.StillWaitingForData(Logger, lastData.Name, type, expectedCounter, expectedSyncValue);
                    }
                }

                // The observer state is what we can rely on primarily to determine when data is expected.
                switch (type)
                {
                    case GrainGageDataType.Plot:
                        var plotState = observer == 2 ? VcgCommands.H2StateInfo.IsRightPlotStarted : VcgCommands.H2StateInfo.IsLeftPlotStarted;
                        // If the plot is still running keep waiting
                        if (plotState)
                        {
                            // While the plot for the selected observer side is still running, the
                            // loop goes back to polling without applying the timeout below.
                            continue;
                        }

                        // This break only leaves the switch, so a finished plot falls through to
                        // the timeout check.
                        break;
                    case GrainGageDataType.Cycle:
                        if (VcgCommands.H2StateInfo.IsCycleStarted)
                        {
                            continue;
                        }

                        break;
                    case GrainGageDataType.SubCycle:
                        if (VcgCommands.H2StateInfo.IsSubCycleStarted)
                        {
                            continue;
                        }

                        break;
                    // Only Plot, Cycle and SubCycle can be awaited.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }

                // After the firmware reports that the phase has ended, handlers get until 1250 ms
                // after the start (or the last retry) to catch up before the user is asked.
                if (timer.ElapsedMilliseconds < 1250)
                {
                    continue;
                }

                Log.NotAllDataHandlersReceived(Logger, type, lastData.Name, expectedCounter, timer.ElapsedMilliseconds);

                // If the device is no longer enabled, the wait stops without showing an error.
                if (!IsEnabled)
                {
                    break;
                }

                // The error names the lagging handler, or the data type if that handler has no
                // name, and offers Retry.
                var errorEventArgs = new ErrorEventArgs(string.Format(Properties.Resources.VCGDevice_AwaitDataReceived__0__data_has_not_been_received, lastData.Name ?? type.ToString()))
                {
                    Caption = string.Format(Properties.Resources.VCGDevice_AwaitDataReceived_Timeout_awaiting__0__data, type),
                    CanRetry = true
                };
                RaiseErrorOccurred(errorEventArgs);

                // Any answer other than Retry ends the wait, and the method returns without
                // throwing even though data is still outstanding.
                if (!errorEventArgs.Retry)
                {
                    break;
                }

                Log.RetryAwaitDataReceived(Logger, type);
                // Restarting the timer allows another full 1250 ms window, counted from the retry.
                timer.Restart();
            }

            // After a retry this duration covers only the time since the last restart.
            if (timer.ElapsedMilliseconds > 2)
            {
                Log.TookTimeToAwaitData(Logger, timer.ElapsedMilliseconds, type, expectedCounter, CurrentCycle);
            }

            // The final check also covers non-required handlers, so optional data that is still
            // missing is logged here but does not block the wait.
            var missingHandler = VcgCommands.H2PlotData.Handlers.Where(h => h.DataType == type).FirstOrDefault(h => h.SyncValue != expectedSyncValue);
            if (missingHandler != null)
            {
                Log.OutstandingDataRemaining(Logger, type, missingHandler.Name);
            }
        }

        protected internal virtual void RaiseTareWarning(TareWarningEventArgs e)
        {
            TareWarning?.Invoke(this, e);
        }

        /// <summary>
        /// The state event handlers are attached before the command processor starts so no plot or
        /// cycle transitions are missed. Both catch blocks detach them again so a failed enable
        /// leaves no subscriptions behind.
        /// </summary>
        protected override async Task<bool> EnableDevice()
        {
            try
            {
                _tareWarningDebounce.Clear();
                VcgCommands.H2StateInfo.VCGPlotStart += OnVCGPlotStart;
                VcgCommands.H2StateInfo.VCGPlotComplete += OnVCGPlotComplete;
                VcgCommands.H2StateInfo.VCGCycleStart += OnVCGCycleStart;
                VcgCommands.H2StateInfo.VCGCycleComplete += OnVCGCycleComplete;
                VcgCommands.H2StateInfo.VCGSubCycleStart += OnVCGSubCycleStart;
                VcgCommands.H2StateInfo.VCGSubCycleComplete += OnVCGSubCycleComplete;

                // Modules left from an earlier session are removed so that the module set is
                // rebuilt for this enable.
                await RemoveActuatorModules().ConfigureAwait(false);
                _awaitingReconnection = false;
                await CreateAndEnableCommandProcessor().ConfigureAwait(false);

                if (!SkipModuleValidation)
                {
                    await ValidateModules().ConfigureAwait(false);
                }
                else
                {
                    Log.SkippingModuleValidation(Logger);
                }
            }
            catch (DeviceEnableException)
            {
                VcgCommands.H2StateInfo.VCGPlotStart -= OnVCGPlotStart;
                VcgCommands.H2StateInfo.VCGPlotComplete -= OnVCGPlotComplete;
                VcgCommands.H2StateInfo.VCGCycleStart -= OnVCGCycleStart;
                VcgCommands.H2StateInfo.VCGCycleComplete -= OnVCGCycleComplete;
                VcgCommands.H2StateInfo.VCGSubCycleStart -= OnVCGSubCycleStart;
                VcgCommands.H2StateInfo.VCGSubCycleComplete -= OnVCGSubCycleComplete;
                throw;
            }
            catch (Exception ex)
            {
                VcgCommands.H2StateInfo.VCGPlotStart -= OnVCGPlotStart;
                VcgCommands.H2StateInfo.VCGPlotComplete -= OnVCGPlotComplete;
                VcgCommands.H2StateInfo.VCGCycleStart -= OnVCGCycleStart;
                VcgCommands.H2StateInfo.VCGCycleComplete -= OnVCGCycleComplete;
                VcgCommands.H2StateInfo.VCGSubCycleStart -= OnVCGSubCycleStart;
                VcgCommands.H2StateInfo.VCGSubCycleComplete -= OnVCGSubCycleComplete;

                Log.LogWarningException(Logger, ex);
                // On real hardware, the exception text is appended to a hint about the CAN port
                // and USB cable; in the emulator only the exception text is shown.
                var message = Resource.FailedToOpenCanPortMakeSureTheUsbCableIsPluggedInNotUsingThePort_ + "\n\n" + ex.Message;
                if (EnableEmulator)
                {
                    message = ex.Message;
                }
                throw new DeviceEnableException(message, ex);
            }
            // The result reflects whether the newly enabled command processor reports itself as
            // enabled.
            return CommandProcessor.IsEnabled;
        }


        /// <summary>
        /// Components are disposed and set to null so that the next enable builds a new CAN port,
        /// command processor and device-change listener.
        /// </summary>
        protected override async Task DisableDevice()
        {
            await base.DisableDevice().ConfigureAwait(false);
            Log.DisablingDevice(Logger, GetType().Name, DisplayName);

            if (CommandProcessor != null)
            {
                await CommandProcessor.DisposeAsync().ConfigureAwait(false);
                CommandProcessor = null;
            }

            if (CanPortImplementation != null)
            {
                await CanPortImplementation.DisposeAsync().ConfigureAwait(false);
                CanPortImplementation = null;
            }

            if (OperatingSystem.IsWindows() && DeviceChangeListener != null)
            {
                DeviceChangeListenerCleanup();
                DeviceChangeListener.Dispose();
                DeviceChangeListener = null;
            }

            // Resetting every registered command clears any state that could otherwise carry over
            // into the next enable.
            foreach (var command in CommandRegistry)
            {
                command.Reset();
            }

            _awaitingReconnection = false;
            await RemoveActuatorModules().ConfigureAwait(false);

            // The error sets are cleared so that errors ignored in this session are raised again
            // after the next enable.
            PendingVcgErrors.Clear();
            PendingUserErrors.Clear();
            IgnoredVcgErrors.Clear();
            VcgCommands.H2StateInfo.VCGPlotStart -= OnVCGPlotStart;
            VcgCommands.H2StateInfo.VCGPlotComplete -= OnVCGPlotComplete;
            VcgCommands.H2StateInfo.VCGCycleStart -= OnVCGCycleStart;
            VcgCommands.H2StateInfo.VCGCycleComplete -= OnVCGCycleComplete;
            VcgCommands.H2StateInfo.VCGSubCycleStart -= OnVCGSubCycleStart;
            VcgCommands.H2StateInfo.VCGSubCycleComplete -= OnVCGSubCycleComplete;
        }

        /// <summary>
        /// Only the enabled flag and the command processor are touched here; the CAN port, the
        /// modules and the event subscriptions stay in place while the firmware is updated.
        /// </summary>
        protected async Task DisableOnFirmwareUpdate()
        {
            IsEnabled = false;

            if (CommandProcessor != null)
            {
                await CommandProcessor.DisposeAsync().ConfigureAwait(false);
                CommandProcessor = null;
            }
        }

        /// <summary>
        /// An error that was already ignored, or that is being handled further up the call stack,
        /// returns IgnoreErrors at once. The finally block removes the code from the pending set on
        /// every exit, including returns and throws, so a later occurrence of the same code is
        /// handled again.
        /// </summary>
        public virtual async Task<string> HandleError(VcgErrors error)
        {
            if (IgnoredVcgErrors.Contains(error))
            {
                return IgnoreErrors;
            }

            if (PendingVcgErrors.Contains(error))
            {
                Log.ErrorAlreadyPending(Logger, error);
                return IgnoreErrors;
            }

            Log.HandlingVcgError(Logger, error);
            PendingVcgErrors.Add(error);

            try
            {
                switch (error)
                {
                    // Ignore is checked before Retry; Retry re-runs initialization and falls to
                    // the final null return; any other answer ends in the unrecoverable throw
                    // below.
                    case VcgErrors.InitializeFailed:
                        {
                            // SUP-106325 - the most likely fix is that the firmware needs to be updated, but we've seen cases in the customer's environment.
                            var eventArgs = new ErrorEventArgs(Properties.Resources.H2GrainGage_SetupForCollect_GrainGage_could_not_be_initialized_to_an_operational_state__)
                            {
                                Caption = error.ToDisplayName(),
                                CanRetry = true,
                                CanAbort = true
                            };
                            RaiseErrorOccurred(eventArgs);

                            // Ignore errors will not turn on the grain gage communication thread, causing all other messages to fail on successful transmission... Which is generally not a good idea.
                            if (eventArgs.Ignore)
                            {
                                IgnoredVcgErrors.Add(error);
                                return IgnoreErrors;
                            }

                            if (eventArgs.Retry)
                            {
                                await InitializeVCG().ConfigureAwait(false);
                                break;
                            }

                            // The jump reuses the InvalidCollectionMode case, which throws
                            // DeviceEnableException.
                            goto case VcgErrors.InvalidCollectionMode;
                        }
                    // Retry returns whatever ConfigureGrainGageType returns; Ignore records the
                    // code; any other answer ends in the unrecoverable throw.
                    case VcgErrors.InvalidGrainGageType:
                    case VcgErrors.GrainGageTypeUnconfigured:
                        // Work must be shutdown in order to configure GG type, however we are catching it here when we should have already prevented this from being a scenario.
                        var unconfiguredGgArgs = new ErrorEventArgs(Properties.Resources.VCGDevice_HandleError_Unconfigured)
                        {
                            Caption = error.ToDisplayName(),
                            CanRetry = true,
                            RetryText = Properties.Resources.VCGDevice_HandleError_Configure_GrainGage_Retry_Text
                        };
                        RaiseErrorOccurred(unconfiguredGgArgs);
                        if (unconfiguredGgArgs.Retry)
                        {
                            return await ConfigureGrainGageType().ConfigureAwait(false);
                        }

                        if (unconfiguredGgArgs.Ignore)
                        {
                            IgnoredVcgErrors.Add(error);
                            return IgnoreErrors;
                        }

                        Log.UnconfiguredGrainGageTypeNotHandled(Logger);
                        goto case VcgErrors.InvalidCollectionMode;
                    case VcgErrors.MissingActuatorModule1:
                    case VcgErrors.MissingActuatorModule2:
                    case VcgErrors.MissingActuatorModule3:
                    case VcgErrors.MissingActuatorModule4:
                    case VcgErrors.MissingActuatorModule5:
                        // Address lookup and firmware detection run only when at least one module
                        // is known; the user is prompted in either case.
                        if (ActuatorModules.Count > 0)
                        {
                            // 1 => 64, 2 => 65...
                            var moduleAddress = (int)error - 256 + 64;
                            Log.ActuatorModuleMissing(Logger, moduleAddress);

                            // A module with no firmware version passes null into the requirement
                            // check.
                            var incompatible = ActuatorModules.Where(m => !GetFirmwareVersionRequirement(m).IsSatisfiedBy(m.FirmwareVersion?.Version)).ToList();
                            // Detection runs when the missing address belongs to a known module
                            // and at least one module (not necessarily that one) fails its
                            // firmware requirement.
                            if (ActuatorModules.Any(m => m.Address == moduleAddress) && incompatible.Count > 0)
                            {
                                await GetFirmwareDetectionResults().ConfigureAwait(false);
                            }
                            else
                            {
                                Log.FailedToDetectActuatorModule(Logger, moduleAddress);
                            }
                        }

                        var missingModuleArgs = new ErrorEventArgs(string.Format(Properties.Resources.VCGDevice_HandleError_Actuator_module_is_missing_for__0___Click_ignore_to_connect_anyway__However__you_will_be_unable_to_Harvest_in_this_state, GrainGageType))
                        {
                            CanRetry = true
                        };
                        // Retry hands over to HandleInitializationErrors and returns its result;
                        // any other answer records the code as ignored, so this session continues
                        // without the module.
                        RaiseErrorOccurred(missingModuleArgs);
                        if (missingModuleArgs.Retry)
                        {
                            return await HandleInitializationErrors().ConfigureAwait(false);
                        }

                        Log.IgnoringMissingActuatorModules(Logger);
                        IgnoredVcgErrors.Add(error);
                        return IgnoreErrors;
                    case VcgErrors.ActuatorModule1Incompatible:
                    case VcgErrors.ActuatorModule2Incompatible:
                    case VcgErrors.ActuatorModule3Incompatible:
                    case VcgErrors.ActuatorModule4Incompatible:
                    case VcgErrors.ActuatorModule5Incompatible:
                        // Firmware detection runs before the throw so that its results are
                        // gathered even though enabling fails.
                        await GetFirmwareDetectionResults().ConfigureAwait(false);
                        goto case VcgErrors.InvalidCollectionMode;
                    case VcgErrors.None:
                        return null;
                    // The code is neither recorded as ignored nor treated as fatal, so the warning
                    // is raised again each time it is reported, except for the ELWS gage type.
                    case VcgErrors.MissingEM2:
                        // Notify the user that he is missing a moisture sensor.
                        if (!GrainGageType.Equals(GrainGageType.ELWS))
                        {
                            var warningArgs = new WarningEventArgs(Properties.Resources.VCGDevice_HandleError_EM2_Moisture_Sensor_Not_Connected_)
                            {   
                                Severity = Severity.Warning, 
                                Caption = Properties.Resources.VCGDevice_HandleError_Missing_Moisture_Sensor_Caption,
                                WarningCode = 516
                            };
                            RaiseWarningOccurred(warningArgs);
                        }
                        
                        return null;
                    // Each of these codes ends the enable attempt; codes not listed in any case
                    // throw ArgumentOutOfRangeException.
                    case VcgErrors.InvalidCollectionMode:
                    case VcgErrors.ExcessVibration:
                    case VcgErrors.LowSupplyVoltage:
                    case VcgErrors.PowerSupplyLowSpike:
                    case VcgErrors.HighSupplyVoltage:
                        var message = error.ToDisplayName();
                        // These VCG errors are un-recoverable and will stop the VCG from enabling.
                        throw new DeviceEnableException(message);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            finally
            {
                PendingVcgErrors.Remove(error);
            }

            // Reached only when InitializeFailed was retried.
            return null;
        }

        /// <summary>
        /// Load settings from temporary file if it exists otherwise load from the folder data is stored
        /// </summary>
        public void LoadSettingsFromDisk()
        {
            // ScriptHelper is used only to copy the default settings file.
            var scriptHelper = new ScriptHelper(new ScriptFilesValidator(null), LoggerFactory.CreateLogger<ScriptHelper>());
            var settingsPath = SettingsFilepath;
            var settingsFile = new FileInfo(settingsPath);
            // A shadow file left from a save while the device was not enabled takes priority over
            // the main settings file.
            if (File.Exists(TempSettingsFilepath))
            {
                Log.LoadingSettingsFromTemporaryShadowFile(Logger);
                settingsPath = TempSettingsFilepath;
            }
            else
            {
                // Only copy the default settings from the device root if we do not already have a file characterized for the grain gage type already.
                if (!File.Exists(settingsPath))
                {
                    // The default file is looked up by the settings file's name under DeviceRoot
                    // and SettingsFolderName and copied into SettingsRoot.
                    scriptHelper.CopyDefaultFileToCurrent(settingsFile.Name, Path.Combine(DeviceRoot, SettingsFolderName), SettingsRoot);
                }

                if (!File.Exists(settingsPath))
                {
                    // With neither a shadow file nor a settings file, nothing is loaded and
                    // current values stay as they are.
                    Log.SettingsFileNotFound(Logger, string.Format(Resource.The_settings_file__0__was_not_found_, settingsPath));
                    return;
                }
            }

            Log.LoadingSettingsFromFile(Logger, settingsPath);
            var settings = H2Settings.FromFile(settingsPath, LoggerFactory.CreateLogger<H2Settings>());
            settings.LoadSettings(this);
            // While the device is not enabled, the loaded shadow settings are compared with
            // settings rebuilt from the device after LoadSettings has run. The main file is
            // rewritten only when the two serialized forms differ.
            if (settingsPath == TempSettingsFilepath && !IsEnabled)
            {
                // load from the old shadow file once
                // save it back to the settings file
                var serialized = settings.Serialize();
                settings = H2Settings.CreateSettings(this, LoggerFactory.CreateLogger<H2Settings>());
                
                if (serialized != settings.Serialize())
                {
                    Log.PreviousShadowFileInvalidSettings(Logger, serialized);
                    H2Settings.Serialize(SettingsFilepath, settings);
                }
            }
        }

        /// <summary>
        /// Both observers' aggregators are reset, counters return to zero and observer 1 is
        /// selected, so the next collection starts from the left side.
        /// </summary>
        protected internal virtual void ResetDataAggregation()
        {
            GrainMeasurementAggregator.Reset(1);
            GrainMeasurementAggregator.Reset(2);
            VcgCommands.H2PlotData.Reset();
            CurrentPlot = 0;
            CurrentCycle = 0;
            CurrentVCGCycle = 0;
            CurrentSubCycle = 0;
            CurrentObserver = 1;
        }

        protected internal virtual void PersistSettings(bool logChanges = false)
        {
            var settingsPath = SettingsFilepath;
            var settingsFile = new FileInfo(settingsPath);
            // The directory of the main settings file is created if it is missing, even when the
            // write then goes to the shadow path.
            if (!settingsFile.Exists && settingsFile.Directory != null)
            {
                Directory.CreateDirectory(settingsFile.Directory.FullName);
            }

            // Saves made while the device is neither enabled nor enabling go to the shadow file,
            // which LoadSettingsFromDisk prefers the next time it runs.
            if (!IsEnabled && !IsEnabling)
            {
                Log.SettingsSavedToShadowFile(Logger);
                settingsPath = TempSettingsFilepath;
            }
            
            Log.PersistingSettingsToDisk(Logger, settingsPath);
            try
            {
                var settings = H2Settings.CreateSettings(this, LoggerFactory.CreateLogger<H2Settings>());

                if (logChanges)
                {
                    // The diff is taken against the file at the same target path; when FromFile
                    // returns null, no diff is logged.
                    var previousSettings = H2Settings.FromFile(settingsPath, LoggerFactory.CreateLogger<H2Settings>());
                    var diff = previousSettings?.Diff(settings);
                    if (!string.IsNullOrEmpty(diff))
                    {
                        Log.SettingsDiff(Logger, diff);
                    }
                }

                H2Settings.Serialize(settingsPath, settings);
            }
            catch (Exception e)
            {
                Log.LogException(Logger, e);
                var eventArgs = new ErrorEventArgs(e.Message, e)
                {
                    Caption = Properties.Resources.VCGDevice_PersistSettings_Failed_to_Save_Settings_File,
                    CanRetry = true
                };
                RaiseErrorOccurred(eventArgs);

                if (eventArgs.Retry)
                {
                    // A retry calls this method again without logChanges, and a failure prompts
                    // again for as long as the user keeps choosing Retry.
                    PersistSettings();
                }
            }
        }

        /// <summary>
        /// PendingUserErrors holds errors whose handlers are still running, so an error raised from
        /// inside another error's handler logs both captions. Removal happens only after the base
        /// call returns.
        /// </summary>
        protected internal override void RaiseErrorOccurred(ErrorEventArgs e)
        {
            if (PendingUserErrors.Count > 0)
            {
                Log.ErrorMessageAlreadyPending(Logger, PendingUserErrors.First()?.Caption ?? string.Empty, e.Caption);
            }

            PendingUserErrors.Add(e);
            base.RaiseErrorOccurred(e);
            PendingUserErrors.Remove(e);
        }

        /// <summary>
        /// Creates one module or invalidates the existing module whose properties match this module control
        /// </summary>
        /// <param name="module"></param>
        protected async Task AddOrCreateActuatorHardwareModule(ActuatorModuleStatus module)
        {
            // The address is the dictionary key; alreadyExisted becomes false only when the
            // factory runs and creates a new module.
            ArgumentNullException.ThrowIfNull(module);

            var address = module.Address;
            var status = module.Status;
            var moduleNumber = module.ModuleNumber;

            var alreadyExisted = true;
            var hardwareModule = ImmutableInterlocked.GetOrAdd(ref _actuatorModules, address, _ =>
            {
                alreadyExisted = false;
                return new VCGHardwareModule(this, string.Format(Resource.ActuatorModuleNameFormat, moduleNumber), address, LoggerFactory);
            });

            if (alreadyExisted)
            {
                // An enabled module whose status changes to Present stays enabled with no warning;
                // any other non-connected status disables it and raises a warning.
                if (status != ModuleStatus.Connected && hardwareModule.IsEnabled)
                {
                    if (status != ModuleStatus.Present)
                    {
                        Log.ModuleStatusChanged(Logger, hardwareModule.DisplayName, status);
                        await hardwareModule.Disable().ConfigureAwait(false);
                        RaiseWarningOccurred(new WarningEventArgs(string.Format(Properties.Resources.VCGDevice_AddOrCreateActuatorHardwareModule__0__module_status_is___1_, hardwareModule.DisplayName, module.Status), Properties.Resources.VCGDevice_AddOrCreateActuatorHardwareModule_Actuator_Module_Status_Changed));
                        return;
                    }
                }
                else if (module.Status == ModuleStatus.Connected && !hardwareModule.IsEnabled)
                {
                    Log.ModuleConnected(Logger, hardwareModule.ModuleName);
                    // The informational warning is raised only when the module returns from an
                    // Unknown or Timedout status; in either case the module is then enabled.
                    if (module.PreviousStatus == ModuleStatus.Unknown || module.PreviousStatus == ModuleStatus.Timedout)
                    {
                        RaiseWarningOccurred(new WarningEventArgs(string.Format(Properties.Resources.VCGDevice_AddOrCreateActuatorHardwareModule__0__module_status_is___1_, hardwareModule.DisplayName, module.Status), Properties.Resources.VCGDevice_AddOrCreateActuatorHardwareModule_Actuator_Module_Status_Changed)
                        { Severity = Severity.Informational });
                    }

                    await hardwareModule.Enable().ConfigureAwait(false);
                }
            }
            else
            {
                // A new module is enabled only when it reports Connected, but it is added to the
                // device whatever its status.
                if (status == ModuleStatus.Connected)
                {
                    await hardwareModule.Enable().ConfigureAwait(false);
                }

                Log.DetectedModuleWithStatus(Logger, hardwareModule.DisplayName, status);
                await AddModule(hardwareModule).ConfigureAwait(false);

                // Modules found after the device is enabled raise a warning only if the module
                // itself was enabled.
                if (IsEnabled)
                {
                    Log.DetectedActuatorModuleAfterEnabled(Logger, hardwareModule.DisplayName);
                    if (hardwareModule.IsEnabled)
                    {
                        RaiseWarningOccurred(new WarningEventArgs(string.Format(Resource.DetectedActuatorModuleAfterConnection, hardwareModule.DisplayName)));
                    }
                }
            }
        }

        protected virtual ICanPort GetCanPort(string portName = null)
        {
            // On Windows, the device-change listener is created once and stays in place even when
            // a port is already cached.
            if (OperatingSystem.IsWindows() && DeviceChangeListener == null)
            {
                DeviceChangeListener = new ManagedDeviceChangeNotifier(LoggerFactory.CreateLogger<ManagedDeviceChangeNotifier>());

                DeviceChangeListenerCreated();
            }

            // The cached port is returned whatever portName is given, until DisableDevice clears
            // it.
            if (CanPortImplementation != null)
            {
                return CanPortImplementation;
            }

            // Without a port name, the port is located by the default detector; otherwise the
            // named port is used.
            if (string.IsNullOrEmpty(portName))
            {
                CanPortImplementation = new SerialCanPort(new DefaultCanPortDetector(), _serialPortProvider, LoggerFactory);
            }
            else
            {
                CanPortImplementation = new SerialCanPort(portName, new DefaultCanPortDetector(), _serialPortProvider, LoggerFactory);
            }

            return CanPortImplementation;
        }

        protected async Task CreateAndEnableCommandProcessor(string portName = null)
        {
            // A leftover processor is disposed first so that two processors never hold the port at
            // the same time.
            if (CommandProcessor != null)
            {
                // Should never really happen. If we've reset the port without completing a disable, this may occur.
                Log.CommandProcessorExistedPreviously(Logger);
                await CommandProcessor.DisposeAsync().ConfigureAwait(false);
                CommandProcessor = null;
            }

            CommandProcessor = GetVCGCommandProcessor(portName);
            // Commands are activated before Enable so that the registry is in place when the
            // processor starts.
            CommandProcessor.ActivateCommands(CommandRegistry);
            await CommandProcessor.Enable().ConfigureAwait(false);
        }
    }
}
