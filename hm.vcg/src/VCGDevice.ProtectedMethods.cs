using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DotNext;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DeviceResource = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Devices.VCG
{
    /// <summary>
    /// Provides common device control and functionality for both Legacy and Falcon firmware configurations.
    /// </summary>
    public abstract partial class VCGDevice : PlotCollector, IVCGDevice
    {
        [SupportedOSPlatform("windows")]
        protected virtual void DeviceChangeListenerCreated()
        {
            DeviceChangeListener.DeviceChanged += LogDeviceChange;
            DeviceChangeListener.DeviceChanged += WhenDeviceChanges;
        }

        [SupportedOSPlatform("windows")]
        protected virtual void DeviceChangeListenerCleanup()
        {
            DeviceChangeListener.DeviceChanged -= LogDeviceChange;
            DeviceChangeListener.DeviceChanged -= WhenDeviceChanges;
        }

        protected FirmwareVersionRequirement GetFirmwareVersionRequirement(IVCGModule module)
            => GetFirmwareInstaller(module).VersionRequirement;

        /// <summary>
        /// Waits for user(s) to respond to pending errors, and returns an indicator of if we should continue initializing or not.
        /// </summary>
        protected async Task<string> HandleInitializationErrors()
        {
            var timer = new Stopwatch();
            // Polls every 30 ms until both pending queues are empty, giving up after about one
            // minute of waiting. The stopwatch only starts on the first pass, so the "awaiting
            // response" log is written once and an empty queue never starts it.
            while (PendingUserErrors.Count > 0 || PendingVcgErrors.Count > 0)
            {
                if (!timer.IsRunning)
                {
                    timer.Start();
                    Log.PendingUserErrorsAwaitingResponse(Logger);
                }
                if (timer.Elapsed.TotalMinutes > 1)
                {
                    Log.TimeoutAwaitingUserResponse(Logger);
                    break;
                }
                await Task.Delay(30).ConfigureAwait(false);
            }
            var ids = VcgCommands.Errors.ErrorIdList;
            // The gateway may report None (system ok) as the first entry; in that case the last entry is
            // taken as the error to handle. An empty list is treated as no error.
            var firstId = ids.Count > 0 ? (ids.First() == VcgErrors.None ? ids.Last() : ids.First()) : VcgErrors.None;
            if (firstId == VcgErrors.None)
            {
                if (IgnoredVcgErrors.Count > 0)
                {
                    Log.VcgErrorsBeingIgnored(Logger, IgnoredVcgErrors.Count);
                    // No live error remains, but some were ignored by the user, so the ignore
                    // indicator is returned instead of null.
                    return IgnoreErrors;
                }
                else
                {
                    Log.NoErrorsToHandle(Logger);
                    // Null means there is nothing left to handle and initialization can continue.
                    return null;
                }
            }
            Log.ErrorsDetectedAfterInitialization(Logger, ids.Count, firstId);
            return await HandleError(firstId).ConfigureAwait(false);
        }

        protected async Task InitializeVCG()
        {
            // A device script, when present, replaces the built-in initialize command sequence
            // entirely.
            if (ScriptRunner.HasDeviceScript(DeviceScriptType.Initialization))
            {
                Log.RunningInitializationScript(Logger, GrainGageType);
                await RunDeviceScript(DeviceScriptType.Initialization).ConfigureAwait(false);
                Log.CompletedInitializationViaScript(Logger);
            }
            else
            {
                Log.NoInitializationScriptFound(Logger);
                await VcgCommands.H2ControlCommands.Initialize().ConfigureAwait(false);
                // Confirms within two seconds that the gateway entered its initializing state
                // before waiting on completion. Otherwise the 15 second completion wait could run
                // against a command that never took effect.
                bool issuedInitializeCommand = await AsyncSpinWait.SpinUntil(() => VcgCommands.H2StateInfo.IsInitializing,
                        TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                if (!issuedInitializeCommand)
                {
                    throw new DeviceEnableException("Gateway initialization doesn't appear to have started");
                }

                await VcgCommands.H2StateInfo.AwaitInitializeCompletion(15000).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Compares the specified path against the stored settings.
        /// </summary>
        /// <remarks>
        /// Determines if there are tare/setting changes that must be applied to the gateway and the host.
        /// </remarks>
        protected virtual Task InvalidateShadowSettings()
        {
            //no conflict possible
            if (!File.Exists(TempSettingsFilepath))
                return Task.CompletedTask;

            var changes = new List<DevicePropertyChangedEventArgs>();
            // Collects only the changes to registered settings made while the settings file is
            // reloaded. Other property changes are logged and left out of the conflict count.
            EventHandler<DevicePropertyChangedEventArgs> handler = (_, args) =>
            {
                if ((args.Property is IDeviceSetting setting && HasSetting(setting)) || args.Property is IDevicePropertySetting)
                {
                    changes.Add(args);
                }
                else
                {
                    Log.PropertyChangedNotRegisteredSetting(Logger, args.Property.Name, args.OldValue, args.NewValue);
                }
            };
            // The handler is attached only around the load, so changes raised later are not
            // captured into this list.
            DevicePropertyChanged += handler;
            LoadSettingsFromDisk();
            DevicePropertyChanged -= handler;
            if (changes.Count > 0)
            {
                Log.FoundShadowSettingsConflict(Logger, changes.Count);

                var error = new ErrorEventArgs(string.Format(DeviceResource.ModifiedDisconnectedSettingsWarning, changes.Count))
                {
                    IsWarning = true,
                    CanAbort = true,
                    CanRetry = true,
                    AbortText = DeviceResource.WhatChangedQuestion,
                    IgnoreText = DeviceResource.NoDiscard,
                    RetryText = DeviceResource.YesOverwrite,
                    Caption = DeviceResource.DetectedUnsavedLocalSettings
                };
                RaiseErrorOccurred(error);
                // Retry means overwrite with local settings and Ignore means discard them. Abort
                // first shows a per-setting summary and asks again, and aborting that second
                // prompt cancels the connection.
                var overwriteChanges = error.Retry;
                if (error.Abort)
                {
                    var changeDescriptions = new StringBuilder();
                    changeDescriptions.AppendLine(DeviceResource.SettingsChangedWarning + Environment.NewLine);
                    foreach (var delta in changes)
                    {
                        var oldLine = string.Format(
                            DeviceResource.SettingChangeFromFormat,
                            delta.Property.DisplayName,
                            DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(delta.Property, delta.OldValue),
                            DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(delta.Property, delta.NewValue));
                        changeDescriptions.AppendLine(oldLine);
                    }
                    error = new ErrorEventArgs(changeDescriptions.ToString())
                    {
                        Caption = DeviceResource.ChangeSettingsSummary,
                        CanAbort = true,
                        CanRetry = true,
                        AbortText = DeviceResource.Cancel,
                        IgnoreText = Resources.VCGDevice_InvalidateShadowSettings_Use_GrainGage_Settings,
                        RetryText = Resources.VCGDevice_InvalidateShadowSettings_Use_Local_Settings,
                        IsWarning = true,
                    };
                    Log.LogException(Logger, error.Exception);
                    RaiseErrorOccurred(error);
                    if (error.Abort)
                        throw new DeviceEnableException(DeviceResource.UserAbortedConnection);
                    overwriteChanges = error.Retry;
                }
                // The temp file is deleted before the chosen side is applied, so the same conflict
                // is not offered again on the next refresh.
                File.Delete(TempSettingsFilepath);
                if (overwriteChanges)
                    return SaveSettings();
                // The reload replaces the local values with the gateway values, because the local
                // edits were rejected.
                LoadSettingsFromDisk();
                return Task.CompletedTask;
            }
            else
            {
                // The temp file held nothing that differed from the loaded settings, so it is just
                // removed.
                File.Delete(TempSettingsFilepath);
                return Task.CompletedTask;
            }
        }

        protected virtual void NotifyResults(List<ScriptValidationItem> scriptLoadResults)
        {
            //notify user of failures/corrections
            foreach (var result in scriptLoadResults)
            {
                switch (result.Result)
                {
                    case ScriptValidationResult.Valid:
                    case ScriptValidationResult.ModifiedScript:
                    case ScriptValidationResult.MissingScriptFile:
                    case ScriptValidationResult.PreviousDefaultExists:
                    case ScriptValidationResult.EmptyContent:
                        break;
                    case ScriptValidationResult.InvalidContent:
                        RaiseWarningOccurred(new(string.Format(
                                Resources.VCGDevice_NotifyResults__0__contain_issue__invalid_content__and_was_archived_under__Old__,
                                result.ScriptName)));
                        break;
                    case ScriptValidationResult.MissingRequiredContent:
                        RaiseWarningOccurred(new(string.Format(
                                Resources.VCGDevice_NotifyResults__0__contain_issue__missing_required_content__,
                                result.ScriptName, result.ScriptPath)));
                        break;
                    case ScriptValidationResult.EmptyContentReplaced:
                        RaiseWarningOccurred(new(string.Format(
                                Resources.VCGDevice_NotifyResults__0__contains_issue__empty_content__and_was_replaced_with_default_,
                                result.ScriptName)));
                        break;
                    default:
                        // Any validation result not listed here throws, so a newly added result
                        // value must be given its own case.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        protected virtual ValueTask OnVCGCycleComplete(VCGCycleEventArgs args)
        {
            Log.CompletingCycle(Logger, CurrentPlot, CurrentCycle, CurrentSubCycle, args.Observer, args.IsFlush);
            
            return ValueTask.CompletedTask;
        }

        protected virtual ValueTask OnVCGCycleStart(VCGCycleEventArgs args)
        {
            // Observer 1 is the flow observer, which we care about tracking cycles with

            if(args.Observer == 1)
            {
                // Only observer 1, the flow observer, advances the VCG cycle count. Every observer
                // still resets the sub-cycle counter and its own cycle aggregate.
                CurrentVCGCycle++;
            }

            CurrentSubCycle = 0;
            GrainMeasurementAggregator.Reset(args.Observer, GrainGageDataType.Cycle);

            Log.StartingCycle(Logger, CurrentPlot, CurrentCycle, args.Observer, args.IsFlush);

            return ValueTask.CompletedTask;
        }
        
        protected virtual ValueTask OnVCGPlotComplete(VCGCycleEventArgs args)
        {
            Log.CompletedPlot(Logger, CurrentPlot, CurrentCycle, CurrentSubCycle, args.Observer);

            return ValueTask.CompletedTask;
        }
        

        protected virtual ValueTask OnVCGPlotStart(VCGCycleEventArgs args)
        {
            // The plot number is incremented atomically because plot start callbacks may run
            // concurrently with readers of CurrentPlot.
            Interlocked.Increment(ref _currentPlot);

            // Observer 1 is the flow observer, which we care about tracking cycles with

            if(args.Observer == 1)
            {
                // A new plot restarts the VCG cycle count, but only for the flow observer.
                CurrentVCGCycle = 0;
            }

            GrainMeasurementAggregator.Reset(args.Observer, GrainGageDataType.Plot);

            Log.StartingPlot(Logger, CurrentPlot, args.Observer);
            
            return ValueTask.CompletedTask;
        }
        
        protected virtual ValueTask OnVCGSubCycleComplete(VCGCycleEventArgs args)
        {
            // A sub-cycle that completes without a recorded start is counted as sub-cycle 1, so
            // the logs never report sub-cycle 0 as completed.
            if(CurrentSubCycle == 0)
            {
                CurrentSubCycle++;
            }

            Log.CompletedSubCycle(Logger, CurrentPlot, CurrentCycle, CurrentSubCycle, args.Observer, args.IsFlush);

            return ValueTask.CompletedTask;
        }
        
        protected virtual ValueTask OnVCGSubCycleStart(VCGCycleEventArgs args)
        {
            CurrentSubCycle++;
            Log.StartingSubCycle(Logger, CurrentPlot, CurrentCycle, CurrentSubCycle, args.Observer, args.IsFlush);
            return ValueTask.CompletedTask;
        }

        protected void RaiseCommandInitializationComplete(object sender, EventArgs args)
        {
            CommandInitializationComplete?.Invoke(sender, args);
        }

        /// <summary>
        /// Notifies listeners when the grain gage type setting is changed for the VCG and
        /// updates the actuator names on the VCG, if they exist.
        /// </summary>
        /// <param name="args">Grain gage type changed event data.</param>
        protected override async ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs args)
        {
            if (VcgCommands != null)
            {
                // Only a real change of the grain gage type renames actuators. Setting the same
                // value still reaches the base handler, but nothing here reacts to it.
                if (Equals(args.Property, VcgCommands.SystemSettings.GrainGageType))
                {
                    if (!Equals(args.NewValue, args.OldValue))
                    {
                        //GrainGageType changed for the VCG, need rename the actuators if we have any
                        var e = args.ToTypedArgs<GrainGageType>();
                        Log.UpdatingActuatorNames(Logger, e.OldValue, e.NewValue);
                        //these are the legacy modules, should only have one of these but we loop to be safe
                        foreach (var grainGageType in DeviceModules.OfType<IGrainGageTypeMonitor>())
                        {
                            grainGageType.OnGrainGageTypeChanged(this, e);
                        }
                        
                        foreach (var module in VcgCommands.OfType<IGrainGageTypeMonitor>())
                        {
                            module.OnGrainGageTypeChanged(this, e);
                        }

                        //Invalidate the actuator names stored on the VCG so if the user enters and closes the Actuator window
                        //then the alarm names are refreshed, since they don't have access to the VCG gates from the host
                        await VcgCommands.ActuatorCommands.InvalidateActuatorNames().ConfigureAwait(false);

                        await RaiseGrainGageTypeChanged(e).ConfigureAwait(false);
                    }
                }
            }
            // The base notification runs after the actuator updates, so listeners see the renamed
            // modules.
            await base.RaiseDevicePropertyChanged(args).ConfigureAwait(false);
        }

        protected virtual void RaiseGleanStart() => GleanStarted?.Invoke(this, EventArgs.Empty);

        protected virtual void RaiseGleanStopped() => GleanStopped?.Invoke(this, EventArgs.Empty);

        protected virtual async ValueTask RaiseGrainGageTypeChanged(DevicePropertyChangedEventArgs<GrainGageType> e)
        {
            await GrainGageTypeChanged.InvokeAsync(this, e).ConfigureAwait(false);
        }

        protected virtual async ValueTask RaiseTared()
        {
            await Tared.InvokeAsync(this).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Terminates and recreates the current connection (Can Port).
        /// </summary>
        protected virtual async Task Reconnect()
        {
            Log.AttemptingReconnectionToCanPort(Logger);

            string originalPortName = null;
            // Only a serial CAN port has a port name to wait for and reuse. For other port types
            // the name stays null and the port is left in place here.
            if (CanPortImplementation is SerialCanPort { ConnectedPortName: { } first })
            {
                originalPortName = first;
                await WaitForCOMPort(first).ConfigureAwait(false);
                Log.ReconnectingToPort(Logger, first);
                if (CanPortImplementation != null)
                {
                    await CanPortImplementation.DisposeAsync().ConfigureAwait(false);
                    CanPortImplementation = null;
                }
            }

            try
            {
                // The last heartbeat is captured before the port is recreated, so the wait after
                // reconnecting can recognise a heartbeat that arrives afterwards.
                var lastHeartbeatBeforeReconnect = VcgCommands.Heartbeat.LastHeartBeat;
                
                try
                {
                    Log.RecreatingCommandProcessor(Logger);
                    await CreateAndEnableCommandProcessor(originalPortName).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.FirstReenableAttemptFailed(Logger, e);
                    // The partly created port is released before retrying so that the retry can
                    // open the same port again.
                    if (CanPortImplementation != null)
                    {
                        await CanPortImplementation.DisposeAsync().ConfigureAwait(false);
                        CanPortImplementation = null;
                    }
                    //if something went wrong with initialization, give FTDI a chance to recover
                    var didFind = await WaitForCOMPort(originalPortName).ConfigureAwait(false);
                    // If the port did not reappear, a short fixed pause is added before the single
                    // retry. A second failure is not caught here and falls through to the outer
                    // handler.
                    if (!didFind)
                    {
                        Log.FtdiPortNotAvailable(Logger);
                        await Task.Delay(600).ConfigureAwait(false);
                    }

                    Log.ReAttemptingCanPortReconnection(Logger);
                    await CreateAndEnableCommandProcessor(originalPortName).ConfigureAwait(false);
                }

                Log.RecreatedCommandProcessorValidatingFirmware(Logger);

                await ValidateFirmwareVersions().ConfigureAwait(false);
                
                await WaitForOperationalHeartbeat(lastHeartbeatBeforeReconnect).ConfigureAwait(false);

                // Enabled state follows the new command processor, and it is false when none was
                // created.
                IsEnabled = CommandProcessor?.IsEnabled ?? false;
                if (IsEnabled)
                {
                    Log.SuccessfullyReconnectedToCan(Logger);
                    await RaiseDeviceEnabled(new(this, true)).ConfigureAwait(false);
                }
                else
                {
                    Log.ReconnectionAttemptFailed(Logger);
                }
            }
            catch (Exception ex)
            {
                // The user can end up here if the firmware backup/restore process fails.
                // If they do, notify them of the failure to reconnect

                Log.FailedToAutomaticallyReconnect(Logger, ex);
                // Any failure during reconnection ends in a disabled event instead of an exception
                // propagating to the caller.
                await RaiseDeviceDisabled(new DisabledEventArgs(this, DeviceResource.UnableToRestoreConnection, true, false, ex)).ConfigureAwait(false);
            }
        }

        protected override async Task RefreshSettingsCore()
        {
            await base.RefreshSettingsCore().ConfigureAwait(false);
            // Shadow settings are compared only after the base refresh has loaded the current
            // gateway settings.
            await InvalidateShadowSettings().ConfigureAwait(false);
        }

        /// <summary>
        /// Stop and removes all the actuator modules from the module manager.
        /// </summary>
        protected async Task RemoveActuatorModules()
        {
            ImmutableDictionary<byte, VCGHardwareModule> modules = ImmutableDictionary<byte, VCGHardwareModule>.Empty;
            // The dictionary is swapped to empty atomically and the old contents are captured, so
            // each module is removed and disposed exactly once even if this is called
            // concurrently.
            ImmutableInterlocked.Update(ref _actuatorModules, l =>
            {
                modules = l;
                return l.Clear();
            });
            foreach (var module in modules.Values)
            {
                RemoveModule(module);
                // A failure while disposing one module is logged and does not stop the remaining
                // modules from being removed.
                try
                {
                    await module.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.ErrorDisposingActuatorModule(Logger, e);
                }
            }
        }

        protected override void RemoveModule(IDeviceModule deviceModule)
        {
            (deviceModule as VCGModule)?.UnregisterCommands();
            base.RemoveModule(deviceModule);
        }

        protected override async Task SaveSettingsCore()
        {
            // Without a CAN port, settings are stored to the temp file and later reconciled by
            // InvalidateShadowSettings.
            if (CanPortImplementation is not null)
            {
                await base.SaveSettingsCore().ConfigureAwait(false);
                // The settings registered on the device itself are saved after its modules'.
                await SaveSettings(this, CommandProcessor, Logger, NotifyWarningOccurred).ConfigureAwait(false);
            }
            else
            {
                PersistSettings();
            }
        }

        protected virtual async Task ValidateFirmwareVersions()
        {
            try
            {
                foreach (var installer in FirmwareInstallers)
                {
                    // Installers are checked in order, and the first one that needs an update
                    // stops the loop. The device is then disabled and enabling fails.
                    await installer.ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule>.Empty, ModulePingTimeout)
                        .ConfigureAwait(false);
                }
            }
            catch (FirmwareUpdateRequiredException ex)
            {
                Log.LogFirmwareUpdateRequired(Logger, ex);
                await DisableOnFirmwareUpdate().ConfigureAwait(false);
                throw new DeviceEnableException(ex.Message, ex);
            }
        }

        protected virtual async Task ValidateModules()
        {
            // Activate any modules that were already in boot loader mode or check the current node state
            try
            {
                // Don't fail if the broadcast fails - this only uses standard build number messages which doesn't apply
                // to legacy GrainGage modules.
                try
                {
                    // Legacy modules do not answer standard build number messages, so a failed
                    // broadcast is only logged.
                    await VCG.BroadcastLegacyBuildNumberRequest(CommandProcessor.CanPort).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.LegacyBroadcastDetectionFailed(Logger, e);
                }

                // Modules left in boot loader mode get their firmware checked first, so they can
                // be activated before the DSP reset.
                bool wasInBootLoader = DeviceModules.OfType<VCGHardwareModule>().Any(m => m.IsInBootLoader);
                if (wasInBootLoader)
                {
                    Log.PerformingPreliminaryFirmwareValidation(Logger);
                    await InvalidateCommunicatingModules().ConfigureAwait(false);
                    await ValidateFirmwareVersions().ConfigureAwait(false);
                }
                
                // If the module ended up in boot loader state after validating firmware, or we detect the host
                // is sitting in the dsp "booted up - set master mode" state, issue an sdo attempt to ensure gateway is out of this state
                try
                {
                    // The reset is marked to fail silently, so a failed SDO does not prompt the
                    // user; any exception is only logged.
                    DspModule.ResetNode.FailSilently = true;
                    Log.SendingResetToDspModule(Logger);
                    await DspModule.ResetNode.ResetViaSdo().ConfigureAwait(false);
                }
                catch(Exception ex)
                {
                    Log.DspResetFailed(Logger, ex);
                }

                // Communicating modules are queried again after the reset, so the node state
                // logged below reflects the post-reset gateway.
                await InvalidateCommunicatingModules().ConfigureAwait(false);
                
                Log.DetectedGatewayNodeState(Logger, NodeState);
                
                
                // Check the firmware version and warn the user if it needs to be updated
                if (!SkipFirmwareValidation)
                {
                    await ValidateFirmwareVersions().ConfigureAwait(false);
                }
                else
                {
                    Log.SkippingFirmwareValidation(Logger);
                }
                
                // A node that is not operational must show a heartbeat, or enabling fails.
                if(!NodeState.IsOperational())
                {
                    var found = await VcgCommands.Heartbeat.AwaitNext(NodeState.Operational).ConfigureAwait(false);

                    if (!found)
                    {
                        throw new DeviceEnableException(Resources.VCGDevice_ValidateModules_Failed_to_detect_VCG_heartbeat__Ensure_the_GrainGage_firmware_is_up_to_date_and_the_CAN_cables_are_properly_connected_);
                    }
                }
            }
            catch (FirmwareUpdateRequiredException ex)
            {
                throw new DeviceEnableException(Resources.VCGDevice_ValidateModules_Firmware_update_required_, ex);
            }
        }

        /// <summary>
        /// Return the device property associated with the tare type.
        /// </summary>
        /// <param name="type">The type of tare the property is associated with.</param>
        /// <returns>
        /// The weight data source for weight tare; otherwise null.
        /// </returns>
        internal virtual IDeviceProperty GetTareDeviceProperty(TareType type)
        {
            return type switch
            {
                TareType.Weight => WeightDataSource,
                _ => null
            };
        }

        /// <summary>
        /// Notify the host that we need to handle a command failure.  This is used to get the user to make
        /// a decision if they'd like to continue logging and/or retry the command in case it was
        /// a legit failure.
        /// </summary>
        /// <param name="cmd">The command that failed.</param>
        /// <returns>The error event data holding the user's decision (retry, ignore or abort).</returns>
        internal virtual Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand cmd)
        {
            var msg = string.Format(DeviceResource.VCGDevice_NotifyCommandFailed_Format, cmd.Name, cmd.Exception?.Message);
            var exception = new DeviceCommandException(msg, cmd.Exception);
            // An override on the command decides whether retry is offered, otherwise retry is
            // offered only while the processor is enabled. The override is consumed here and
            // applies to this one failure only.
            var e = new ErrorEventArgs(msg, exception) { CanRetry = cmd.OverrideCanRetry ?? CommandProcessor?.IsEnabled == true };
            cmd.OverrideCanRetry = null;
            
            // A command marked to fail silently is ignored without asking the user.
            if (cmd.FailSilently)
            {
                Log.SilentlyFailingCommand(Logger, cmd.PendingCommandName);
                e.Ignore = true;
            }
            else
            {
                // The user is only asked while the device is enabled. Otherwise the event is
                // returned with no decision set.
                if (IsEnabled)
                {
                    RaiseErrorOccurred(e);
                }
                else
                {
                    //use system messages to log to file again using typical formats
                    Log.DeviceNotEnabledForFailedCommand(Logger, cmd.PendingCommandName);
                }
            }
            
            if(!(e.Ignore || e.Retry || e.Abort) && IsEnabled)
            {
                Log.NoDecisionOnCommandFailure(Logger);
            }

            return Task.FromResult(e);
        }

        /// <summary>
        /// Notify the user of an error the device object is handling internally
        /// </summary>
        /// <param name="args">The error event arguments, typically the Exception property should be populated.</param>
        internal void NotifyErrorOccurred(ErrorEventArgs args)
        {
            RaiseErrorOccurred(args);
        }

        /// <summary>
        /// Clears any open warning flags.  Called at the end of every tare level detect check to ensure
        /// warnings can show again for each tare type.
        /// </summary>
        internal void OnTareCheckComplete()
        {
            _tareWarningDebounce
                .ToList().ForEach(d => d.Value.ResetPlotCounter());
        }

        /// <summary>
        /// Sets the owned property warning flag to true/false if appropriate.
        /// Additional arguments must be specified for delegate to call. Delegate raised only
        /// if warning is true AND warning not already set.
        /// </summary>
        /// <param name="type">The type of level detect tare.</param>
        /// <param name="warning">The value to set the owned warning flag to, and indicator if the delegate should be notified.</param>
        /// <param name="tareValue">The amount of tare the device thinks the gateway has.</param>
        /// <param name="plotCounter">The current plot after which a warning may be registered.</param>
        /// <param name="isMaxTare">Is the tare over the max limit, or did the error event not specify values.</param>
        internal void SetTareWarningFlag(TareType type, bool warning, double tareValue, bool isMaxTare, int? plotCounter = null)
        {
            // A warning tagged with a plot other than the current one is dropped.
            if (plotCounter.Map(p => p != CurrentPlot) == true)
            {
                Log.IgnoringTareWarning(Logger, type, plotCounter, CurrentPlot);
                return;
            }
            
            // When no plot is given, a warning uses -1 and a cleared state uses 0 as the debounce
            // counter.
            var counterValue = plotCounter ??
                (warning ? -1 : 0);

            //don't warn for level detect more than once per plot, even if duplicated
            var existingCounter = _tareWarningDebounce
                .GetOrAdd(type, _ => new TareWarningDebounce());
            // The debounce allows one warning per tare type per plot. OnTareCheckComplete resets
            // it.
            var showEvent = existingCounter.ShowWarning(counterValue);

            if (warning && showEvent) // out of tare
            {
                // Level detect warnings have no associated property, so they show a plain message
                // and skip the tare event.
                if (type == TareType.LevelDetect)
                {
                    Log.LevelDetectsOutOfTare(Logger);
                    
                    var message = Resources.VCGDevice_SetTareWarningFlag_Level_detect_sensor_is_out_of_tare_;
                    RaiseWarningOccurred(new(message, DeviceResource.TareWarning, WarningCodes.TareWarning));
                    
                    return;
                }
                
                var property = GetTareDeviceProperty(type);
                // Tare types without a mapped property, currently everything except weight, are
                // only logged.
                if(property == null)
                {
                    Log.TareWarningNotHandled(Logger, type, tareValue);
                    return;
                }

                Log.TareWarning(Logger, type, tareValue);
                
                var eventArgs = new TareWarningEventArgs(tareValue, property, string.Empty) { IsMaxTare = isMaxTare };
                
                
                var overloadedStringTareValue =
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(eventArgs.DeviceProperty.Formatter,
                    eventArgs.DeviceProperty.DevicePropertyUnits, eventArgs.TareValue);

                // A max tare value is shown with a greater-than prefix, because the actual value
                // exceeds what is reported.
                if(eventArgs.IsMaxTare)
                {
                    overloadedStringTareValue = $"{DeviceResource.GreaterThan} {overloadedStringTareValue}";
                }
                
                var unitShort =
                    DevicePropertyFormatter.ConvertToDisplayUnitsShort(eventArgs.DeviceProperty.DevicePropertyUnits);
                
                var tareWarningMessage =
                    string.Format(CultureInfo.CurrentCulture, DeviceResource.TareWarning_OutOfTareFormatMessage,
                                  eventArgs.DeviceProperty.DisplayName,
                                  overloadedStringTareValue, unitShort);
                
                RaiseWarningOccurred(
                    new(tareWarningMessage, $"{DeviceResource.TareWarning} ({Name})",
                        WarningCodes.TareWarning));

                RaiseTareWarning(eventArgs);
            }
            else
            {
                if (warning)
                {
                    Log.TareWarningRaisedPreviously(Logger, type, tareValue);
                }
            }
        }
        
        /// <summary>
        /// Builds the counter value the gateway reports for a given data type, so callers can wait
        /// for a matching sync message. Any data type other than SubCycle, Plot or Cycle throws.
        /// </summary>
        private static int GetSyncValueToAwait(GrainGageDataType type, int expectedCounter, int currentPlot, int currentVcgCycle)
        {
            var valueToAwait = type switch
            {
                GrainGageDataType.SubCycle => expectedCounter,
                GrainGageDataType.Plot => ((byte)currentPlot << 8) + expectedCounter,
                GrainGageDataType.Cycle => (((byte)currentPlot).GetLowNibble() << 12)
                                           + (((byte)currentVcgCycle).GetLowNibble() << 8)
                                           + expectedCounter,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
            return valueToAwait;
        }
    }
}
