/*
 * Supplies the outgoing NMT heartbeat payload and watches incoming NMT heartbeat frames, turning
 * state changes and gaps into disabled, enabled and warning events. ProcessReply filters frames by
 * sender: an actuator address with no matching module is reported as disconnected, and DSP frames
 * go to ParseVCGNmtResponse, which stamps LastHeartBeat and updates NodeState. The Send override
 * refuses to send while neither enabled nor enabling, and after each send it calls
 * InvalidateHeartbeatReceive to compare the time since LastHeartBeat with the two timeouts.
 * LastHeartBeat, NodeState and _raisedDisabled are shared by these paths; _raisedDisabled links an
 * unexpected non-operational state to the recovery events raised when Operational returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using static ELBELIA.Devices.VCG.Properties.Resources;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using Device = ELBELIA.Devices.Device;
using Resource = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Devices.VCG.Commands
{
    public class HeartbeatCommands : H2VCGCommand<IVCGDevice>
    {
        /// <summary>
        /// Both limits are compared against TotalMilliseconds. A gap above the maximum reports an
        /// error and sets NodeState to Unknown, and the maximum is also the default wait in
        /// AwaitNext. A gap above the minimum only logs or triggers a check.
        /// </summary>
        public const int MaxHeartbeatTimeout = 2500;
        public const int MinHeartBeatTimeout = 800;

        /// <summary>
        /// Set when an unexpected non-operational state raised a disabled event. It is cleared by a
        /// transition into BootUp, by a Send that ends with H2.IsEnabled false, or when Operational
        /// returns and the recovery events are raised.
        /// </summary>
        private bool _raisedDisabled;

        /// <summary>
        /// When true, state changes raise no disabled event, and missing heartbeats are only logged
        /// at debug level.
        /// </summary>
        public bool SuppressHeartbeatTimeout
        {
            get;
            set;
        }

        public HeartbeatCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
            : base(H2VCGCommandKeys.MirusHeartBeat, grainGageDevice, loggerFactory)
        {
            // Both values are registered as diagnostic properties, and the LastHeartBeat and
            // NodeState properties below read and write them through H2.GetValue and H2.SetValue.
            H2.RegisterDetachedProperty<DateTime>(
                    "LastHeartBeat",
                    new DevicePropertyMetadata(HeartbeatCommands_HeartbeatCommands_Last_Heart_Beat, HeartbeatCommands_HeartbeatCommands_The_time_the_last_heart_beat_message_arrived__validating_communications_),
                    new DevicePropertyValueMetadata(new DateValueFormatter())
                )
                .AsDiagnostic(VCGPropertyGroups.SystemDiagnosticsGroup);

            H2.RegisterDetachedProperty<NodeState>(
                "NodeState",
                new DevicePropertyMetadata(HeartbeatCommands_HeartbeatCommands_Node_State, HeartbeatCommands_HeartbeatCommands_The_current_node_state_as_received_from_the_heartbeat_NMT_message),
                new DevicePropertyValueMetadata(new EnumValueFormatter(typeof(NodeState)))
            )
               .AsDiagnostic(VCGPropertyGroups.SystemDiagnosticsGroup);

            // NodeState starts as Unknown. As a result, the first heartbeat timeout raises no
            // error warning and only sets up the later disabled check in
            // InvalidateHeartbeatReceive.
            ReceiverNodeId = 0x00;
            NodeState = NodeState.Unknown;

            CyclicalSendInterval = 500;

            // Resetting LastHeartBeat on both events makes the next gap measurement start from the
            // enable or disable rather than from the last heartbeat before it.
            H2.Disabled += OnDeviceDisabled;
            H2.Enabled += OnDeviceEnabled;

        }

        public DateTime LastHeartBeat
        {
            get => H2.GetValue<DateTime>();
            private set => H2.SetValue(value);
        }

        public NodeState NodeState
        {
            get => H2.GetValue<NodeState>();
            private set => H2.SetValue(value);
        }

        public override bool IsHandler => true;

        public override CanData SendData
        {
            get
            {
                // The payload byte claims Operational only while enabled and not enabling, and
                // PreOperational otherwise.
                var data = NodeState.Operational;
                if (!H2.IsEnabled || H2.IsEnabling)
                {
                    data = NodeState.PreOperational;
                }

                return CanData.CreateNmtData(new[] { (byte)data }, VCG.HostNodeId);
            }
        }

        protected override CanCommandType Type => CanCommandType.Handler;

        public async Task<bool> AwaitNext(NodeState expectedState, int timeout = MaxHeartbeatTimeout)
        {
            // Polls NodeState every 100 ms until it equals expectedState or timeout milliseconds
            // pass. It returns true at once if the state already matches.
            if (await AsyncSpinWait.SpinUntil(() => NodeState == expectedState, TimeSpan.FromMilliseconds(timeout), TimeSpan.FromMilliseconds(100)))
            {
                return true;
            }

            var msg = $"Timed out waiting for heartbeat for the gateway heartbeat";
            Logger.LogWarning(msg);
            return false;
        }

        public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            // Non-NMT frames are left unhandled for other commands.
            if (args.Data.PacketType != PacketType.Nmt)
            {
                return;
            }

            // Senders outside the four fixed node ids go on only if they fall in the actuator
            // range.
            if (!(args.Data.Sender == VCG.DspNodeId || args.Data.Sender == VCG.GatewayNodeId || args.Data.Sender == VCG.Dsp2NodeId || args.Data.Sender == VCG.Gateway2NodeId))
            {
                // Actuator addresses form an inclusive range from the first to the third actuator board.
                var isActuator = args.Data.Sender >= VCG.Actuator1NodeId && args.Data.Sender <= VCG.Actuator3NodeId;

                if (!isActuator)
                {
                    return;
                }

                // A heartbeat from an actuator that is already listed as a module is left
                // unhandled.
                if (H2.ActuatorModules.Count > 0)
                {
                    // Get the specific module
                    var mod = H2.ActuatorModules.FirstOrDefault(m => m.Address == args.Data.Sender);
                    if (mod != null)
                    {
                        return;
                    }
                }

                if (H2 is not H2GrainGage thisGG)
                {
                    return;
                }

                args.Handled = true;

                // The module number is the sender's low nibble plus one. For example, a sender
                // whose low nibble is 2 is reported as module 3, present but disconnected.
                await thisGG.InvalidateConnectedModules([
                    new ActuatorModuleStatus((args.Data.Sender.GetLowNibble() + 1), args.Data.Sender, ModuleStatus.Present, ModuleStatus.Disconnected)
                ]);

                return;
            }

            // Among the four fixed ids, only the DSP module address and that address plus 2 are
            // parsed. The rest return unhandled.
            if (!(args.Data.Sender == H2.DspModule.Address || args.Data.Sender == H2.DspModule.Address + 2))
            {
                return;
            }

            await ParseVCGNmtResponse(args.Data);
            args.Handled = true;
        }

        protected async Task ParseVCGNmtResponse(CanData rawData)
        {
            var msg = string.Empty;
            var data = rawData.Data;

            // The gap is measured before LastHeartBeat is overwritten. Otherwise it would always
            // be close to zero.
            var heartBeatGap = DateTime.Now - LastHeartBeat;

            LastHeartBeat = DateTime.Now;

            if (heartBeatGap.TotalMilliseconds > MinHeartBeatTimeout)
            {
                await InvalidateHeartbeatReceive().ConfigureAwait(false);
                // The re-detection log is skipped for gaps of an hour or more, such as when no
                // heartbeat was seen for that long.
                if (heartBeatGap.TotalHours < 1)
                {
                    Logger.LogInformation("Re-detected heart-beat after {0} ms", heartBeatGap.TotalMilliseconds);
                }
            }

            // The previous state is captured before the switch, so the checks below compare the
            // new byte with the old state.
            var previous = NodeState;
            if (data != null && data.Length > 0)
            {
                // Bytes that match no named state reach the default case and store Unknown.
                // newState, however, keeps the raw value for the checks below.
                var newState = (NodeState)data[0];
                if (newState != previous)
                {
                    Logger.LogInformation("Node {0:X2} state changed to {1}", rawData.Sender, newState);
                }

                switch (newState)
                {
                    case NodeState.BootUp:
                        // Entering BootUp clears _raisedDisabled, so a later Operational does not
                        // raise the recovery events.
                        if (NodeState != NodeState.BootUp)
                        {
                            Logger.LogInformation("Gateway heartbeat indicates boot up state");
                            _raisedDisabled = false;
                        }

                        NodeState = NodeState.BootUp;
                        break;
                    case NodeState.Stopped:
                        NodeState = NodeState.Stopped;
                        break;
                    case NodeState.Operational:
                        if (NodeState != NodeState.Operational)
                        {
                            Logger.LogInformation("VCG heartbeat indicates operational state. Previously: {0}", NodeState);
                        }
                        NodeState = NodeState.Operational;
                        break;

                    case NodeState.PreOperational:
                        NodeState = NodeState.PreOperational;
                        break;
                    default:
                        Logger.LogWarning("Unknown module node state received: {0}", data[0]);
                        NodeState = NodeState.Unknown;
                        break;
                }

                // An unexpected reset is reported only on an actual change to a non-Operational
                // state while enabled, not initializing, not skipping initialization and not
                // suppressed. For example, Operational followed by a PreOperational byte while
                // enabled raises a recoverable disabled event.
                if (newState != NodeState.Operational
                    && !SuppressHeartbeatTimeout
                    && H2.IsEnabled
                    && !H2.VcgCommands.H2StateInfo.IsInitializing
                    && previous != newState
                    && !H2.SkipInitialization)
                {
                    Logger.LogWarning("Heartbeat state changed from {0} to {1}", previous, newState);

                    msg = string.Format(Resource.UnexpectedModuleResetFormat, H2.Name);
                    var device = H2 as Device;
                    if (device != null)
                    {
                        // The disabled event runs in a fire-and-forget task, so frame processing
                        // does not wait for its handlers. _raisedDisabled is therefore set
                        // asynchronously.
                        Task.Run(async () =>
                            {
                                _raisedDisabled = true;
                                await device.RaiseDeviceDisabled(new DisabledEventArgs(H2, msg, unexpected: true, recoverable: true));
                            })
                            .SafeFireAndForget(Logger);
                    }
                    else
                    {
                        // An H2 that is not a Device only gets a warning, and _raisedDisabled
                        // stays unset.
                        H2.NotifyWarningOccurred(new WarningEventArgs(msg));
                    }
                }

                // _raisedDisabled is set only in the Device branch above, so the cast here holds.
                // Recovery raises a recovering disabled event followed by an enabled event.
                if (_raisedDisabled && newState == NodeState.Operational)
                {
                    _raisedDisabled = false;
                    var device = (Device)H2;

                    await device.RaiseDeviceDisabled(new DisabledEventArgs(H2, Resource.MP_AttemptingToRestoreConnection, false, true) { Recovering = true });
                    await device.RaiseDeviceEnabled(new EnabledEventArgs(H2, true));
                }
            } 
            else
            {
                // An empty or null payload gives no state, so NodeState falls back to Unknown.
                Logger.LogWarning("Module node state was not specified in the heart beat response");
                NodeState = NodeState.Unknown;
            }
        }

        private async Task InvalidateHeartbeatReceive()
        {
            // The loop body ends in break on every path, so it is a single check that runs only
            // while enabled and not in developer mode.
            while (H2.IsEnabled && !H2.IsDeveloperModeActive)
            {
                var hbDelta = DateTime.Now - LastHeartBeat;
                if (SuppressHeartbeatTimeout)
                {
                    if (hbDelta.TotalMilliseconds > MinHeartBeatTimeout)
                    {
                        Logger.LogDebug("Heart beat not detected, but timeout is currently being suppressed");
                    }

                    break;
                }

                if (H2.DspModule.IsInBootLoader)
                {
                    if (hbDelta.TotalMilliseconds > MinHeartBeatTimeout)
                    {
                        Logger.LogDebug("DSP is in bootloader mode so heart beat timeout is probably due to firmware update");
                    }

                    break;
                }

                // Escalation spans two calls. At 3000 ms with a known state, an error warning is
                // raised and NodeState becomes Unknown. On a later call at 10500 ms, wasUnknown is
                // true, so a non-recoverable disabled event is raised.
                if (hbDelta.TotalMilliseconds > MaxHeartbeatTimeout)
                {
                    var wasUnknown = NodeState == NodeState.Unknown;
                    if (!wasUnknown)
                    {
                        H2.NotifyWarningOccurred(new WarningEventArgs(Resource.HeartbeatMessageNotDetected) { Severity = Severity.Error });
                        Logger.LogError("Heartbeat timeout after {0} ms", hbDelta.TotalMilliseconds);
                    }

                    NodeState = NodeState.Unknown;

                    if (hbDelta.TotalMilliseconds > 10000 && wasUnknown && H2 is Device device)
                    {
                        var msg = string.Format(H2.IsCycling ? Resource.UnexpectedModuleErrorDuringCollectionFormat : Resource.UnexpectedModuleErrorFormat, $"{H2.Name} (DSP)");
                        await device.RaiseDeviceDisabled(new DisabledEventArgs(device, msg, unexpected: true, recoverable: false));

                        // allow the ui to change modes and possibly reset the CAN bus before re-enabling
                        await Task.Delay(100);

                    }

                    // Throttles the warning to the first three seconds and to every whole second
                    // count divisible by 10. For example, 20.4 s logs but 21 s does not.
                    if (hbDelta.TotalSeconds < 3 || ((int)hbDelta.TotalSeconds % 10) == 0) 
                    {
                        Logger.LogWarning("Heart beat has not been detected for {0} ms", hbDelta.TotalMilliseconds);
                    }
                }
                else if (hbDelta.TotalMilliseconds > MinHeartBeatTimeout)
                {
                    // Gaps between the two limits only log a warning.
                    Logger.LogWarning("Heartbeat has not been detected for {0} ms", hbDelta.TotalMilliseconds);
                }

                break;
            }
        }

        private void OnDeviceDisabled(object sender, DisabledEventArgs e) => LastHeartBeat = DateTime.Now;
        private void OnDeviceEnabled(object sender, EnabledEventArgs e) => LastHeartBeat = DateTime.Now;

        protected override async Task Send(bool isRetry, CanCommandType type, CanData data = null, int? timeout = null)
        {
            // Throwing here stops the heartbeat from being sent while neither enabled nor
            // enabling.
            if (!H2.IsEnabled && !H2.IsEnabling)
            {
                Logger.LogDebug("{0} {1} is disabled. Heartbeat will not be sent", H2.Name, H2.GrainGageType);
                throw new InvalidOperationException("Device is disabled, heartbeat will not be sent");
            }

            await base.Send(isRetry, type, data, timeout);

            // Clears the recovery flag when the device ends the send not enabled, which includes
            // while it is enabling.
            if (!H2.IsEnabled)
            {
                _raisedDisabled = false;
            }

            if (H2.IsEnabled || H2.IsEnabling)
            {
                // The receive timeout is checked after every send made while enabled or enabling.
                // This keeps timeouts detected even when no frames arrive.
                await InvalidateHeartbeatReceive().ConfigureAwait(false);
            }
            else if (!H2.IsEnabled)
            {
                // If the device became disabled during the send, LastHeartBeat is restamped so
                // that a later enable does not measure a stale gap.
                LastHeartBeat = DateTime.Now;
            }
        }
    }
}
