/*
 * Decodes the gateway's periodic Tpdo1 status packet from the CAN bus into diagnostic device
 * properties and cycle events. ProcessReply reads bits and bytes of the payload and passes each
 * value to an Update method. Each Update method compares the value with an int interlock field
 * holding the last value seen, so only changes reach the property store, the log and subscribers.
 * Cycle, sub-cycle and plot transitions are queued on an unbounded channel; HandleNextEvent sets
 * or resets the matching AsyncManualResetEvent that the Await methods wait on, then invokes the
 * handler. Limit-switch and tare-check halts become retryable errors whose retry or ignore choice
 * is sent back as a control command.
 */
#nullable enable
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public partial class Tpdo1Command : H2VCGCommand<IVCGDevice>
{
    /// <summary>
    /// Property handles that the Update methods write to. The public getters read the same values
    /// back from H2 by name, so each nameof used at registration in the constructor must match the
    /// getter that reads it.
    /// </summary>
    private readonly DeviceProperty<GatewayCollectionMode> _collectionModeProperty;
    /// <summary>
    /// Queue between packet decoding and the cycle event subscribers. Each item pairs the handler
    /// delegate captured when the event was raised with its arguments, and HandleNextEvent consumes
    /// it.
    /// </summary>
    private readonly DataChannel<(EventHandler<VCGCycleEventArgs>?, VCGCycleEventArgs)> _eventChannel;
    private readonly DeviceProperty<bool> _flushingProperty;
    private readonly DeviceProperty<bool> _flushPendingProperty;
    private readonly DeviceProperty<bool> _harvestModeActiveProperty;
    private readonly DeviceProperty<bool> _isCycleStartedProperty;
    private readonly DeviceProperty<bool> _isInitializingProperty;
    private readonly DeviceProperty<bool> _isMeasurementStartedProperty;
    private readonly DeviceProperty<bool> _isPlotStartedProperty;
    private readonly DeviceProperty<bool> _isRightActiveProperty;
    private readonly DeviceProperty<bool> _isRightPlotStartedProperty;
    private readonly DeviceProperty<bool> _isSubCycleStartedProperty;
    private readonly DeviceProperty<bool> _isTareInProgressProperty;
    private readonly DeviceProperty<StateMachineState> _stateProperty;
    /// <summary>
    /// Each int interlock field holds the last value decoded for one status bit (0 or 1) or status
    /// byte. They start at 0, so a first packet reporting a clear bit, or a mode or state byte of
    /// 0, counts as no change and leaves the property at its default.
    /// </summary>
    private int _cycleHaltedInterlock;
    private int _evacHaltedInterlock;
    private int _flushingInterlock;
    private int _flushPendingInterlock;
    private int _gatewayCollectionModeInterlock;
    private int _harvestModeActiveInterlock;
    /// <summary>
    /// Both stay null until ResetInitializationCompletion creates them. UpdateIsInitializing
    /// completes the started source on the rising edge of the initializing bit and the completion
    /// source on the falling edge.
    /// </summary>
    private TaskCompletionSource<bool>? _initializationComplete;
    private TaskCompletionSource<bool>? _initializationStarted;
    private int _isCycleStartedInterlock;
    private int _isInitializingInterlock;
    private int _isMeasurementStartedInterlock;
    private int _isPlotStartedInterlock;
    private int _isRightActiveInterlock;
    private int _isRightPlotStartedInterlock;
    private int _isSubCycleStartedInterlock;
    private int _isTareInProgressInterlock;
    /// <summary>
    /// Actuator resolved from the previous packet. UpdateLimitSwitchHaltConfirm compares it with
    /// HaltedActuator, so a change of halted actuator is reported even while the halt bit stays
    /// set.
    /// </summary>
    private IGateActuator? _lastHaltedActuator;
    private int _limitSwitchHaltedInterlock;
    private int _plotHaltedInterlock;
    private int _stateMachineStateInterlock;
    private int _tareCheckHaltedInterlock;
    /// <summary>
    /// These wait events start unset. HandleNextEvent resets them on start events and sets them on
    /// completion events, and the Await methods wait on them with a timeout.
    /// </summary>
    private readonly AsyncManualResetEvent _cycleCompleteEvent = new(false);
    private readonly AsyncManualResetEvent _plotCompleteEvent = new(false);
    private readonly AsyncManualResetEvent _rightPlotCompleteEvent = new(false);
    private readonly AsyncManualResetEvent _subCycleCompleteEvent = new(false);
    /// <summary>
    /// Driven directly by UpdateIsTareInProgress, not through the event channel: reset when taring
    /// begins and set when it ends.
    /// </summary>
    private readonly AsyncManualResetEvent _tareEvent = new(false);

    /// <summary>
    /// Initializes a new instance of the <see cref="Tpdo1Command"/> class.
    /// </summary>
    /// <param name="grainGageDevice">The grain gage device this command uses to communicate with the instrument.</param>
    public Tpdo1Command(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory) : base(
        H2VCGCommandKeys.Tpdo1, grainGageDevice, loggerFactory)
    {
        // Subscribed here and removed in DisposeAsyncCore; when the device disables, the started
        // flags are cleared.
        grainGageDevice.Disabling += WhenDeviceDisables;
        // Collection mode uses a pick-list formatter that turns each mode into a display string
        // through ToDisplayCollectionMode.
        _collectionModeProperty = H2.RegisterDetachedProperty<GatewayCollectionMode>(nameof(CollectionMode),
                new DevicePropertyMetadata(
                    Resource.Tpdo1Command_Tpdo1Command_Gateway_Collection_Mode),
                new DevicePropertyValueMetadata(new EnumPickListValueFormatter<GatewayCollectionMode>(
                    ToDisplayCollectionMode)))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        // Each boolean status bit is registered the same way, with a yes/no formatter and a place
        // in the grain gage system diagnostics group.
        _isInitializingProperty = H2.RegisterDetachedProperty<bool>(nameof(IsInitializing),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Initializing),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _harvestModeActiveProperty = H2
            .RegisterDetachedProperty<bool>(nameof(HarvestModeActive),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Harvest_Mode_Active),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isPlotStartedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsPlotStarted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Plot_Started),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isRightPlotStartedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsRightPlotStarted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Right_Plot_Started),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isCycleStartedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsCycleStarted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Cycle_Started),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isSubCycleStartedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsSubCycleStarted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Sub_Sample_Started),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isMeasurementStartedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsMeasurementStarted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Measuring),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _flushPendingProperty = H2
            .RegisterDetachedProperty<bool>(nameof(FlushPending),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Flush_Pending),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _flushingProperty = H2
            .RegisterDetachedProperty<bool>(nameof(Flushing),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Flushing),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isRightActiveProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsRightActive),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Is_Right_Active),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);

        // The five halt properties are public handles, so RegisterHaltDependencies and outside
        // callers can reach them. Their values are written by the halt-confirm Update methods.
        CycleHaltedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(CycleHalted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Cycle_Halted),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        EvacHaltedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(EvacHalted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Evac_Halted),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        PlotHaltedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(PlotHalted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Plot_Halted),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        _isTareInProgressProperty = H2
            .RegisterDetachedProperty<bool>(nameof(IsTareInProgress),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Taring),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        LimitSwitchHaltedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(LimitSwitchHalted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_Limit_Switch_Halted),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        TareCheckHaltedProperty = H2
            .RegisterDetachedProperty<bool>(nameof(TareCheckHalted),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_TareCheck_Halted),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);
        // State is registered with no value formatter, unlike the other properties.
        _stateProperty = H2
            .RegisterDetachedProperty<StateMachineState>(nameof(State),
                new DevicePropertyMetadata(Resource.Tpdo1Command_Tpdo1Command_State),
                new DevicePropertyValueMetadata())
            .AsDiagnostic(VCGPropertyGroups.GrainGageSystemDiagnostics);

        // The channel is unbounded, so queuing an event never waits for room. HandleNextEvent is
        // the callback given to the channel for each queued item.
        _eventChannel = DataChannel.CreateUnbounded<(EventHandler<VCGCycleEventArgs>?, VCGCycleEventArgs)>(
            HandleNextEvent);
    }

    #region AbstractHardwareUnit<IGrainGageDevice> Members

    /// <summary>
    /// When true, cycles, sub-cycles and plots that start outside harvest mode are not logged as
    /// unexpected.
    /// </summary>
    protected internal bool ExternalHarvestCyclesExpected { get; set; }

    /// <inheritdoc />
    protected override CanCommandType Type => CanCommandType.Normal;

    /// <inheritdoc />
    public override CanData SendData => throw new InvalidOperationException();

    /// <inheritdoc />
    public override bool IsHandler => true;

    /// <inheritdoc />
    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Only Tpdo1 packets are decoded. Any other packet returns at once and args.Handled is
        // left as it was.
        if (args.Data.PacketType != PacketType.Tpdo1)
        {
            return;
        }

        // Payload layout as decoded below: byte 0 holds eight status bits, and byte 1 holds the
        // right-side, halt and flushing bits. Byte 2 is the collection mode, byte 3 the state
        // machine state, and byte 4 the number of the actuator halted on a limit switch.
        var message = args.Data;
        
        // Right-active is updated first because the cycle and sub-cycle updates later in this
        // packet read IsRightActive to choose observer 1 or 2.
        await UpdateIsRightActive(message.Data[1].IsBitSet(6)).ConfigureAwait(false);
        await UpdateIsInitializing(message.Data[0].IsBitSet(0)).ConfigureAwait(false);
        await UpdateHarvestModeActive(message.Data[0].IsBitSet(1)).ConfigureAwait(false);
        await UpdateFlushPending(message.Data[0].IsBitSet(6)).ConfigureAwait(false);
        await UpdateIsMeasurementStarted(message.Data[0].IsBitSet(5)).ConfigureAwait(false);
        // The update order depends on whether a cycle or sub-cycle is running. If one is,
        // sub-cycle, cycle, plot and right plot are processed innermost first and Flushing last,
        // so completions are queued inner to outer and still read the previous flushing value.
        // Otherwise Flushing comes first and plot, cycle and sub-cycle follow outermost first, so
        // starts are queued outer to inner and carry this packet's flushing bit.
        if (IsSubCycleStarted || IsCycleStarted)
        {
            await UpdateIsSubCycleStarted(message.Data[0].IsBitSet(4)).ConfigureAwait(false);
            await UpdateIsCycleStarted(message.Data[0].IsBitSet(3)).ConfigureAwait(false);
            await UpdateIsPlotStarted(message.Data[0].IsBitSet(2)).ConfigureAwait(false);
            await UpdateIsRightPlotStarted(message.Data[1].IsBitSet(7)).ConfigureAwait(false);
            await UpdateFlushing(message.Data[1].IsBitSet(5)).ConfigureAwait(false);
        }
        else
        {
            await UpdateFlushing(message.Data[1].IsBitSet(5)).ConfigureAwait(false);
            await UpdateIsPlotStarted(message.Data[0].IsBitSet(2)).ConfigureAwait(false);
            await UpdateIsRightPlotStarted(message.Data[1].IsBitSet(7)).ConfigureAwait(false);
            await UpdateIsCycleStarted(message.Data[0].IsBitSet(3)).ConfigureAwait(false);
            await UpdateIsSubCycleStarted(message.Data[0].IsBitSet(4)).ConfigureAwait(false);
        }

        // The tare and halt bits follow the cycle bits. Each raises its own side effects only when
        // its value changes.
        await UpdateIsTareInProgress(message.Data[0].IsBitSet(7)).ConfigureAwait(false);
        await UpdateEvacConfirm(message.Data[1].IsBitSet(0)).ConfigureAwait(false);
        // The limit-switch update also receives byte 4, because a change of halted actuator alone
        // counts as a change.
        await UpdateLimitSwitchHaltConfirm(message.Data[1].IsBitSet(1), message.Data[4])
            .ConfigureAwait(false);
        await UpdateTareHaltConfirm(message.Data[1].IsBitSet(2)).ConfigureAwait(false);
        await UpdateCycleHalted(message.Data[1].IsBitSet(3)).ConfigureAwait(false);
        await UpdatePlotHalted(message.Data[1].IsBitSet(4)).ConfigureAwait(false);
        // Bytes 2 and 3 are cast straight to their enum types; no range check is made here.
        await UpdateCurrentCollectionMode((GatewayCollectionMode)message.Data[2]).ConfigureAwait(false);
        await UpdateStateMachineState((StateMachineState)message.Data[3]).ConfigureAwait(false);

        // After decoding, the same packet goes to the control command set's ProcessReply before
        // this handler marks it handled.
        await H2
                .VcgCommands.H2ControlCommands.ProcessReply(args)
                .ConfigureAwait(false);

        // Set after both this decoding and the control commands have run.
        args.Handled = true;
    }

    #endregion Notification Handling

    #region Event Implementations

    /// <summary>
    /// Provides data for the <see cref="EvacConfirmationRequested"/> event.
    /// </summary>
    public class ConfirmEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether somebody has already taken care of
        /// handling this event.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// These six events are never invoked directly. The Raise methods queue them on the event
    /// channel, and HandleNextEvent invokes the handler captured at queue time.
    /// </summary>
    public event EventHandler<VCGCycleEventArgs>? VCGCycleComplete;

    public event EventHandler<VCGCycleEventArgs>? VCGCycleStart;

    public event EventHandler<VCGCycleEventArgs>? VCGPlotComplete;

    public event EventHandler<VCGCycleEventArgs>? VCGPlotStart;
    public event EventHandler<VCGCycleEventArgs>? VCGSubCycleComplete;

    public event EventHandler<VCGCycleEventArgs>? VCGSubCycleStart;

    #endregion Event Implementations

    #region Properties

    /// <summary>
    /// Reads the value last written by UpdateCurrentCollectionMode from H2's property store, by the
    /// name used at registration.
    /// </summary>
    public GatewayCollectionMode CollectionMode
    {
        get
        {
            return H2.GetValue<GatewayCollectionMode>(nameof(CollectionMode));
        }
    }
    /// <summary>
    ///     Gets if the gateway has halted the cycle.
    /// </summary>
    public bool CycleHalted
    {
        // Reads from the property store, so it reports what CycleHaltedProperty was last set to,
        // not the raw bit of the current packet.
        get => H2.GetValue<bool>(nameof(CycleHalted));
    }

    /// <summary>
    ///     Gets the DevicePropertyRegistration for DevicePropertyRegistration Property for Cycle Halted
    /// </summary>
    public DeviceProperty<bool> CycleHaltedProperty { get; }

    /// <summary>
    /// Written by UpdateEvacConfirm from byte 1, bit 0.
    /// </summary>
    public bool EvacHalted
    {
        get
        {
            return H2.GetValue<bool>(nameof(EvacHalted));
        }
    }

    /// <summary>
    ///     Gets the DevicePropertyRegistration for DevicePropertyRegistration Property for Awaiting Evac
    ///     Confirm
    /// </summary>
    public DeviceProperty<bool> EvacHaltedProperty { get; }

    /// <summary>
    /// Written by UpdateFlushing. The cycle, sub-cycle and plot updates read it to mark their
    /// events as flush events.
    /// </summary>
    public bool Flushing
    {
        get => H2.GetValue<bool>(nameof(Flushing));
    }

    /// <summary>
    ///     Gets if a flush is pending on the gateway.
    /// </summary>
    public bool FlushPending
    {
        // AwaitCycleComplete, AwaitPlotCompletion and AwaitSubCycleComplete all let a wait go
        // ahead while a flush is pending, even with no cycle started.
        get => H2.GetValue<bool>(nameof(FlushPending));
    }

    /// <summary>
    /// Set on every Tpdo1 packet from byte 4. It is null when the byte is 0 or when no gate
    /// actuator has that absolute number.
    /// </summary>
    public IGateActuator? HaltedActuator { get; private set; }

    /// <summary>
    ///     Gets if the gateway is in harvest mode.
    /// </summary>
    public bool HarvestModeActive
    {
        // Used by the cycle, sub-cycle and plot updates to decide whether a start is logged as
        // unexpected.
        get => H2.GetValue<bool>(nameof(HarvestModeActive));
    }

    public bool IsCycleStarted
    {
        get
        {
            return H2.GetValue<bool>(nameof(IsCycleStarted));
        }
    }

    /// <summary>
    /// Used by AwaitInitializeCompletion: while it is false, that method returns true without
    /// waiting.
    /// </summary>
    public bool IsInitializing
    {
        get
        {
            return H2.GetValue<bool>(nameof(IsInitializing));
        }
    }

    /// <summary>
    /// Alias for the left side, which the plot updates report as observer 1.
    /// </summary>
    public bool IsLeftPlotStarted => IsPlotStarted;

    /// <summary>
    ///     Gets if the gateway is measuring.
    /// </summary>
    public bool IsMeasurementStarted
    {
        get => H2.GetValue<bool>(nameof(IsMeasurementStarted));
    }

    /// <summary>
    ///     Gets if the right side is active on the gateway.
    /// </summary>
    public bool IsRightActive
    {
        // Written from byte 1, bit 6, before any other bit in the packet, so the observer numbers
        // chosen later in the same packet use this value.
        get => H2.GetValue<bool>(nameof(IsRightActive));
    }

    public bool IsRightPlotStarted
    {
        get
        {
            return H2.GetValue<bool>(nameof(IsRightPlotStarted));
        }
    }

    /// <summary>
    /// Together with IsCycleStarted, it chooses the update order in ProcessReply.
    /// </summary>
    public bool IsSubCycleStarted
    {
        get => H2.GetValue<bool>(nameof(IsSubCycleStarted));
    }

    public bool IsTareInProgress
    {
        get
        {
            return H2.GetValue<bool>(nameof(IsTareInProgress));
        }
    }

    public bool LimitSwitchHalted
    {
        get => H2.GetValue<bool>(nameof(LimitSwitchHalted));
    }

    /// <summary>
    ///     Gets the DevicePropertyRegistration for DevicePropertyRegistration Property for
    ///     LimitSwitchHalted
    /// </summary>
    public DeviceProperty<bool> LimitSwitchHaltedProperty { get; }

    /// <summary>
    ///     Gets if the gateway has halted the plot.
    /// </summary>
    public bool PlotHalted
    {
        get => H2.GetValue<bool>(nameof(PlotHalted));
    }

    /// <summary>
    ///     Gets the DevicePropertyRegistration for DevicePropertyRegistration Property for Plot Halted
    /// </summary>
    public DeviceProperty<bool> PlotHaltedProperty { get; }

    /// <summary>
    /// Written by UpdateStateMachineState from byte 3.
    /// </summary>
    public StateMachineState State
    {
        get
        {
            return H2.GetValue<StateMachineState>(nameof(State));
        }
    }

    /// <summary>
    ///     Gets if the gateway has halted on a tare check.
    /// </summary>
    public bool TareCheckHalted
    {
        get
        {
            return H2.GetValue<bool>(nameof(TareCheckHalted));
        }
    }

    /// <summary>
    ///     Gets the DevicePropertyRegistration for DevicePropertyRegistration Property for
    ///     TareCheckHalted
    /// </summary>
    public DeviceProperty<bool> TareCheckHaltedProperty { get; }

    /// <summary>
    /// Protected; outside callers use IsLeftPlotStarted.
    /// </summary>
    protected bool IsPlotStarted
    {
        get => H2.GetValue<bool>(nameof(IsPlotStarted));
    }

    /// <summary>
    /// Formats the collection mode for display. Any value other than Plot, Strip or Glean throws
    /// ArgumentOutOfRangeException, so a new mode needs its own branch here.
    /// </summary>
    private static string ToDisplayCollectionMode(GatewayCollectionMode arg)
    {
        return arg switch
        {
            GatewayCollectionMode.Plot => Resources.Plot,
            GatewayCollectionMode.Strip => Resources.Strip,
            GatewayCollectionMode.Glean => Resources.Glean,
            _ => throw new ArgumentOutOfRangeException(nameof(arg), arg, null)
        };
    }

    /// <summary>
    /// Notifies the device of an error and runs the retry or ignore action the user chose.
    /// </summary>
    /// <param name="args">The <see cref="ErrorEventArgs"/> object that contains the event data.</param>
    protected internal async Task RaiseErrorOccurred(ErrorEventArgs args, Func<Task>? retryAction,
        Func<Task>? ignoreAction)
    {
        // NotifyErrorOccurred runs on the thread pool and is awaited. The Retry and Ignore flags
        // read next are therefore whatever was left on args after the notification returned.
        await Task.Run(() => H2.NotifyErrorOccurred(args)).ConfigureAwait(false);
        try
        {
            // Retry takes precedence: when Retry is set, only retryAction runs. A null action is
            // replaced by a completed task.
            if (args.Retry)
            {
                await (retryAction?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);
                return;
            }

            // When neither flag is set, a log records that the message was not handled, and the
            // code still falls through to ignoreAction.
            if (!args.Ignore)
            {
                Log.MessageNotHandledWillBeIgnored(Logger, H2.Name, args.Message);
            }

            await (ignoreAction?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A failure inside the retry or ignore action is logged and reported as a new error
            // that offers neither retry nor abort, so it does not lead into another action.
            Log.LogException(Logger, e);
            H2.NotifyErrorOccurred(new ErrorEventArgs(e.Message)
            {
                CanAbort = false,
                CanRetry = false
            });
        }
    }

    /// <summary>
    /// Unsubscribing from Disabling comes first, then the event channel is disposed, and the base
    /// class is disposed last.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        H2.Disabling -= WhenDeviceDisables;
        await _eventChannel.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    #endregion AbstractHardwareUnit<IGrainGageDevice> Members

    #region Events

    /// <summary>
    /// Occurs when the gateway requests an evac confirmation.
    /// </summary>
    public event EventHandler<ConfirmEventArgs>? EvacConfirmationRequested;

    /// <summary>
    /// The IsTareInProgressChanged event occurs when the IsTareInProgress property has changed.
    /// </summary>
    public event EventHandler<DevicePropertyChangedEventArgs<bool>>? IsTareInProgressChanged;

    /// <summary>
    /// Raised synchronously from UpdateIsTareInProgress when taring ends, but only if the last tare
    /// command sent was a tare check.
    /// </summary>
    public event EventHandler? TareCheckComplete;

    /// <summary>
    /// Throws the <see cref="EvacConfirmationRequested"/> event.
    /// </summary>
    /// <param name="e">The <see cref="ConfirmEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseEvacConfirmationRequested(ConfirmEventArgs e)
    {
        // Invoked synchronously while the packet is processed. The Handled flag on the args is not
        // read afterwards in this class.
        EvacConfirmationRequested?.Invoke(this, e);
    }

    /// <summary>
    /// Throws the <see cref="IsTareInProgressChanged"/> event.
    /// </summary>
    /// <param name="e">The <see cref="DevicePropertyChangedEventArgs"/> object that contains the event data.</param>
    protected virtual async ValueTask RaiseIsTareInProgressChanged(DevicePropertyChangedEventArgs<bool> e)
    {
        // ProcessReply waits for the returned task before it goes on to the halt bits.
        await IsTareInProgressChanged.InvokeAsync(this, e).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws the <see cref="VCGCycleComplete"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGCycleComplete(VCGCycleEventArgs e)
    {
        // Queued rather than invoked, so subscribers run from HandleNextEvent and not inside the
        // Update method that raised the event.
        EnqueueEvent(VCGCycleComplete, e);
    }

    /// <summary>
    /// Throws the <see cref="VCGCycleStart"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGCycleStart(VCGCycleEventArgs e)
    {
        EnqueueEvent(VCGCycleStart, e);
    }

    /// <summary>
    /// Throws the <see cref="VCGPlotComplete"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGPlotComplete(VCGCycleEventArgs e)
    {
        EnqueueEvent(VCGPlotComplete, e);
    }

    /// <summary>
    /// Throws the <see cref="VCGPlotStart"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGPlotStart(VCGCycleEventArgs e)
    {
        EnqueueEvent(VCGPlotStart, e);
    }

    /// <summary>
    /// Throws the <see cref="VCGSubCycleComplete"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGSubCycleComplete(VCGCycleEventArgs e)
    {
        EnqueueEvent(VCGSubCycleComplete, e);
    }

    /// <summary>
    /// Throws the <see cref="VCGSubCycleStart"/> event.
    /// </summary>
    /// <param name="e">The <see cref="VCGCycleEventArgs"/> object that contains the event data.</param>
    protected virtual void RaiseVCGSubCycleStart(VCGCycleEventArgs e)
    {
        EnqueueEvent(VCGSubCycleStart, e);
    }

    #endregion Events

    /// <summary>
    /// This requires that a collection cycle has started or
    /// a flush is pending.
    /// </summary>
    public async Task<bool> AwaitCycleComplete(int timeout)
    {
        // The early path is taken only when no cycle is started and no flush is pending, under way
        // or marked on the device.
        if (!IsCycleStarted && !FlushPending && !Flushing && !H2.IsFlush)
        {
            Log.DeviceNotCyclingWhenAwaitCycleCompletion(Logger, H2.Name);
            // Not cycling and no plot running: there is nothing to wait for, so the method returns
            // true at once.
            if (!IsPlotStarted)
            {
                Log.PlotNotStartedWhenAwaitCycleCompletion(Logger, H2.Name);
                return true;
            }

            // A plot is running but its cycle has not begun. The event is reset so that the wait
            // covers the next cycle completion instead of returning on an earlier one.
            Log.AssumeAwaitCycleCompletionForNextCycle(Logger, H2.Name);
            _cycleCompleteEvent.Reset();
        }

        try
        {
            // timeout is in milliseconds. Any exception, including the cancellation when the
            // timeout expires, makes the method return false.
            using var tokenSource = new CancellationTokenSource(timeout);
            await _cycleCompleteEvent.WaitAsync(tokenSource.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     AwaitInitializeCompletion
    /// </summary>
    public async Task<bool> AwaitInitializeCompletion(int timeout)
    {
        // Returns true when ResetInitializationCompletion has never been called or the
        // initializing bit is clear, because there is no pending initialization to wait for.
        if (_initializationComplete is null || !IsInitializing)
        {
            Log.DeviceNotInitializingWhenAwaitCompletion(Logger, H2.Name);
            return true;
        }

        try
        {
            using var tokenSource = new CancellationTokenSource(timeout);
            // If ResetInitializationCompletion cancels this source during the wait, the await
            // throws and the method returns false, just as it does on a timeout.
            _ = await _initializationComplete.Task.WaitAsync(tokenSource.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// This requires that a plot cycle has started or
    /// a flush is pending.
    /// </summary>
    public async Task<bool> AwaitPlotCompletion(int timeout, bool isRight = false)
    {
        // isRight chooses which side's started flag allows the wait and which event is awaited. A
        // pending, active or device-marked flush also allows the wait.
        if (!(isRight ? IsRightPlotStarted : IsPlotStarted) && !FlushPending && !Flushing && !H2.IsFlush)
        {
            Log.PlotNotStartedWhenAwaitCompletion(Logger, H2.Name);
            return true;
        }

        try
        {
            using var tokenSource = new CancellationTokenSource(timeout);
            if (isRight)
            {
                await _rightPlotCompleteEvent.WaitAsync(tokenSource.Token).ConfigureAwait(false);
                // Returning inside the try means a right-side wait never touches the left-side
                // event.
                return true;
            }

            await _plotCompleteEvent.WaitAsync(tokenSource.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Follows the AwaitCycleComplete pattern for sub-cycles, without the running-plot case: when
    /// not sub-cycling and not flushing, it returns true at once.
    /// </summary>
    public async Task<bool> AwaitSubCycleComplete(int timeout)
    {
        if (!IsSubCycleStarted && !FlushPending && !Flushing && !H2.IsFlush)
        {
            Log.DeviceNotSubCyclingWhenAwaitCompletion(Logger, H2.Name);
            return true;
        }

        try
        {
            using var tokenSource = new CancellationTokenSource(timeout);
            await _subCycleCompleteEvent.WaitAsync(tokenSource.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the other waits, a missing tare only logs, and the wait goes ahead. The tare event
    /// stays set after the last tare ended, so such a call returns true at once. Before any tare
    /// has finished, it waits out the timeout and returns false.
    /// </summary>
    public async Task<bool> AwaitTareCommand(int timeout)
    {
        if (!IsTareInProgress)
        {
            Log.DeviceNotTaringWhenAwaitCompletion(Logger, H2.Name);
        }

        try
        {
            using var tokenSource = new CancellationTokenSource(timeout);
            await _tareEvent.WaitAsync(tokenSource.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears the four cycle wait events so that later waits block until fresh completion events
    /// arrive. The tare event is left as it is.
    /// </summary>
    public void ResetCycleCompleteEvents()
    {
        _plotCompleteEvent.Reset();
        _rightPlotCompleteEvent.Reset();
        _cycleCompleteEvent.Reset();
        _subCycleCompleteEvent.Reset();
    }

    /// <summary>
    /// Cancels the sources of any earlier initialization so their waiters return false, then
    /// creates new ones for UpdateIsInitializing to complete.
    /// </summary>
    internal void ResetInitializationCompletion()
    {
        _initializationStarted?.TrySetCanceled();
        _initializationComplete?.TrySetCanceled();
        _initializationStarted = new TaskCompletionSource<bool>();
        _initializationComplete = new TaskCompletionSource<bool>();
    }

    private void EnqueueEvent(EventHandler<VCGCycleEventArgs>? eventHandler, VCGCycleEventArgs args)
    {
        // With no subscriber, nothing is queued. HandleNextEvent then never runs for this
        // transition, so the matching wait event is neither reset nor set by it.
        if (eventHandler is null)
        {
            return;
        }

        Log.DeviceQueuingEvent(Logger, H2.Name, args.Type, args.Observer);
        // The delegate is captured now, so a subscriber added after this call does not receive the
        // queued event.
        _ = _eventChannel.TryWrite((eventHandler, args));
    }

    private async Task HandleNextEvent((EventHandler<VCGCycleEventArgs>?, VCGCycleEventArgs) @event,
        CancellationToken cancellationToken)
    {
        (EventHandler<VCGCycleEventArgs>? handler, VCGCycleEventArgs e) = @event;

        // The wait event is updated before the handler runs. For plots, observer 2 selects the
        // right-side event and any other observer number selects the left-side event.
        switch (e.Type)
        {
            case GrainGageDataType.Plot:
                if (e.IsStart)
                {
                    if (e.Observer is 2)
                    {
                        _rightPlotCompleteEvent.Reset();
                    }
                    else
                    {
                        _plotCompleteEvent.Reset();
                    }
                }
                else
                {
                    if (e.Observer is 2)
                    {
                        _rightPlotCompleteEvent.Set();
                    }
                    else
                    {
                        _plotCompleteEvent.Set();
                    }
                }

                break;
            case GrainGageDataType.Cycle:
                if (e.IsStart)
                {
                    // A cycle start re-arms the event, so waits that begin after this point block
                    // until the matching completion.
                    _cycleCompleteEvent.Reset();
                }
                else
                {
                    _cycleCompleteEvent.Set();
                    //I noticed a strange issue where the cycle wasn't showing as complete.  Possibly, the issue
                    //was related to some readings being overwritten or missed.  The delay should allow for
                    //different actions at this event notification.
                    await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                }

                break;
            case GrainGageDataType.SubCycle:
                if (e.IsStart)
                {
                    _subCycleCompleteEvent.Reset();
                }
                else
                {
                    _subCycleCompleteEvent.Set();
                }

                break;
            default:
                // Any other data type throws out of the channel callback before the handler is
                // invoked.
                throw new ArgumentOutOfRangeException();
        }

        // Logs the event as start or complete together with its observer, just before the handler
        // runs.
        Log.NotifyingEvent(Logger, H2.Name, e.Type, e.IsStart ? "start" : "complete", e.Observer);
        try
        {
            // An exception from a subscriber is logged and reported through RaiseErrorOccurred
            // with no retry or ignore action.
            await handler.InvokeAsync(this, e).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.LogException(Logger, exception);
            await RaiseErrorOccurred(new ErrorEventArgs(
                ELBELIA.Devices.Properties.Resource.An_error_occurred_while_handling_a_message_from_the_GrainGage, exception), null, null).ConfigureAwait(false);
        }
    }

    #region Properties and Variables

    /// <summary>
    /// Registers all five halt properties with the provider, each with a predicate that is true
    /// while the property value is true.
    /// </summary>
    public void RegisterHaltDependencies(TimeoutProvider dep)
    {
        dep.AddDependency(PlotHaltedProperty, halted => halted);
        dep.AddDependency(CycleHaltedProperty, halted => halted);
        dep.AddDependency(EvacHaltedProperty, halted => halted);
        dep.AddDependency(TareCheckHaltedProperty, halted => halted);
        dep.AddDependency(LimitSwitchHaltedProperty, halted => halted);
    }

    /// <summary>
    /// Overload that passes the given command's own TimeoutProvider to the overload above.
    /// </summary>
    public void RegisterHaltDependencies(VCGCommand command)
    {
        RegisterHaltDependencies(command.TimeoutProvider);
    }

    /// <summary>
    /// The ignore and retry helpers log the user's choice and send the matching control command
    /// through H2's control command set. RaiseErrorOccurred receives them as its retry and ignore
    /// actions.
    /// </summary>
    private Task IgnoreLimitSwitch()
    {
        Log.UserIndicatedToIgnoreLimitSwitch(Logger, H2.Name);
        return H2.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.LsIgnore);
    }

    private Task IgnoreTareWarning()
    {
        Log.UserIndicatedToIgnoreTareWarning(Logger, H2.Name);
        return H2.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TcIgnore);
    }

    private Task RetryLimitSwitch()
    {
        Log.UserIndicatedToRetryLimitSwitch(Logger, H2.Name);
        return H2.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.LsRetry);
    }

    private Task RetryTareCheck()
    {
        Log.UserIndicatedToRetryTareCheck(Logger, H2.Name);
        return H2.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TcRetry);
    }

    private async ValueTask UpdateCurrentCollectionMode(GatewayCollectionMode gatewayCollectionMode)
    {
        // Same change check as the boolean updates, using the enum's integer value. Example: mode
        // bytes 1, 1, 2 in three packets give a log and property write on the first, nothing on
        // the second, and another write on the third.
        int newValue = (int)gatewayCollectionMode;
        if (Interlocked.Exchange(
                ref _gatewayCollectionModeInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }
        // CollectionMode still returns the old mode here because the property is written on the
        // next line, so the log shows both old and new values.
        Log.CollectionModeChanged(Logger, H2.Name, CollectionMode, gatewayCollectionMode);
        await _collectionModeProperty.SetValueAsync(gatewayCollectionMode).ConfigureAwait(false);
    }

    /// <summary>
    ///     Updates the interlock and property for the cycle halted property
    /// </summary>
    private async ValueTask UpdateCycleHalted(bool cycleHalted)
    {
        // Interlocked.Exchange stores the new value and returns the previous one in a single step.
        // Equal values mean no change, and the method stops. Example: bit 1 after 1 returns early;
        // bit 0 after 1 logs and writes false.
        int newValue = cycleHalted ? 1 : 0;
        if (Interlocked.Exchange(ref _cycleHaltedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // CycleHalted is read before the write, so the log shows the old value next to the new
        // one.
        Log.CycleHaltedChanged(Logger, H2.Name, CycleHalted, cycleHalted);
        await CycleHaltedProperty.SetValueAsync(cycleHalted).ConfigureAwait(false);
    }

    /// <summary>
    ///     Updates the interlock and property for the awaiting confirm property
    /// </summary>
    private async ValueTask UpdateEvacConfirm(bool evacHalted)
    {
        int newValue = evacHalted ? 1 : 0;
        if (Interlocked.Exchange(ref _evacHaltedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        Log.AwaitingEvacChanged(Logger, H2.Name, EvacHalted, evacHalted);
        await EvacHaltedProperty.SetValueAsync(evacHalted).ConfigureAwait(false);
        // The confirmation event is raised only on the rising edge. Clearing the bit only updates
        // the property.
        if (evacHalted)
        {
            ConfirmEventArgs e = new();
            RaiseEvacConfirmationRequested(e);
        }
    }

    private async ValueTask UpdateFlushing(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        
        if (Interlocked.Exchange(
                ref _flushingInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // Flushing only logs its start or completion and writes the property. Events that depend
        // on it are raised by the cycle updates.
        if (isBitSet)
        {
            Log.VcgFlushStarted(Logger, H2.Name);
        }
        else
        {
            Log.VcgFlushCompleted(Logger, H2.Name);
        }

        await _flushingProperty.SetValueAsync(isBitSet).ConfigureAwait(false);
    }

    private async ValueTask UpdateFlushPending(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _flushPendingInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // A pending flush alone lets the Await methods go ahead even when nothing has started.
        if (isBitSet)
        {
            Log.VcgFlushPending(Logger, H2.Name);
        }
        else
        {
            Log.VcgFlushNoLongerPending(Logger, H2.Name);
        }

        await _flushPendingProperty.SetValueAsync(isBitSet).ConfigureAwait(false);
    }

    private async ValueTask UpdateHarvestModeActive(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _harvestModeActiveInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // Harvest mode entry and exit are logged. The property decides whether later starts count
        // as unexpected.
        if (isBitSet)
        {
            Log.VcgHarvestModeEntered(Logger, H2.Name);
        }
        else
        {
            Log.VcgHarvestModeExited(Logger, H2.Name);
        }

        await _harvestModeActiveProperty.SetValueAsync(isBitSet).ConfigureAwait(false);
    }

    private async ValueTask UpdateIsCycleStarted(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isCycleStartedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // The property is written before the checks and events below, so IsCycleStarted already
        // shows the new value to anything reading it from here on.
        await _isCycleStartedProperty.SetValueAsync(isBitSet).ConfigureAwait(false);

        // A start while harvest mode is off or collection is disabled is logged as unexpected,
        // unless external harvest cycles are expected. A completion in that state is not logged
        // this way.
        if (!HarvestModeActive || !H2.CollectionEnabled)
        {
            if (!ExternalHarvestCyclesExpected && isBitSet)
            {
                Log.VcgCycleStartedUnexpectedly(Logger, H2.Name);
            }
        }

        // Observer is 2 when the right side is active and 1 otherwise. IsRightActive has already
        // been updated from this packet.
        int observer = IsRightActive ? 2 : 1;
        bool isFlush = Flushing;
        if (isBitSet)
        {
            if (isFlush)
            {
                Log.VcgFlushCycleForObserverStarted(Logger, H2.Name, observer);
            }
            else
            {
                Log.VcgCycleForObserverStarted(Logger, H2.Name, observer);
            }

            // Start and completion events carry observer, flush flag, data type and edge, and are
            // queued for HandleNextEvent.
            RaiseVCGCycleStart(new VCGCycleEventArgs(observer, isFlush, GrainGageDataType.Cycle, true));
        }
        else
        {
            if (isFlush)
            {
                Log.VcgFlushCycleForObserverCompleted(Logger, H2.Name, observer);
            }
            else
            {
                Log.VcgCycleForObserverCompleted(Logger, H2.Name, observer);
            }

            RaiseVCGCycleComplete(new VCGCycleEventArgs(observer, isFlush, GrainGageDataType.Cycle, false));
        }
    }
    private async ValueTask UpdateIsInitializing(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isInitializingInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // The log reads IsInitializing before the write, which gives the old value. The check
        // below reads it after the write, which gives the new value.
        Log.DeviceInitializingChanged(Logger, H2.Name, IsInitializing, isBitSet);
        await _isInitializingProperty.SetValueAsync(isBitSet).ConfigureAwait(false);
        // The rising edge completes the started source and the falling edge the completion source.
        // TrySetResult does nothing on a source already completed or canceled, and the null check
        // skips both while no sources exist.
        if (IsInitializing)
        {
            _ = _initializationStarted?.TrySetResult(true);
        }
        else
        {
            _ = _initializationComplete?.TrySetResult(true);
        }
    }

    private async ValueTask UpdateIsMeasurementStarted(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isMeasurementStartedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // Measurement start and end are only logged and stored; no event or wait depends on them
        // in this class.
        if (isBitSet)
        {
            Log.VcgMeasurementStarted(Logger, H2.Name);
        }
        else
        {
            Log.VcgMeasurementCompleted(Logger, H2.Name);
        }

        await _isMeasurementStartedProperty.SetValueAsync(isBitSet).ConfigureAwait(false);
    }

    private async ValueTask UpdateIsPlotStarted(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isPlotStartedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // Logged before the write and before the checks below, whatever else those checks report.
        Log.VcgPlotStateChanged(Logger, H2.Name, isBitSet ? "Started" : "Completed");

        await _isPlotStartedProperty.SetValueAsync(isBitSet).ConfigureAwait(false);

        //this should only occur when the gateway was not cycling.  This should
        //only occur when the jumper on the gateway is not installed.
        if (!HarvestModeActive && !ExternalHarvestCyclesExpected && isBitSet)
        {
            Log.PlotStartedUnexpectedly(Logger, H2.Name);
        }

        // These checks only log. They run after the write, so IsPlotStarted here holds the new
        // value.
        if (IsRightPlotStarted && IsPlotStarted)
        {
            Log.RightPlotAlreadyStartedWhenLeftPlotStarted(Logger, H2.Name);
        }

        if (IsCycleStarted)
        {
            Log.CycleStartedBeforePlotStarted(Logger, H2.Name);
        }

        // Left plot events always use observer 1. The right side is handled by
        // UpdateIsRightPlotStarted with observer 2.
        bool isFlush = Flushing;
        if (isBitSet)
        {
            Log.VcgPlotForObserverStarted(Logger, H2.Name, 1);
            RaiseVCGPlotStart(new VCGCycleEventArgs(1, isFlush, GrainGageDataType.Plot, true));
        }
        else
        {
            Log.VcgPlotForObserverCompleted(Logger, H2.Name, 1);
            RaiseVCGPlotComplete(new VCGCycleEventArgs(1,
                true, GrainGageDataType.Plot, false));
        }
    }

    private async ValueTask UpdateIsRightActive(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isRightActiveInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }
        
        // IsRightActive is read before the write, so the log shows the change from the old value
        // to the new one.
        Log.IsRightActiveChanged(Logger, H2.Name, IsRightActive, isBitSet);
        await _isRightActiveProperty.SetValueAsync(isBitSet).ConfigureAwait(false);

        // After the write, an active right side without a right plot started is logged. If a left
        // plot is still running during a flush at that moment, a warning is added.
        if (!IsRightPlotStarted && IsRightActive)
        {
            Log.RightPlotNotStartedWhenRightBecameActive(Logger, H2.Name);
            if (IsPlotStarted && Flushing)
            {
                Log.LeftPlotNotCompletedWhenRightBecameActive(Logger, H2.Name);
            }
        }
    }

    private async ValueTask UpdateIsRightPlotStarted(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isRightPlotStartedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        await _isRightPlotStartedProperty.SetValueAsync(isBitSet).ConfigureAwait(false);

        // Same unexpected-start check as the left plot, on the rising edge only.
        if (isBitSet && !HarvestModeActive && !ExternalHarvestCyclesExpected)
        {
            Log.RightPlotStartedUnexpectedly(Logger, H2.Name);
        }

        bool isFlush = Flushing;

        // If a cycle is still marked started when the right plot flag changes, and the device
        // reports cycling for observer 1, a cycle completion for observer 1 is queued before the
        // right plot event. This happens on either edge of the right plot bit.
        if (IsCycleStarted)
        {
            Log.RightCycleStartedBeforePlotStarted(Logger, H2.Name);
            if (H2.IsCycling && H2.CurrentObserver == 1)
            {
                Log.CompletingLeftCycleBecauseRightIsStarting(Logger, H2.Name);
                RaiseVCGCycleComplete(new VCGCycleEventArgs(1, isFlush, GrainGageDataType.Cycle, false));
            }
        }

        if (isBitSet)
        {
            Log.VcgPlotForObserverStarted(Logger, H2.Name, 2);
            // Right plot events always carry observer 2, which HandleNextEvent maps to the right
            // plot wait event.
            RaiseVCGPlotStart(new VCGCycleEventArgs(2, isFlush, GrainGageDataType.Plot, true));
        }
        else
        {
            Log.VcgPlotForObserverCompleted(Logger, H2.Name, 2);
            RaiseVCGPlotComplete(new VCGCycleEventArgs(2, true, GrainGageDataType.Plot, false));
        }
    }

    private async ValueTask UpdateIsSubCycleStarted(bool isBitSet)
    {
        int newValue = isBitSet ? 1 : 0;
        if (Interlocked.Exchange(ref _isSubCycleStartedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        await _isSubCycleStartedProperty.SetValueAsync(isBitSet).ConfigureAwait(false);

        // Unlike the cycle check, this one does not look at whether collection is enabled.
        if (!HarvestModeActive && !ExternalHarvestCyclesExpected && isBitSet)
        {
            Log.VcgSubCycleStartedUnexpectedly(Logger, H2.Name);
        }

        // Observer and flush flag are chosen as in UpdateIsCycleStarted.
        int observer = IsRightActive ? 2 : 1;
        bool isFlush = Flushing;
        if (isBitSet)
        {
            if (isFlush)
            {
                Log.VcgFlushSubCycleForObserverStarted(Logger, H2.Name, observer);
            }
            else
            {
                Log.VcgSubCycleForObserverStarted(Logger, H2.Name, observer);
            }
            RaiseVCGSubCycleStart(new VCGCycleEventArgs(observer, isFlush, GrainGageDataType.SubCycle, true));
        }
        else
        {
            if (isFlush)
            {
                Log.VcgFlushSubCycleForObserverCompleted(Logger, H2.Name, observer);
            }
            else
            {
                Log.VcgSubCycleForObserverCompleted(Logger, H2.Name, observer);
            }

            RaiseVCGSubCycleComplete(new VCGCycleEventArgs(observer, isFlush, GrainGageDataType.SubCycle, false));
        }
    }

    private async ValueTask UpdateIsTareInProgress(bool taring)
    {
        int newValue = taring ? 1 : 0;
        if (Interlocked.Exchange(
                ref _isTareInProgressInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // The old value is logged from IsTareInProgress before the write.
        Log.TaringChanged(Logger, H2.Name, IsTareInProgress, taring);
        await _isTareInProgressProperty.SetValueAsync(taring).ConfigureAwait(false);
        // The changed event's old value is built as the negation of the new one. That holds
        // because execution only gets here on a change.
        await RaiseIsTareInProgressChanged(new DevicePropertyChangedEventArgs<bool>(_isTareInProgressProperty,
            !taring, taring)).ConfigureAwait(false);

        // The tare event is reset on the rising edge and set on the falling edge. TareCheckComplete
        // is raised only when the last tare command sent was a tare check.
        if (taring)
        {
            _tareEvent.Reset();
            return;
        }

        _tareEvent.Set();

        // TareCheckComplete is raised only when the control commands record a tare check as the
        // last tare command sent.
        if (H2.VcgCommands.H2ControlCommands.LastTareCommandType != Rpdo1Command.TareCommandType.TareCheck)
        {
            return;
        }

        TareCheckComplete?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resolves the halted actuator from byte 4 on every packet. The halt counts as changed when
    /// either the halt bit or the resolved actuator differs from the previous packet.
    /// </summary>
    private async ValueTask UpdateLimitSwitchHaltConfirm(bool limitSwitchHalted, byte haltedActuatorNumber)
    {
        /*
        * when a limit switch is detected open during the
        * gate closing any open act, set limit switch haltedActive bit
        * "halt active" signal is still being transmitted indicating that all limit switches are
        * closed even though one of the switches switch did detect highlimit switch halt is cleared
        * when you try to override or close the gate
        * if the limit switch is set to closed, we should check if the override now works
        */

        if (haltedActuatorNumber != 0)
        {
            //there can be none in an instance when the vcg was used in windrow mode.
            //The assumption being that there isn't a VCG actuator that has an index of HA.
            HaltedActuator = H2.Actuators.OfType<IGateActuator>()
                .FirstOrDefault(n => n.AbsoluteActuatorNumber == haltedActuatorNumber);
            // With no matching gate actuator, HaltedActuator stays null and the number is logged
            // in hex.
            if (HaltedActuator == null)
            {
                Log.GatewayReportedWaitingOnNonExistentActuator(Logger, H2.Name, haltedActuatorNumber);
            }
        }
        else
        {
            // Byte value 0 names no actuator.
            HaltedActuator = null;
        }

        int newValue = limitSwitchHalted ? 1 : 0;
        // The exchange always runs first, so the interlock is updated even when the actuator
        // comparison decides the result. Example: the bit stays 1 while byte 4 moves from 3 to 5,
        // both matching gate actuators. The bit values match but the actuators differ, so the
        // property is written again and a new error is raised.
        if (Interlocked.Exchange(
                ref _limitSwitchHaltedInterlock, newValue) is var oldValue
            && oldValue == newValue
            && HaltedActuator == _lastHaltedActuator)
        {
            return;
        }

        Log.AwaitingLimitSwitchConfirm(Logger, H2.Name, HaltedActuator?.AbsoluteActuatorNumber ?? 0,
            limitSwitchHalted);
        // Written even when only the actuator changed and the bit itself did not.
        await LimitSwitchHaltedProperty.SetValueAsync(limitSwitchHalted).ConfigureAwait(false);
        // Each reported halt raises a retryable, non-abortable error that names the actuator, or
        // an unknown one. The call is not awaited, so packet processing continues while the user
        // decides.
        if (limitSwitchHalted)
        {
            ErrorEventArgs e = new(
                string.Format(Resources.Tpdo1Command_UpdateLimitSwitchHaltConfirm_A_limit_switch_timeout_occurred_on_the_GrainGage_for__0_,
                    HaltedActuator?.Name ??
                    Resources.Tpdo1Command_UpdateLimitSwitchHaltConfirm_an_unknown_actuator))
            {
                Caption = ELBELIA.Devices.Properties.Resource.LimitSwitchTimeout,
                CanRetry = true,
                CanAbort = false
            };
            //this is used instead of the event aggregator so that it can be "handled" before it is sent out to the
            //the central error event handler.
            RaiseErrorOccurred(e, RetryLimitSwitch, IgnoreLimitSwitch)
                .SafeFireAndForget();
        }

        // Stored on every path past the early return. When the early return is taken, it already
        // equals HaltedActuator.
        _lastHaltedActuator = HaltedActuator;
    }

    private async ValueTask UpdatePlotHalted(bool plotHalted)
    {
        int newValue = plotHalted ? 1 : 0;
        if (Interlocked.Exchange(
                ref _plotHaltedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // PlotHalted is read before the write, so the log shows the old value beside the new one.
        Log.PlotHaltedChanged(Logger, H2.Name, PlotHalted, plotHalted);
        await PlotHaltedProperty.SetValueAsync(plotHalted).ConfigureAwait(false);
    }

    private async ValueTask UpdateStateMachineState(StateMachineState stateMachineState)
    {
        // The state is cast through byte, matching the single payload byte it was read from.
        int newValue = (byte)stateMachineState;
        if (Interlocked.Exchange(
                ref _stateMachineStateInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        // State still returns the previous value here, since the write follows.
        Log.StateChanged(Logger, H2.Name, State, stateMachineState);
        await _stateProperty.SetValueAsync(stateMachineState).ConfigureAwait(false);
    }

    private async ValueTask UpdateTareHaltConfirm(bool tareCheckHalted)
    {
        int newValue = tareCheckHalted ? 1 : 0;
        if (Interlocked.Exchange(
                ref _tareCheckHaltedInterlock, newValue) is var oldValue
            && oldValue == newValue)
        {
            return;
        }

        await TareCheckHaltedProperty.SetValueAsync(tareCheckHalted).ConfigureAwait(false);

        // Only the rising edge raises the error. Its retry and ignore actions send the tare-check
        // retry or ignore command.
        if (tareCheckHalted)
        {
            Log.PlotHaltedOnTareWarning(Logger, H2.Name);
            // When the device's HaltOnTareWarning is false, the halt is logged as not enabled, and
            // the error below is still raised.
            if (H2.HaltOnTareWarning == false)
            {
                Log.CycleHaltedOnTareWarningButNotEnabled(Logger, H2.Name);
            }

            ErrorEventArgs e = new(Resources.Tpdo1Command_UpdateTareHaltConfirm_A_tare_warning_occurred_on_the_GrainGage,
                new TareException())
            {
                Caption = ELBELIA.Devices.Properties.Resource.TareWarning,
                CanRetry = true,
                CanAbort = false
            };
            //this is used instead of the event aggregator so that it can be "handled" before it is sent out to the
            //the central error event handler.
            RaiseErrorOccurred(e, RetryTareCheck, IgnoreTareWarning)
                .SafeFireAndForget();
        }
    }

    /// <summary>
    /// async void because it is an event handler; the work is passed to e.HandleAsync. It writes
    /// false to the plot, cycle and sub-cycle properties only. The interlock fields, the wait
    /// events and the event channel are left as they were.
    /// </summary>
    private async void WhenDeviceDisables(object? sender, AsyncCancelEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            await _isPlotStartedProperty.SetValueAsync(false).ConfigureAwait(false);
            await _isCycleStartedProperty.SetValueAsync(false).ConfigureAwait(false);
            await _isSubCycleStartedProperty.SetValueAsync(false).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private static partial class Log
    {
        /// <summary>
        /// Source-generated logging methods. Each placeholder in a message template is matched to a
        /// method parameter by name.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} not cycling when await cycle completion")]
        public static partial void DeviceNotCyclingWhenAwaitCycleCompletion(ILogger logger, string vcgDevice);
        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} plot not started when await cycle completion")]
        public static partial void PlotNotStartedWhenAwaitCycleCompletion(ILogger logger, string vcgDevice);
        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} assume await cycle completion for next cycle")]
        public static partial void AssumeAwaitCycleCompletionForNextCycle(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} not initializing when await completion")]
        public static partial void DeviceNotInitializingWhenAwaitCompletion(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} plot not started when await completion")]
        public static partial void PlotNotStartedWhenAwaitCompletion(ILogger logger, string vcgDevice);
        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} device not sub cycling when await completion")]
        public static partial void DeviceNotSubCyclingWhenAwaitCompletion(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} device not taring when await completion")]
        public static partial void DeviceNotTaringWhenAwaitCompletion(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information,
            Message = "{VcgDevice} message not handled will be ignored: {Message}")]
        public static partial void MessageNotHandledWillBeIgnored(ILogger logger, string vcgDevice, string message);

        /// <summary>
        /// Logs at error level with the exception attached and a fixed message that carries no
        /// device name.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "An unknown error occurred")]
        public static partial void LogException(ILogger logger, Exception exception);

        /// <summary>
        /// Written when an event is queued, and paired with NotifyingEvent when HandleNextEvent
        /// later invokes the handler.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} queuing event {GrainGageDataType} for observer {Observer}")]
        public static partial void DeviceQueuingEvent(ILogger logger, string vcgDevice, GrainGageDataType grainGageDataType, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} notifying event {GrainGageDataType} {EventState} for observer {Observer}")]
        public static partial void NotifyingEvent(ILogger logger, string vcgDevice, GrainGageDataType grainGageDataType, string eventState, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} user indicated to ignore limit switch")]
        public static partial void UserIndicatedToIgnoreLimitSwitch(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} user indicated to ignore tare warning")]
        public static partial void UserIndicatedToIgnoreTareWarning(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} user indicated to retry limit switch")]
        public static partial void UserIndicatedToRetryLimitSwitch(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} user indicated to retry tare check")]
        public static partial void UserIndicatedToRetryTareCheck(ILogger logger, string vcgDevice);


        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} collection mode changed from {FromMode} to {ToMode}")]
        public static partial void CollectionModeChanged(ILogger logger, string vcgDevice, GatewayCollectionMode fromMode, GatewayCollectionMode toMode);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} cycle halted changed from {FromState} to {ToState}")]
        public static partial void CycleHaltedChanged(ILogger logger, string vcgDevice, bool fromState, bool toState);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} awaiting evac changed from {FromEvacHalted} to {ToEvacHalted}")]
        public static partial void AwaitingEvacChanged(ILogger logger, string vcgDevice, bool fromEvacHalted, bool toEvacHalted);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush started")]
        public static partial void VcgFlushStarted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush completed")]
        public static partial void VcgFlushCompleted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush pending")]
        public static partial void VcgFlushPending(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush no longer pending")]
        public static partial void VcgFlushNoLongerPending(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG harvest mode entered")]
        public static partial void VcgHarvestModeEntered(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG harvest mode exited")]
        public static partial void VcgHarvestModeExited(ILogger logger, string vcgDevice);

        /// <summary>
        /// The unexpected-start messages log at error level, while normal transitions log at
        /// information level.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} VCG cycle started unexpectedly")]
        public static partial void VcgCycleStartedUnexpectedly(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush cycle for observer {Observer} started")]
        public static partial void VcgFlushCycleForObserverStarted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG cycle for observer {Observer} started")]
        public static partial void VcgCycleForObserverStarted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush cycle for observer {Observer} completed")]
        public static partial void VcgFlushCycleForObserverCompleted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG cycle for observer {Observer} completed")]
        public static partial void VcgCycleForObserverCompleted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} initializing changed from {FromState} to {ToState}")]
        public static partial void DeviceInitializingChanged(ILogger logger, string vcgDevice, bool fromState, bool toState);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG measurement started")]
        public static partial void VcgMeasurementStarted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG measurement completed")]
        public static partial void VcgMeasurementCompleted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG Plot {ToState}")]
        public static partial void VcgPlotStateChanged(ILogger logger, string vcgDevice, string toState);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} plot started unexpectedly")]
        public static partial void PlotStartedUnexpectedly(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} right plot was already started when left plot started")]
        public static partial void RightPlotAlreadyStartedWhenLeftPlotStarted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{VcgDevice} cycle started before plot started")]
        public static partial void CycleStartedBeforePlotStarted(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG plot for observer {Observer} started")]
        public static partial void VcgPlotForObserverStarted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG plot for observer {Observer} completed")]
        public static partial void VcgPlotForObserverCompleted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} is right active change from {FromRightActive} to {ToRightActive}")]
        public static partial void IsRightActiveChanged(ILogger logger, string vcgDevice, bool fromRightActive, bool toRightActive);

        [LoggerMessage(Level = LogLevel.Debug, Message = "{VcgDevice} right plot was not started when right became active")]
        public static partial void RightPlotNotStartedWhenRightBecameActive(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{VcgDevice} left plot does not appear to have completed when right became active")]
        public static partial void LeftPlotNotCompletedWhenRightBecameActive(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} right Plot started unexpectedly")]
        public static partial void RightPlotStartedUnexpectedly(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{VcgDevice} right cycle started before plot started")]
        public static partial void RightCycleStartedBeforePlotStarted(ILogger logger, string vcgDevice);

        /// <summary>
        /// Logged when UpdateIsRightPlotStarted queues a synthetic cycle completion for observer 1.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} completing left cycle because the right has indicated it is starting")]
        public static partial void CompletingLeftCycleBecauseRightIsStarting(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} VCG sub cycle started unexpectedly")]
        public static partial void VcgSubCycleStartedUnexpectedly(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush sub cycle for observer {Observer} started")]
        public static partial void VcgFlushSubCycleForObserverStarted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG sub cycle for observer {Observer} started")]
        public static partial void VcgSubCycleForObserverStarted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG flush sub cycle for observer {Observer} completed")]
        public static partial void VcgFlushSubCycleForObserverCompleted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} VCG sub cycle for observer {Observer} completed")]
        public static partial void VcgSubCycleForObserverCompleted(ILogger logger, string vcgDevice, int observer);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} taring changed from {FromState} to {ToState}")]
        public static partial void TaringChanged(ILogger logger, string vcgDevice, bool fromState, bool toState);

        /// <summary>
        /// {Actuator:X2} formats the actuator number as two hex digits.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "{VcgDevice} gateway reported waiting on non-existent actuator {Actuator:X2}.")]
        public static partial void GatewayReportedWaitingOnNonExistentActuator(ILogger logger, string vcgDevice, int actuator);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} awaiting limit switch confirm act {Actuator:X2}: {IsHalted}.")]
        public static partial void AwaitingLimitSwitchConfirm(ILogger logger, string vcgDevice, int actuator, bool isHalted);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} plot halted changed from {FromState} to {ToState}")]
        public static partial void PlotHaltedChanged(ILogger logger, string vcgDevice, bool fromState, bool toState);

        [LoggerMessage(Level = LogLevel.Information, Message = "{VcgDevice} state changed from {FromState} to {ToState}")]
        public static partial void StateChanged(ILogger logger, string vcgDevice, StateMachineState fromState, StateMachineState toState);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{VcgDevice} plot halted on tare warning")]
        public static partial void PlotHaltedOnTareWarning(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} cycle halted on tare warning, but halt on tare warning was not enabled")]
        public static partial void CycleHaltedOnTareWarningButNotEnabled(ILogger logger, string vcgDevice);
    }

    #endregion Properties and Variables
}
