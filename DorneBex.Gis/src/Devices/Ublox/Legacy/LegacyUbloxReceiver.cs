/*
 * Drives a u-blox GNSS receiver through the base receiver's command channel: it detects the device
 * by polling its port configuration, registers its configuration set, polls engine settings on
 * demand and writes changes to the device. Detection sends one poll and waits briefly for a reply
 * or acknowledgement. On failure it calls itself again, up to a retry limit tracked in a field.
 * The poll methods and SendCommand share a locked command cache. SendCommand resets that cache to
 * each configure command it sees, so a cached poll is reused only until another configure command
 * goes out. Save sends the device save command only when some command was sent or the cache is
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Core;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Injectable(InjectAs.Transient)]
public class LegacyUbloxReceiver(ILoggerFactory loggerFactory) : GnssReceiver(loggerFactory)
{
    /// <summary>
    /// Counts failed detection passes on this instance. It is compared with the per-call limit in
    /// OnDetectionStart and is not reset there.
    /// </summary>
    int _attempt;
    /// <summary>
    /// Holds the most recent configure or poll command. Every access is locked on the list itself,
    /// because sends and polls can run on different threads.
    /// </summary>
    private readonly List<ConfigureUbloxCommand> _commandCache = new List<ConfigureUbloxCommand>();

    /// <summary>
    /// Port ID reported by the detection poll; it is set only when detection succeeds.
    /// </summary>
    public byte? ActivePortId { get; internal set; }
    public override string ReceiverName => Resources.InternalGNSS;

    /// <summary>
    /// Requests the receiver send the cached or a refreshed Nav Settings.
    /// </summary>
    public Task<PollNavigationEngineSettingsCommand> RetrieveEngineSettings()
    {
        // Creates and sends a new poll only when no command of this type is in the cache;
        // otherwise the cached command is returned without contacting the device.
        return InvalidateCommand(() =>
            new PollNavigationEngineSettingsCommand(LoggerFactory.CreateLogger<PollNavigationEngineSettingsCommand>()));
    }

    /// <summary>
    /// Requests the receiver send the cached or a refreshed GNSS System Configuration.
    /// </summary>
    public Task<PollGnssSystemConfigurationCommand> RetrieveGnssConstellations()
    {
        return InvalidateCommand(() =>
            new PollGnssSystemConfigurationCommand(LoggerFactory.CreateLogger<PollGnssSystemConfigurationCommand>()));
    }

    /// <summary>
    /// Requests the receiver send the cached or a refreshed SBAS Configuration.
    /// </summary>
    public Task<PollSbasCommand> RetrieveSbasConfigurations()
    {
        return InvalidateCommand(() =>
            new PollSbasCommand(LoggerFactory.CreateLogger<PollSbasCommand>()));
    }

    /// <summary>
    /// The base settings are saved first. A failure of the device save is logged and swallowed, so
    /// callers never see it.
    /// </summary>
    public override async Task Save(ISettingStore storage)
    {
        await base.Save(storage).ConfigureAwait(false);

        // SaveCommandsSent comes from the base class. A non-empty cache means at least one
        // configure or poll command was sent through SendCommand.
        if (SaveCommandsSent > 0 || _commandCache.Count > 0)
        {
            var command = new SaveConfigCommand(LoggerFactory.CreateLogger<SaveConfigCommand>());
            try
            {
                await SendCommand(command).ConfigureAwait(false);
                Logger.LogInformation("Saved complete on U-Blox Receiver");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to complete save on U-Blox Receiver");
            }

        }
        else
        {
            Logger.LogWarning("Save called on U-Blox but no configurations appear to have been changed.");
        }
    }

    public override Task<DeviceCommandResult> SendCommand(ReceiverCommand command)
    {
        // Each configure command replaces the whole cache, so it holds one entry at a time.
        // Example: after RetrieveSbasConfigurations the cache holds only the SBAS poll, and a
        // later RetrieveEngineSettings call sends a fresh poll.
        if (command is ConfigureUbloxCommand cfgCommand)
        {
            lock (_commandCache)
            {
                _commandCache.Clear();
                _commandCache.Add(cfgCommand);
            }
        }
        return base.SendCommand(command);
    }

    protected override Task<bool> OnDetectionCompleted()
    {
        if (DetectionSuccessful)
        {
            // Configurations are registered only after a successful detection. The returned flag
            // is the same value checked here.
            RegisterConfigurations();
        }

        return Task.FromResult(DetectionSuccessful);
    }

    protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
    {
        // Sets how many retries may follow the first pass. With no hint the limit is 0: the pass
        // with _attempt 0 retries and the pass with _attempt 1 stops, giving two passes. A
        // matching hint raises the limit to 1, giving three passes.
        var attempts = 0;
        if (DetectionHint != null)
        {
            if (DetectionHint.Contains("ublox") || DetectionHint.Contains("com5"))
            {
                // If we got a hint that it's ublox detection, allow many more attempts.
                Logger.LogInformation(
                    "Detecting u-blox with detection hint: {Hint}. Allowing for additional attempts",
                    DetectionHint);
                attempts = 1;
            }
        }

        // The device gets 600 ms to answer. The wait below allows 650 ms, so the command's own
        // timeout can end first.
        var detectCommand = new PollPortConfigCommand(LoggerFactory.CreateLogger<PollPortConfigCommand>())
        {
            Timeout = TimeSpan.FromMilliseconds(600)
        };

        var commandIsDone = false;
        // Runs the send on the thread pool so this method can stop waiting on the reply while the
        // send may still be blocked.
        var commandExecution = Task.Run(() =>
            SendCommand(detectCommand));

        var canDoInitialAttempt = false;
        try
        {
            await detectCommand.CommandReplied.WithTimeout(TimeSpan.FromMilliseconds(650))
                .ConfigureAwait(false);
            commandIsDone = detectCommand.CommandReplied.Status == TaskStatus.RanToCompletion;
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "Failed to detect u-blox");
        }

        // Either a completed reply or a positive acknowledgement counts as detection.
        if (commandIsDone || (detectCommand.Acknowledged != null && detectCommand.Acknowledged.Value))
        {
            // Command has been sent by the receiver was detected
            ActivePortId = detectCommand.PortID;
            DetectionSuccessful = true;
            Logger.LogInformation("Detected ublox receiver");
            SignalDetectionResponseReceived();
            return;
        }

        if (_attempt > attempts)
        {
            return;
        }

        _attempt++;
        // COM5 and COM6 always get another pass. On other serial ports the retry is dropped when
        // no detection data arrived and GetTimeoutOffset is positive.
        if (dataProvider is ISerialGnssDataProvider serialPortGnssDataProvider)
        {
            if (string.Equals(serialPortGnssDataProvider.PortName, "COM5") ||
                string.Equals(serialPortGnssDataProvider.PortName, "COM6"))
            {
                // The first attempt is inconclusive. Sometimes the first attempt can detect a wrong baud rate when the port has just been opened and the serial port comes alive
                Logger.LogInformation(
                    "Attempting detection for u-blox receiver again on {PortName}", serialPortGnssDataProvider.PortName);
            }
            else if (TotalDetectionDataReceived == 0 && GetTimeoutOffset() > TimeSpan.Zero)
            {
                // Nothing was received on the port, so another attempt is skipped
                Logger.LogWarning(
                    "No data was received on the serial port so a 2nd attempt will be skipped to speed up detection");
                return;
            }
        }

        // At most 1 s more is spent on the send, and only while the base error count is below 4;
        // otherwise canDoInitialAttempt stays false.
        if (ErrorCount < 4)
        {
            try
            {
                await commandExecution.WithTimeout(TimeSpan.FromSeconds(1))
                    .ConfigureAwait(false);
                canDoInitialAttempt = true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Detection for u-blox never completed");
            }
        }
        // Not detected
        Logger.LogWarning("First attempt failed in detecting UBLOX data");
        // A send that did not finish in time is handed to SafeFireAndForget, which lets it run on
        // without being awaited so detection can continue.
        if (!canDoInitialAttempt)
        {
            // Command Execution seems to have blocked for too long. Given that a detection attempt was already
            // failed, lets give up on this command since other receivers need to be detected. A situation could arise 
            // where a Ublox receiver was connected for the first time and the command caused it to stall. Other receivers
            // wouldn't be detected.
            commandExecution.SafeFireAndForget();
        }

        // Recursion does the retry. Each pass sends a new poll and makes the same attempt-limit
        // check.
        await OnDetectionStart(dataProvider).ConfigureAwait(false);
    }

    protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
    {
        // Returns false for every event, whatever its data.
        return false;
    }

    /// <summary>
    /// The cache is checked and filled under one lock, so two concurrent calls for the same type
    /// never both create a command. The send itself happens outside the lock.
    /// </summary>
    private async Task<T> InvalidateCommand<T>(Func<T> factory) where T : ConfigureUbloxCommand
    {
        var commandSent = false;
        T command;
        lock (_commandCache)
        {
            command = _commandCache.OfType<T>().FirstOrDefault();
            if (command == null)
            {
                command = factory();
                commandSent = true;
                _commandCache.Add(command);
            }
        }

        if (commandSent)
        {
            try
            {
                // SendCommand puts this command back into the cache after clearing it, so on
                // success it becomes the only cached entry.
                await SendCommand(command);
            }
            catch
            {
                lock (_commandCache)
                {
                    // A failed send removes the command, so the next call builds and sends a fresh
                    // one instead of returning a command that never reached the device.
                    _commandCache.Remove(command);
                }
                throw;
            }
        }

        return command;
    }

    private void RegisterConfigurations()
    {
        // Registration runs only when nothing is registered yet, so repeated successful detections
        // do not add duplicates. Both groups are registered before the configurations that refer
        // to their keys.
        if (Configurations == null || TotalConfigurations == 0)
        {
            // Register configuration groups
            this.RegisterGroup(UbloxConfigurationKeys.NmeaLoggingGroupKey, Resources.NMEALoggingConfigGroup);
            this.RegisterGroup(UbloxConfigurationKeys.AdvancedGroupKey, Resources.AdvancedConfigGroup);

            // Register configurations
            this.Register(new EnvironmentConfiguration(LoggerFactory));
            this.Register(new NmeaMessageConfiguration(LoggerFactory), UbloxConfigurationKeys.NmeaLoggingGroupKey);
            this.Register(new NmeaTalkerConfiguration(LoggerFactory), UbloxConfigurationKeys.NmeaLoggingGroupKey);
            this.Register(new UpdateRateConfiguration(LoggerFactory));
            this.Register(new ElevationMaskAngleConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new SbasConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new SbasUsageConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new StaticHoldThresholdConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ConstellationConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ResetReceiverConfiguration(LoggerFactory), UbloxConfigurationKeys.AdvancedGroupKey);
        }
    }
}
