using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

public abstract partial class VCGDevice : PlotCollector, IVCGDevice, IFirmwareInstallable, IScriptedDevice, IActuatorProvider, IHmCanModule, ICanTransportPreferenceConfigurable
{
    #region Nested Types

    /// <summary>
    /// Helper class to debounce tare warnings so that we don't spam the user with the same warning over and over.
    /// </summary>
    private sealed class TareWarningDebounce
    {
        #region Fields

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// The last plot counter we saw a tare warning for.
        /// </summary>
        private int _plotCounter = -1;

        /// <summary>
        /// Have sent any warning for this tare type since being 0 or being cleared?
        /// </summary>
        private bool _hasSeenDiagnostic;

        #endregion

        #region Public Methods

        /// <summary>
        /// Check if we should show a tare warning.
        /// </summary>
        /// <param name="plotCounter">The value of the plot counter when the warning happened.</param>
        /// <returns><c>true</c> if the warning should be shown, <c>false</c> if it should be skipped.</returns>
        public bool ShowWarning(int plotCounter)
        {
            // State starts at -1, so the first non-negative counter always differs from it and is
            // shown.
            lock (_lock)
            {
                // if we have reset the plot counter, then show the warning
                if (plotCounter < 0)
                {
                    // A negative counter is stored so that a later non-negative counter, including
                    // 0, never matches it and is shown.
                    _plotCounter = plotCounter;

                    // While the counter is negative only the first warning is shown; later ones
                    // stay hidden until ResetDiagnostics clears the flag.
                    if (!_hasSeenDiagnostic)
                    {
                        _hasSeenDiagnostic = true;
                        return true;
                    }

                    return false;
                }

                // if we have already shown the warning, then don't show it again
                if (_plotCounter == plotCounter)
                {
                    // The same counter value repeated means the same warning, e.g. 5 then 5 shows
                    // once.
                    return false;
                }

                // if we are now reporting 0%, show the warning again and lock it in
                if (plotCounter == 0)
                {
                    // Reaching 0 sets the flag, so a later negative counter will not show a
                    // warning until ResetDiagnostics is called.
                    _hasSeenDiagnostic = true;
                }

                // store the plot counter and show the warning
                _plotCounter = plotCounter;
                return true;
            }
        }

        /// <summary>
        /// Reset the plot counter.
        /// </summary>
        public void ResetPlotCounter()
        {
            // Only the counter is cleared; the diagnostic flag is kept, so negative counters stay
            // hidden after this call.
            lock (_lock)
            {
                // reset the plot counter so that we will show the next warning
                _plotCounter = -1;
            }
        }

        /// <summary>
        /// Reset the diagnostic state.
        /// </summary>
        public void ResetDiagnostics()
        {
            lock (_lock)
            {
                _hasSeenDiagnostic = false;
            }
        }

        #endregion
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Refresh all the settings on the device.
    /// </summary>
    /// <param name="module">The module whose settings should be refreshed.</param>
    /// <param name="commandProcessor">The VCG command processor</param>
    /// <param name="logger">The settings logger.</param>
    /// <param name="warningAction">The action to take when a warning is raised.</param>
    /// <param name="resetAction">The action to take if the device is not responding.</param>
    /// <param name="isRetry">Whether this attempt is a retry attempt.</param>
    /// <returns>A task.</returns>
    public static async Task RefreshSettings(DeviceModule module, IVCGCommandProcessor? commandProcessor, ILogger logger, Action<WarningEventArgs>? warningAction = null, Func<DeviceModule, Task>? resetAction = null, bool isRetry = false)
    {
        // A null processor also fails this pattern and ends the refresh with only a warning.
        if (commandProcessor is not { IsEnabled: true })
        {
            logger.LogWarning("Command processor is not enabled to refresh settings");
            return;
        }

        if (!module.IsEnabled)
        {
            logger.LogWarning("{Module} is not enabled so settings will not be refreshed", module.ModuleName);
            return;
        }

        logger.LogDebug("Refreshing {Module} settings", module.ModuleName);

        var swRefreshSettings = Stopwatch.StartNew();

        var coercedSettings = new List<IDevicePropertySetting>();
        var settingCounter = 0;
        var commandFailures = 0;
        var largeWaitCount = 0;

        foreach (var property in module.RegisteredProperties)
        {
            if (property is IDevicePropertySetting setting)
            {
                settingCounter++;

                // if this attempt to get the property fails, count the failure
                if (!await RefreshProperty(setting, warningAction).ConfigureAwait(false))
                {
                    // The count holds consecutive failures only, since any success sets it back to
                    // 0; the fourth failure in a row throws.
                    if (++commandFailures > 3)
                    {
                        throw new DeviceEnableException(Resources.VCGDevice_RefreshSettings_Too_many_command_failures_to_maintain_connection);
                    }
                }
                else
                {
                    // A success clears the run of failures, so scattered failures never end the
                    // refresh.
                    commandFailures = 0;
                }

                // handle coerced settings
                if (setting.Coerced)
                {
                    coercedSettings.Add(setting);
                    // Coerced settings are kept and written back only after every property has
                    // been read.
                    logger.LogInformation("{Setting} was coerced to {Value} {Units} (raw value: {RawValue})", setting.Name, setting.DisplayValue, setting.DisplayUnits, setting.RawValue);
                }

                // since refreshing properties could take a while, make sure we are still enabled before continuing
                if (!commandProcessor.IsEnabled || !module.IsEnabled)
                {
                    // Returning here skips the write-back of coerced settings, so nothing is saved
                    // to a device that went away.
                    logger.LogError("Aborting setting refresh because device is not enabled");
                    return;
                }
            }
            else
            {
                // Timing uses the shared stopwatch, so each property read is measured as the
                // difference between two readings.
                var getSdoStart = swRefreshSettings.Elapsed;

                // if this attempt to get the property fails, count the failure
                if (!await RefreshProperty(property, warningAction).ConfigureAwait(false))
                {
                    if (++commandFailures > 3)
                    {
                        throw new DeviceEnableException(Resources.VCGDevice_RefreshSettings_Too_many_command_failures_to_maintain_connection);
                    }
                }
                else
                {
                    commandFailures = 0;
                }

                var swSdoElapsed = (swRefreshSettings.Elapsed - getSdoStart);
                // A reset needs four reads over 300 ms each; they do not have to be in a row.
                // Retries never reset again, so a module can be reset at most once per call.
                if (!isRetry && swSdoElapsed.TotalMilliseconds > 300 && ++largeWaitCount >= 4 && resetAction != null)
                {
                    logger.LogInformation("Resetting module {Module} because SDOs are taking too long to complete.", module.ModuleName);
                    await resetAction(module).ConfigureAwait(false);
                    // The retry restarts from the first property with fresh counters. Its coerced
                    // settings are saved by the retry, and this call returns so they are not saved
                    // twice.
                    await RefreshSettings(module, commandProcessor, logger, warningAction, resetAction, true).ConfigureAwait(false);
                    return;
                }

                // increment setting counter for benchmark timing
                settingCounter++;

                // A non-setting property cannot be saved back, so a coerced value is only
                // reported.
                if (property is DeviceProperty dp && dp.Coerced)
                {
                    var message = $"{dp.Name} has a coerced value ({dp.Value} from {dp.RawValue}), but it is not a setting. Does the firmware have a bad default?";
                    logger.LogError(message);
                    warningAction?.Invoke(new WarningEventArgs(message, "Invalid Property Value Retrieved"));
                }
            }
        }

        // The count covers settings and other properties alike.
        logger.LogInformation("Refreshed {SettingCount} properties in {Elapsed:N0} ms. {CoercedCount} coerced settings", settingCounter, swRefreshSettings.ElapsedMilliseconds, coercedSettings.Count);

        // after successfully retrieving all device settings, save any modified ones back to the device
        foreach (var setting in coercedSettings)
        {
            await SaveProperty(setting, warningAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Saves device settings to the device.
    /// </summary>
    /// <param name="commandProcessor">The VCG command processor</param>
    /// <param name="logger">The settings logger.</param>
    /// <param name="module">The module whose settings should be saved.</param>
    /// <param name="warningAction">The action to take when a warning is raised.</param>
    /// <returns><c>true</c> if successful, <c>false</c> if the device became disabled while saving, or <c>null</c> if the command processor was not enabled.</returns>
    public static async Task<bool?> SaveSettings(DeviceModule module, IVCGCommandProcessor? commandProcessor, ILogger logger, Action<WarningEventArgs>? warningAction = null)
    {
        // The stopwatch starts before the enabled check, so the logged time covers the whole call.
        var sw = Stopwatch.StartNew();

        if (commandProcessor is not { IsEnabled: true })
        {
            logger.LogWarning("Save settings was called but the device was not enabled");
            // Null means the processor was null or disabled, which callers can tell apart from an
            // abort partway through.
            return null;
        }

        logger.LogInformation("Saving settings");

        foreach (var setting in module.RegisteredProperties.OfType<IDevicePropertySetting>())
        {
            // don't save settings if they have the stored flag and are not coerced.
            if (setting.IsStored && !setting.Coerced)
            {
                // Stored settings are already on the device unless coercion changed the value, so
                // they are skipped.
                continue;
            }

            // This check runs before each save, so a device that goes disabled midway stops
            // further writes.
            if (!commandProcessor.IsEnabled || !module.IsEnabled)
            {
                logger.LogWarning("Aborting setting save after {Elapsed} ms because device is not enabled", sw.ElapsedMilliseconds);
                return false;
            }


            // Disabled settings are skipped before any write is attempted, not counted as a
            // failure.
            if (setting is DeviceProperty { IsEnabled: false })
            {
                logger.LogInformation("Setting '{Setting}' was disabled so it will not be saved", setting.Name);

                continue;
            }

            logger.LogInformation("Storing {Setting}", setting);
            await SaveProperty(setting, warningAction).ConfigureAwait(false);
        }

        // Runs of 1 ms or less are not logged.
        if (sw.ElapsedMilliseconds > 1)
        {
            logger.LogInformation("Save settings took {Elapsed:N0} ms", sw.ElapsedMilliseconds);
        }

        return true;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Removes and disposes all loaded actuator modules.
    /// </summary>
    /// <returns>A task.</returns>
    private async Task UnloadActuatorModules()
    {
        // remove any existing modules
        var modules = ImmutableDictionary<byte, VCGHardwareModule>.Empty;
        // The swap is atomic, so each module is taken by only one caller and disposed once even if
        // unloading runs concurrently.
        ImmutableInterlocked.Update(ref _actuatorModules, l =>
            {
                // The lambda may run again if another thread changes the field, so the last run's
                // value is the one captured.
                modules = l;
                return l.Clear();
            });

        foreach (var module in modules.Values)
        {
            // Removal comes before disposal so the module is no longer reachable while it is being
            // torn down.
            RemoveModule(module);

            try
            {
                await module.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error is logged and the loop goes on, so one failed disposal does not leave
                // the other modules loaded.
                Log.ErrorDisposingActuatorModule(Logger, ex);
            }
        }
    }

    #endregion
}
