/*
 * Tracks a module's NMT heartbeat and reacts when it stops. ProcessReply accepts NMT frames from
 * this command's Address, stamps the arrival time, decodes the first data byte into the node state
 * and re-evaluates the module under a semaphore, then restarts a repeating timer. While no
 * heartbeat arrives, the timer fires every 800 ms and runs the same UpdateModuleState check on a
 * thread-pool task. The response escalates with silence: warnings from 800 ms, an error and a
 * warning notification from 2500 ms, and after 10 s the module is disabled and a device-disabled
 * event is raised. Node state and last-heartbeat time are kept in two diagnostic device properties
 * registered on the module, and the public getters read those properties.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System.Timers;
using Timer = System.Timers.Timer;
using static ELBELIA.Devices.VCG.DeviceProperties.VCGPropertyGroups;
using static ELBELIA.Devices.VCG.Properties.Resources;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorModuleHeartbeatCommand : HeartbeatKernelCommand
{
    /// <summary>
    /// Milliseconds of silence after which a heartbeat counts as missed. It is also the timer
    /// interval, so the check repeats at this rate.
    /// </summary>
    public const int MinHeartbeatTimeout = 800;
    /// <summary>
    /// Milliseconds of silence after which a missed heartbeat is treated as a timeout error instead
    /// of a warning.
    /// </summary>
    public const int MaxHeartbeatTimeout = 2_500;

    /// <summary>
    /// Lets only one ProcessReply run at a time, so one heartbeat's timestamp, parse and state
    /// update finish before the next begins. The timer path does not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _heartbeatLock = new(1, 1);
    private readonly IVCGFirmwareDevice _firmwareDevice;
    private readonly Timer _heartbeatTimeoutTimer;
    /// <summary>
    /// Holds the node state from before the latest heartbeat. ParseVcgNmtResponse sets it, and
    /// UpdateModuleState compares against it to log transitions.
    /// </summary>
    private NodeState _previousNodeState;

    public ActuatorModuleHeartbeatCommand(IVCGHardwareModule module,
        IVCGFirmwareDevice firmwareDevice,
        ILoggerFactory loggerFactory)
        : base(module, loggerFactory)
    {
        _ = module ?? throw new ArgumentNullException(nameof(module));
        _firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));

        NodeStateProperty = new DeviceProperty<NodeState>(
            nameof(NodeState),
            HeartbeatCommands_HeartbeatCommands_Node_State,
            HeartbeatCommands_HeartbeatCommands_The_current_node_state_as_received_from_the_heartbeat_NMT_message,
            false,
            null,
            null,
            new EnumValueFormatter(typeof(NodeState)))
        {
            SortOrder = -2
        };
        LastHeartbeatProperty = new DeviceProperty<DateTime>(
            nameof(LastHeartBeat),
            HeartbeatCommands_HeartbeatCommands_Last_Heart_Beat,
            HeartbeatCommands_HeartbeatCommands_The_time_the_last_heart_beat_message_arrived__validating_communications_,
            false,
            null,
            null,
            new DateValueFormatter())
        {
            SortOrder = -1
        };

        var propertyGroup = new DevicePropertyGrouping("System", module.DisplayName);

        Module.RegisterProperty(NodeStateProperty)
            .AsDiagnostic(propertyGroup);

        Module.RegisterProperty(LastHeartbeatProperty)
            .AsDiagnostic(propertyGroup);

        // AutoReset repeats the check every interval until stopped. Nothing starts the timer
        // except RestartReoccurringTimeoutChecks, so no checks run before the first heartbeat.
        _heartbeatTimeoutTimer = new Timer
        {
            AutoReset = true,
            Interval = MinHeartbeatTimeout
        };

        // The check is not awaited here. It is handed to SafeFireAndForget with the logger, so the
        // Elapsed handler returns at once.
        _heartbeatTimeoutTimer.Elapsed += (_, _) =>
        {
            Task.Run(UpdateModuleState)
                .SafeFireAndForget(Logger);
        };
    }

    public override DateTime LastHeartBeat => LastHeartbeatProperty.Value;

    public DeviceProperty<DateTime> LastHeartbeatProperty { get; set; }

    public override NodeState NodeState => NodeStateProperty.Value;

    public DeviceProperty<NodeState> NodeStateProperty { get; set; }

    /// <summary>
    /// Busy-waits on the calling thread until NodeState equals the expected state. It returns false
    /// if the timeout elapses first.
    /// </summary>
    public bool AwaitNext(NodeState expectedState, TimeSpan timeout)
    {
        return SpinWait.SpinUntil(() => NodeState == expectedState, timeout);
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Frames of other packet types or from other senders are left unhandled.
        if (args.Data.PacketType != PacketType.Nmt ||
            args.Data.Sender != Address)
        {
            return;
        }

        using (await _heartbeatLock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            // On the first heartbeat LastHeartBeat still holds its default, so the gap counts as
            // zero and nothing is logged. If the previous heartbeat came 1200 ms ago, the gap
            // exceeds 800 ms and "Re-detected after 1200 ms" is logged.
            var timeSinceLastHeartBeat = LastHeartBeat == LastHeartbeatProperty.DefaultValue ? TimeSpan.Zero : DateTime.Now - LastHeartBeat;
            await LastHeartbeatProperty.SetValueAsync(DateTime.Now).ConfigureAwait(false);
            if (timeSinceLastHeartBeat.TotalMilliseconds > MinHeartbeatTimeout)
            {
                Logger.LogInformation("Re-detected {0} heartbeat after {1} ms",
                    Module.ModuleName,
                    timeSinceLastHeartBeat.TotalMilliseconds);
            }
            // The state must be parsed and the timestamp stored before UpdateModuleState runs, so
            // that the update sees the new state and a gap near zero.
            ParseVcgNmtResponse(args.Data.Data);
            await UpdateModuleState().ConfigureAwait(false);
            // Restarting the timer moves the next silent check to 800 ms after this heartbeat.
            RestartReoccurringTimeoutChecks();
            args.Handled = true;
        }
    }

    private async Task UpdateModuleState()
    {
        // For example, a gap of 3000 ms passes the 2500 ms limit and reports a timeout, and a gap
        // of 12000 ms also disables the module.
        var timeSinceLastHeartBeat = DateTime.Now - LastHeartBeat;

        if (NodeState != _previousNodeState)
        {
            Logger.LogInformation("{0} node state changed from {1} to {2}",
                Module.ModuleName,
                _previousNodeState,
                NodeState);
            _previousNodeState = NodeState;
        }
        
        // this method can be called once before _firmwareDevice has had chance to set
        // IsEnabling state to true, so we wait until the next foreach loop to enable the module
        if (!Module.IsEnabled &&
            NodeState == NodeState.Operational &&
            (_firmwareDevice.IsEnabling || _firmwareDevice.IsEnabled))
        {
            await Module.Enable().ConfigureAwait(false);
        }

        // Called from a fresh heartbeat, the gap is near zero, so this returns after the state
        // logging and enabling above.
        if (!_firmwareDevice.IsEnabled || timeSinceLastHeartBeat.TotalMilliseconds < MinHeartbeatTimeout)
        {
            return;
        }
        if (SuppressHeartbeatTimeout)
        {
            Logger.LogDebug("{0} heartbeat not detected, but timeout is currently being suppressed.",
                Module.ModuleName);
            return;
        }
        if (Module.IsInBootLoader)
        {
            Logger.LogDebug("{0} is in bootloader mode, so heartbeat timeout is probably due to firmware update.",
                Module.ModuleName);
            return;
        }
        // Gaps from 800 to 2499 ms log a warning on each timer tick.
        if (timeSinceLastHeartBeat.TotalMilliseconds < MaxHeartbeatTimeout)
        {
            Logger.LogWarning("{0} heartbeat has not been detected for {1} ms.",
                Module.ModuleName,
                timeSinceLastHeartBeat.TotalMilliseconds);
            return;
        }

        // Once the timeout is reported, the node state is set to Unknown, so the error and
        // notification fire once per outage. In developer mode the state is left unchanged, so the
        // error repeats on every tick.
        if (NodeState != NodeState.Unknown)
        {
            Logger.LogError("{Module} heartbeat timed out after {Elapsed} ms.{DeveloperModeMessage}",
                Module.ModuleName,
                timeSinceLastHeartBeat.TotalMilliseconds,
                _firmwareDevice.IsDeveloperModeActive ? " Developer Mode is active, so no warning will be given." : string.Empty);

            if (!_firmwareDevice.IsDeveloperModeActive)
            {
                _firmwareDevice.NotifyWarningOccurred(new WarningEventArgs(Resource.HeartbeatMessageNotDetected, Module.DisplayName, null) { Severity = Severity.Error });
                await NodeStateProperty.SetValueAsync(NodeState.Unknown).ConfigureAwait(false);
            }
        }

        if (!Module.IsEnabled || _firmwareDevice.IsDeveloperModeActive)
        {
            // Whole seconds modulo 10 limits these warnings to ticks at 10, 20, 30 s and so on. An
            // 800 ms tick can land once or twice in each such second.
            if (((int)timeSinceLastHeartBeat.TotalSeconds) % 10 == 0)
            {
                Logger.LogWarning("{0} heartbeat has not been detected for {1} ms.",
                    Module.ModuleName,
                    timeSinceLastHeartBeat.TotalMilliseconds);
            }

            return;
        }
        // fault-tolerant modules should only be disabled when they are unexpectedly disconnected for 10 seconds
        if (timeSinceLastHeartBeat.TotalMilliseconds < 10_000)
        {
            return;
        }

        // After this call Module.IsEnabled is false, so later ticks return at the check above and
        // the disable happens only once.
        await Module.Disable().ConfigureAwait(false);

        Logger.LogError("Disabling {0}, because {1} heartbeat has not been detected for {2} ms.",
            _firmwareDevice.Name,
            Module.ModuleName,
            timeSinceLastHeartBeat.TotalMilliseconds);

        var errorMessage = string.Format(Resource.UnexpectedModuleErrorFormat, Module.DisplayName);
        // The event is marked unexpected and not recoverable.
        var disabledEventArgs = new DisabledEventArgs(_firmwareDevice, errorMessage, unexpected: true, recoverable: false);

        await _firmwareDevice.RaiseDeviceDisabled(disabledEventArgs).ConfigureAwait(false);
    }

    private void ParseVcgNmtResponse(IReadOnlyList<byte> data)
    {
        _previousNodeState = NodeState;

        // A null or empty payload, or a first byte that is not a defined NodeState value, both
        // yield Unknown.
        if (data?.Count is null or <= 0)
        {
            Logger.LogWarning("{0} node state was not specified in heartbeat message.", Module.ModuleName);
            NodeStateProperty.SetValue(NodeState.Unknown);
        }
        else if (Enum.IsDefined(typeof(NodeState), (int)data[0]))
        {
            NodeStateProperty.SetValue((NodeState)data[0]);
        }
        else
        {
            Logger.LogError("{0} Invalid node state received in heartbeat message: {1}", Module.ModuleName, data[0]);
            NodeStateProperty.SetValue(NodeState.Unknown);
        }

        // An Unknown or PreOperational state sets the base class's BootWasMonitored flag.
        if (NodeState is NodeState.Unknown or NodeState.PreOperational)
        {
            BootWasMonitored = true;
        }
    }

    private void RestartReoccurringTimeoutChecks()
    {
        // Calling Stop and then Start restarts the interval countdown from zero.
        _heartbeatTimeoutTimer.Stop();
        _heartbeatTimeoutTimer.Start();
    }

    public override void Reset()
    {
        // Only the timer is stopped. The node-state and last-heartbeat properties keep their
        // values.
        base.Reset();
        _heartbeatTimeoutTimer.Stop();
    }
}
