/*
 * Implements the VCG device's CAN module discovery, cycle and plot event forwarding, diagnostics
 * resets and recovery after the USB serial link is unplugged. Device-change events drive
 * reconnection. A removal whose port check fails sets `_awaitingReconnection`, bumps
 * `_reconnectionCycle` and raises a recoverable disabled event. A later added event clears the
 * flag, waits, calls `Reconnect` and raises a non-recoverable disabled event if the device is
 * still not enabled. `WaitForCOMPort` and `WaitForOperationalHeartbeat` are bounded polling
 * helpers for that path. `InvalidateCommunicatingModules` rebuilds actuator module entries from
 * the addresses the CAN port reports as communicating.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Reactive.Threading.Tasks;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using DotNext.Threading;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.Properties;
using DotNext.Threading.Tasks;
using IronPython.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ELBELIA.Devices.VCG;

/// <summary>
///     Base class for VCG devices.
/// </summary>
public abstract partial class VCGDevice : PlotCollector, IVCGDevice
{
    private static partial class Log
    {
        /// <summary>
        /// Logging methods built by the LoggerMessage source generator. Each attribute fixes the
        /// level and template, and each template placeholder binds to the method parameter of the
        /// same name.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Sending factory reset command")]
        public static partial void SendingFactoryReset(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Retrieving plot {DataSource} data for {Range},{Row}")]
        public static partial void RetrievingPlotData(ILogger logger, string dataSource, int range, int row);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Retrieving cycle {DataSource} data for {Range},{Row}")]
        public static partial void RetrievingCycleData(ILogger logger, string dataSource, int range, int row);

        [LoggerMessage(Level = LogLevel.Information, Message = "Reconnecting after receiving serial reconnect")]
        public static partial void ReconnectingAfterSerialReconnect(ILogger logger);

        [LoggerMessage(
            Level = LogLevel.Warning,
            Message = "Device was not awaiting a reconnection when the reconnect event occurred"
        )]
        public static partial void DeviceNotAwaitingReconnection(ILogger logger);

        /// <summary>
        /// The `Exception` parameter is attached to the log entry as its exception, not formatted
        /// into the message; only `Message`, `Frame` and `Error` fill the template.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Received CAN Error '{Message}' {Frame}: {Error}")]
        public static partial void ReceivedCanError(
            ILogger logger, Exception exception, string message, CanFrame frame, CanError error
        );

        [LoggerMessage(Level = LogLevel.Debug, Message = "Command processor disabled after CAN error received")]
        public static partial void CommandProcessorDisabledAfterCanError(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "An unknown error occurred")]
        public static partial void LogException(ILogger logger, Exception ex);

        [LoggerMessage(
            Level = LogLevel.Warning, Message = "Disconnection event has already been raised previously: {Message}"
        )]
        public static partial void DisconnectionEventAlreadyRaised(ILogger logger, string message);

        [LoggerMessage(Level = LogLevel.Information, Message = "Entering glean mode")]
        public static partial void EnteringGleanMode(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Exiting glean mode")]
        public static partial void ExitingGleanMode(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{Error} is already pending a response")]
        public static partial void ErrorAlreadyPending(ILogger logger, VcgErrors error);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Handling VCG error: {Error}")]
        public static partial void HandlingVcgError(ILogger logger, VcgErrors error);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Unconfigured GrainGage type was not handled")]
        public static partial void UnconfiguredGrainGageTypeNotHandled(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Actuator module {Address:X2} is missing")]
        public static partial void ActuatorModuleMissing(ILogger logger, int address);

        [LoggerMessage(
            Level = LogLevel.Warning, Message = "Failed to detect presence of actuator module with address {Address:X2}"
        )]
        public static partial void FailedToDetectActuatorModule(ILogger logger, int address);

        [LoggerMessage(Level = LogLevel.Information, Message = "Ignoring missing actuator modules")]
        public static partial void IgnoringMissingActuatorModules(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Loading settings from temporary shadow settings file")]
        public static partial void LoadingSettingsFromTemporaryShadowFile(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "{Message}")]
        public static partial void SettingsFileNotFound(ILogger logger, string message);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Loading settings from file {Path}")]
        public static partial void LoadingSettingsFromFile(ILogger logger, string path);

        [LoggerMessage(
            Level = LogLevel.Warning, Message = "Previous shadow file may have had some invalid settings:\n{Previous}"
        )]
        public static partial void PreviousShadowFileInvalidSettings(ILogger logger, string previous);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} expected {GrainGageDataType} counter was {Counter}.")]
        public static partial void ExpectedCounterInvalid(
            ILogger logger, string vcgDevice, GrainGageDataType grainGageDataType, int counter
        );

        [LoggerMessage(
            Level = LogLevel.Information, Message = "Waiting for {GrainGageDataType} data for {Counter}.{SyncValue:X2}"
        )]
        public static partial void WaitingForGrainGageData(
            ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue
        );

        [LoggerMessage(Level = LogLevel.Warning, Message = "Observer {Observer} does not match firmware status.")]
        public static partial void ObserverDoesNotMatchFirmwareStatus(ILogger logger, int observer);

        [LoggerMessage(
            Level = LogLevel.Debug, Message = "Received last required {GrainGageDataType} {Counter} data: {Data}"
        )]
        public static partial void ReceivedLastRequiredData(
            ILogger logger, GrainGageDataType grainGageDataType, int counter, string data
        );

        [LoggerMessage(
            Level = LogLevel.Debug,
            Message = "Received {GrainGageDataType} data for {Counter}.{SyncValue:X2} after {Elapsed} ms"
        )]
        public static partial void ReceivedGrainGageData(
            ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue, double elapsed
        );

        [LoggerMessage(
            Level = LogLevel.Warning,
            Message =
                "Didn't wait very long for {GrainGageDataType} data for {Counter}.{SyncValue:X2}. Are you sure the await data is being performed at the correct time"
        )]
        public static partial void DidNotWaitLongForData(
            ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue
        );
    }

    #region CAN Module Management

    /// <summary>
    /// Re-registers every actuator module whose CAN address is in the actuator window. Each one is
    /// recorded as present, with its previous H2 diagnostics value.
    /// </summary>
    private async Task InvalidateCommunicatingModules()
    {
        // A single 500 ms pause is taken if any module is still in its boot loader, however many
        // there are. Nothing re-checks afterwards; the scan below runs regardless.
        if (GetHardwareModules().OfType<VCGHardwareModule>().Any(module => module.IsInBootLoader))
        {
            Log.DetectedModuleInBootLoaderMode(Logger);
            // If any of the modules are in boot loader still, wait a moment to see if they have exit'd boot loader
            await Task.Delay(500);
        }

        // The DSP module is actually a child of the actuator module, the DSP module just ties either nano 44 to H3 actuator module or vice versa
        var dspLowNibble = DspModule.Address.GetLowNibble();
        // The window starts at `Actuator1NodeId` offset by the DSP address's low nibble. It spans
        // that base plus seven, so eight addresses, with both ends inclusive.
        var actuatorModuleBaseAddress = VCG.Actuator1NodeId + dspLowNibble;
        var actModuleMaxAddress = actuatorModuleBaseAddress + 7;
        Log.InvalidatingCommunicatingModules(Logger);
        foreach (var address in from a in CommandProcessor.CanPort.CommunicatingAddresses
                 where a >= actuatorModuleBaseAddress && a <= actModuleMaxAddress
                 select a)
        {
            // Module ids are one-based. An address whose low nibble is 0 becomes module 1, and low
            // nibble 5 becomes module 6.
            var moduleId = address.GetLowNibble() + 1;
            await AddOrCreateActuatorHardwareModule(
                new ActuatorModuleStatus(
                    moduleId, address, ModuleStatus.Present, VcgCommands.H2Diagnostics.GetPrevious(moduleId)
                )
            ).ConfigureAwait(false);
        }
    }

    #endregion


    #region VCG Diagnostics

    /// <summary>
    /// Async void adapter for the event: the Task-returning overload of the same name runs through
    /// `args.HandleAsync`, because an async void handler cannot hand a task back to whoever raised
    /// the event.
    /// </summary>
    private async void OnVCGCycleComplete(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGCycleComplete(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    private async void OnVCGCycleStart(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGCycleStart(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    private async void OnVCGPlotComplete(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGPlotComplete(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    private async void OnVCGPlotStart(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGPlotStart(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    private async void OnVCGSubCycleComplete(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGSubCycleComplete(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    /// <summary>
    /// The base class runs first, then every tare-warning debounce entry is reset so warnings from
    /// before this point don't carry over.
    /// </summary>
    protected override async Task EnableDiagnosticsCore()
    {
        // `ToList` takes a snapshot of the debounce entries, so `ForEach` walks a copy rather than
        // the live collection.
        await base.EnableDiagnosticsCore().ConfigureAwait(false);

        //Clear pervious TareWarningDebounce
        _tareWarningDebounce.ToList().ForEach(d => d.Value.ResetDiagnostics());
    }

    /// <summary>
    /// Mirrors `EnableDiagnosticsCore`: after the base disables diagnostics, the debounce state is
    /// cleared the same way.
    /// </summary>
    protected override async Task DisableDiagnosticsCore()
    {
        await base.DisableDiagnosticsCore().ConfigureAwait(false);

        //Clear pervious TareWarningDebounce
        _tareWarningDebounce.ToList().ForEach(d => d.Value.ResetDiagnostics());
    }

    private async void OnVCGSubCycleStart(object sender, VCGCycleEventArgs args) =>
        await args.HandleAsync(async () => await OnVCGSubCycleStart(args).ConfigureAwait(false))
            .ConfigureAwait(false);

    #endregion

    #region Connection Management

    /// <summary>
    /// Incremented on each removal that starts a reconnection. The added-event path compares it
    /// before and after its reconnect to tell whether another removal happened meanwhile.
    /// </summary>
    private int _reconnectionCycle;

    /// <summary>
    /// Polls the provider's port list every 100 ms for up to 2 seconds. A null `portName` accepts
    /// any port at all; otherwise that exact name must appear. For example, a port that reappears
    /// after 350 ms is found on the fourth or fifth poll and true is returned at once.
    /// </summary>
    private async Task<bool> WaitForCOMPort(string? portName)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed.TotalSeconds < 2)
        {
            var portNames = _serialPortProvider.GetPortNames().ToList();

            if (portName == null)
            {
                if (portNames.Count > 0)
                {
                    Log.FtdiPortPresent(Logger);
                    return true;
                }
            }
            else if (portNames.Contains(portName))
            {
                Log.DetectedFtdiPort(Logger, portName);
                return true;
            }

            // Logged once per failed poll, so a port that never returns produces roughly twenty of
            // these messages before the loop ends.
            Log.WaitingForPortToReappear(Logger, portName);
            await Task.Delay(100).ConfigureAwait(false);
        }

        // After the timeout, one last check against the system port list from
        // `SerialPort.GetPortNames` decides the result.
        var ports = SerialPort.GetPortNames();
        if (!ports.Contains(portName))
        {
            Log.FailedToDetectPort(Logger, portName);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns at once if the node is operational and a heartbeat newer than
    /// `lastHeartbeatBeforeReconnect` has already arrived. Otherwise it waits up to 3 seconds for a
    /// fresh heartbeat and throws if the node is still not operational.
    /// </summary>
    private async Task WaitForOperationalHeartbeat(DateTime lastHeartbeatBeforeReconnect)
    {
        if (VcgCommands.Heartbeat.NodeState == NodeState.Operational &&
            lastHeartbeatBeforeReconnect != VcgCommands.Heartbeat.LastHeartBeat)
        {
            return;
        }

        Log.VcgNotOperational(Logger, VcgCommands.Heartbeat.NodeState, lastHeartbeatBeforeReconnect);

        var timeSinceLastHeartbeat = DateTime.Now - VcgCommands.Heartbeat.LastHeartBeat;
        var timer = Stopwatch.StartNew();
        // Keeps polling every 50 ms while the last heartbeat is over 2 seconds old or unchanged
        // since before the reconnect, capped at 3 seconds. For example, a heartbeat 0.5 s old with
        // the same timestamp as before still keeps the loop going.
        while ((timeSinceLastHeartbeat.TotalSeconds > 2 ||
                lastHeartbeatBeforeReconnect == VcgCommands.Heartbeat.LastHeartBeat) &&
               timer.Elapsed.TotalSeconds < 3)
        {
            await Task.Delay(50).ConfigureAwait(false);
            timeSinceLastHeartbeat = DateTime.Now - VcgCommands.Heartbeat.LastHeartBeat;
        }

        // Only the node state decides the outcome here. A timed-out wait passes if the state reads
        // operational, and a fresh heartbeat fails if it doesn't.
        if (VcgCommands.Heartbeat.NodeState != NodeState.Operational)
        {
            throw new DeviceEnableException("Cannot automatically reconnect. The DSP module requires re-initialization.");
        }
    }

    private void LogDeviceChange(object? sender, DeviceChangedEventArgs e)
    {
        // The sender's type name falls back to an empty string when the sender is null.
        Log.ReceivedDeviceChange(
            Logger, e.DeviceRemoved, e.DeviceAdded, sender?.GetType().Name ?? string.Empty,
            e.Sender?.ToString()
        );
    }

    /// <summary>
    /// Async void device-change handler; the work runs inside `e.HandleAsync`. Removals and
    /// additions are treated as a pair, tied together by `_awaitingReconnection`.
    /// </summary>
    private async void WhenDeviceChanges(object? sender, DeviceChangedEventArgs e) =>
        await e.HandleAsync(
            async () =>
            {
                if (e.DeviceRemoved)
                {
                    // A second removal while a reconnection is already pending does nothing, so
                    // the disabled event is raised only once per unplug.
                    if (_awaitingReconnection)
                    {
                        Log.AlreadyAttemptingReconnect(Logger);
                        return;
                    }

                    //if ftdi port is not present, try to reconnect
                    if (CommandProcessor == null || !await CommandProcessor.CanPort.CheckConnection().ConfigureAwait(false))
                    {
                        _awaitingReconnection = true;
                        _reconnectionCycle++;
                        Log.CanPortNoLongerConnected(Logger);
                        await RaiseDeviceDisabled(
                            new DisabledEventArgs(
                                this, Resource.MP_USBUnplugged,
                                unexpected: true, recoverable: true
                            )
                        ).ConfigureAwait(false);
                    }
                }
                else if (e.DeviceAdded)
                {
                    // Added events are ignored unless a prior removal set the flag, so unrelated
                    // USB devices being plugged in don't trigger a reconnect.
                    if (!_awaitingReconnection)
                    {
                        Log.IgnoringDeviceAddedEvent(Logger);
                        return;
                    }

                    Log.AttemptingReconnection(Logger);
                    // Listeners get a disabled event marked `Recovering` before the attempt, so
                    // they can show that a restore is in progress.
                    await RaiseDeviceDisabled(
                        new DisabledEventArgs(
                            this, Resource.MP_AttemptingToRestoreConnection, unexpected: true,
                            recoverable: true
                        )
                        {
                            Recovering = true
                        }
                    ).ConfigureAwait(false);

                    // The flag is cleared before the delay and reconnect. A later removal during
                    // the reconnect can therefore start a new cycle, and its flag is kept for the
                    // next added event.
                    var reconnectionCycle = _reconnectionCycle;
                    // The current cycle number is captured just above, before the flag is cleared.
                    _awaitingReconnection = false;

                    //Wait to ensure port is opened again
                    await Task.Delay(500).ConfigureAwait(false);

                    // A failed reconnect is only logged here; the `IsEnabled` check below is what
                    // reports the failure to listeners.
                    try
                    {
                        await Reconnect().ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        Log.FailedToReconnect(Logger, exception, exception.Message);
                    }

                    // Whether `Reconnect` threw or returned normally, a device that is not enabled
                    // afterwards gets a non-recoverable disabled event, which ends automatic
                    // recovery for this cycle.
                    if (!IsEnabled)
                    {
                        Log.NotEnabledAfterReconnect(Logger, Name);
                        await RaiseDeviceDisabled(
                            new DisabledEventArgs(
                                this, Resource.MP_ConnectionRetryFailed, unexpected: true,
                                recoverable: false
                            )
                        ).ConfigureAwait(false);
                    }

                    // For example, if cycle 3 was captured and a removal during the reconnect
                    // raised the counter to 4, the counts differ and that removal's pending flag
                    // is left set for its own added event.
                    if (reconnectionCycle == _reconnectionCycle)
                    {
                        _awaitingReconnection = false;
                    }
                }
            }
        ).ConfigureAwait(false);

    #endregion

    #region Property Initializers

    /// <summary>
    ///     Gets if [firmware update required].
    /// </summary>
    /// <param name="m">The m.</param>
    /// <returns>System.Boolean.</returns>
    private bool IsFirmwareVersionObsolete(VCGHardwareModule m)
        => !GetFirmwareVersionRequirement(m).IsSatisfiedBy(m.FirmwareVersion?.Version);

    #endregion

    #region IIntoPlot Members

    /// <summary>
    ///     Gets if this device can do a plot
    /// </summary>
    private bool IsPlotEnabled()
        => NodeState.IsOperational();

    /// <summary>
    ///     Gets if the device can do a cycle
    /// </summary>
    private bool IsCycleEnabled()
        => NodeState.IsOperational();

    #endregion
}
