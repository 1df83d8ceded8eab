/*
 * Exposes the state of the CCI node of a VCG device as registered device properties, all shown in
 * a "System"/"CCI" diagnostic grouping, and turns changes of its two sub-sampler lock flags into
 * collection-halt and warning events. The constructor builds the command helper and grouping
 * before RegisterProperties runs, because registration attaches every property to that grouping.
 * When the base class reports a property change, RaiseDevicePropertyChanged logs it and, for
 * LockWeighBucket or LockCycleStart, updates CollectionHalted through
 * RaiseCollectionHaltedChanged; InvalidateCollectionHalt sets the same halted state on demand.
 * SendRpdo1 sends the pending command data, feeds that same data back through reply processing and
 * then clears RemoteCycleStart.
 */
using System.Linq.Expressions;

using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

public class CciModule : VCGModule, IGrainGageTypeMonitor
{
    /// <summary>
    /// DiagnosticGrouping must be assigned before RegisterProperties is called, since every
    /// registration passes it to AsDiagnostic; moving the call earlier would register against a
    /// null grouping.
    /// </summary>
    public CciModule(IVCGDevice device, ILoggerFactory loggerFactory) : base(device, nameof(CciModule), loggerFactory)
    {
        CciCommands = new CciCommands(this, device, loggerFactory);
        DiagnosticGrouping = new DevicePropertyGrouping("System", "CCI");

        RegisterProperties();
    }

    /// <summary>
    /// Read through the device on each access, so it follows any change of the CCI node id.
    /// </summary>
    public byte Address => VCG.CCINodeId;
    public CciCommands CciCommands { get; }
    public double ChamberVolume
    {
        get => GetPropertyValue(() => ChamberVolume);
        set => SetPropertyValue(() => ChamberVolume, value);
    }

    /// <summary>
    /// Kept, like IsTopGateClosedDeviceProperty, so OnGrainGageTypeChanged can remove it from the
    /// diagnostic grouping and add it back later.
    /// </summary>
    public DeviceProperty ChamberVolumeDeviceProperty { get; private set; }

    /// <summary>
    /// Written only by RaiseCollectionHaltedChanged, so it always matches the IsHalted of the last
    /// raised CollectionHaltedChanged event.
    /// </summary>
    public bool CollectionHalted { get; private set; }

    /// <summary>
    ///     Gets the diagnostic property grouping associated with the VCG.
    /// </summary>
    public DevicePropertyGrouping DiagnosticGrouping { get; }

    public override string DisplayName => "CCI";

    /// <summary>
    /// The gate and status flags are stored by string key; the key must match the property name,
    /// because RaiseDevicePropertyChanged compares e.Property.Name against these strings.
    /// </summary>
    public bool IsBottomGateClosed
    {
        get => GetValue<bool>("IsBottomGateClosed");
        set => SetValue(value, "IsBottomGateClosed");
    }

    public bool IsChamberCalibrationInProgress
    {
        get => GetValue<bool>("IsChamberCalibrationInProgress");
        set => SetValue(value, "IsChamberCalibrationInProgress");
    }

    public bool IsCycling
    {
        get => GetValue<bool>("IsCycling");
        set => SetValue(value, "IsCycling");
    }

    public bool IsFlushCycleRequest
    {
        get => GetValue<bool>("IsFlushCycleRequest");
        set => SetValue(value, "IsFlushCycleRequest");
    }

    public bool IsFlushing
    {
        get => GetValue<bool>("IsFlushing");
        set => SetValue(value, "IsFlushing");
    }

    public bool IsIdle
    {
        get => GetValue<bool>("IsIdle");
        set => SetValue(value, "IsIdle");
    }

    public bool IsIsolationGateClosed
    {
        get => GetValue<bool>("IsIsolationGateClosed");
        set => SetValue(value, "IsIsolationGateClosed");
    }

    public bool IsReadyToFill
    {
        get => GetValue<bool>("IsReadyToFill");
        set => SetValue(value, "IsReadyToFill");
    }

    public bool IsRightActive
    {
        get => GetValue<bool>("IsRightActive");
        set => SetValue(value, "IsRightActive");
    }

    public bool IsTopGateClosed
    {
        get => GetValue<bool>("IsTopGateClosed");
        set => SetValue(value, "IsTopGateClosed");
    }

    public DeviceProperty IsTopGateClosedDeviceProperty { get; private set; }

    /// <summary>
    /// Both timestamps are left out of the change log in RaiseDevicePropertyChanged.
    /// </summary>
    public DateTime LastCciRpdo
    {
        get => GetPropertyValue(() => LastCciRpdo);
        set => SetPropertyValue(() => LastCciRpdo, value);
    }

    public DateTime LastCciTpdo
    {
        get => GetPropertyValue(() => LastCciTpdo);
        set => SetPropertyValue(() => LastCciTpdo, value);
    }

    public bool LockCycleStart
    {
        get => GetValue<bool>("LockCycleStart");
        set => SetValue(value, "LockCycleStart");
    }

    public bool LockWeighBucket
    {
        get => GetValue<bool>("LockWeighBucket");
        set => SetValue(value, "LockWeighBucket");
    }

    public override string ModuleName => "CCI";

    /// <summary>
    /// Cleared by SendRpdo1 after each send, so a remote cycle request is sent once.
    /// </summary>
    public bool RemoteCycleStart
    {
        get => GetValue<bool>("RemoteCycleStart");
        set => SetValue(value, "RemoteCycleStart");
    }

    public double TripVolume
    {
        get => GetPropertyValue(() => TripVolume);
        set => SetPropertyValue(() => TripVolume, value);
    }

    public event EventHandler<CollectionHaltedEventArgs>? CollectionHaltedChanged;

    /// <summary>
    ///     Checks whether the sub-sampler locks prevent a flush cycle and, if so, marks the collection as halted.
    /// </summary>
    /// <returns>True if the collection has been halted by the sub-sampler otherwise it's false</returns>
    public bool InvalidateCollectionHalt()
    {
        // Either lock alone is enough to halt; with both clear nothing is raised and
        // CollectionHalted keeps its current value.
        if (LockCycleStart || LockWeighBucket)
        {
            Logger.LogWarning("The flush cycle start was prevented by the sub-sampler (CCI)");

            RaiseCollectionHaltedChanged(new CollectionHaltedEventArgs(Resources.CciModule_InvalidateCollectionHalt_Flush_cycle_locked_by_Sub_Sampler, isHalted: true));
            return true;
        }

        return false;
    }

    public void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
    {
        // Stationary and ELWS count as stationary-capable; any other type does not. For example, a
        // change from a non-capable type to Stationary sets wasNotStationaryCapable true and
        // isNotStationaryCapable false, so the first branch runs.
        var wasNotStationaryCapable = e.OldValue is not (GrainGageType.Stationary or GrainGageType.ELWS);
        var isNotStationaryCapable = e.NewValue is not (GrainGageType.Stationary or GrainGageType.ELWS);

        // A change between two capable types, or between two non-capable types, changes neither
        // flag pair and leaves the grouping as it is.
        if (wasNotStationaryCapable && !isNotStationaryCapable)
        {
            UnregisterDiagnostic(IsTopGateClosedDeviceProperty, DiagnosticGrouping);
            UnregisterDiagnostic(ChamberVolumeDeviceProperty, DiagnosticGrouping);
        }

        // Moving from a capable type to any other type puts both properties back into the
        // diagnostic grouping.
        if (!wasNotStationaryCapable && isNotStationaryCapable)
        {
            IsTopGateClosedDeviceProperty.AsDiagnostic(DiagnosticGrouping);
            ChamberVolumeDeviceProperty.AsDiagnostic(DiagnosticGrouping);
        }
    }

    /// <summary>
    /// Used both by RaiseDevicePropertyChanged and by outside callers to publish a warning from
    /// this module.
    /// </summary>
    public void RaiseWarning(WarningEventArgs warningEventArgs)
    {
        Warning?.Invoke(this, warningEventArgs);
    }

    public async Task SendRpdo1()
    {
        // SendData is read before Send is awaited, and that snapshot is what ProcessReply
        // receives.
        var data = CciCommands.SendData;

        await CciCommands.Send().ConfigureAwait(false);
        // The sent data is processed as if it had been received, so the module's properties are
        // updated from the same payload.
        await CciCommands.ProcessReply(new CanDataReceivedEventArgs(data)).ConfigureAwait(false);

        // reset the message...
        RemoteCycleStart = false;
    }

    public event EventHandler<WarningEventArgs>? Warning;

    /// <summary>
    /// CollectionHalted is set before handlers run, so a handler reading it sees the new state.
    /// </summary>
    protected virtual void RaiseCollectionHaltedChanged(CollectionHaltedEventArgs e)
    {
        CollectionHalted = e.IsHalted;
        CollectionHaltedChanged?.Invoke(this, e);
    }

    protected override async ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs e)
    {
        // The base call runs first; the lock handling below then works on the change it has
        // already published.
        await base.RaiseDevicePropertyChanged(e).ConfigureAwait(false);

        if (e.Property.Name != "LastCciTpdo" && e.Property.Name != "LastCciRpdo")
        {
            Logger.LogInformation("{0} changed from '{1}' to '{2}'", e.Property.Name, e.OldValue, e.NewValue);
        }

        // Update the overall state based on the changed property...
        var oldBucketLock = false;
        // All four locals start false, so for any property other than the two locks both
        // comparisons below are equal and nothing further happens.
        var newBucketLock = false;

        var oldStartLock = false;
        var newStartLock = false;
        
        if (e.Property.Name == "LockWeighBucket")
        {
            // Assumes the lock properties always report non-null boolean old and new values; the
            // null-forgiving operator only silences the compiler.
            oldBucketLock = (bool)e.OldValue!;
            newBucketLock = (bool)e.NewValue!;
        }
        else if (e.Property.Name == "LockCycleStart")
        {
            oldStartLock = (bool)e.OldValue!;
            newStartLock = (bool)e.NewValue!;
        }

        // did the weigh bucket lock option change
        if (oldBucketLock != newBucketLock)
        {
            // and we have a 'new' locked value
            if (newBucketLock) // bucket is locked
            {
                Logger.LogInformation("Weigh bucket was locked by the sub-sampler");

                // A new bucket lock both halts collection and raises a warning; unlocking clears
                // the halt with a null message.
                RaiseCollectionHaltedChanged(new CollectionHaltedEventArgs(Resources.CciModule_RaiseDevicePropertyChanged_Weigh_Bucket_locked_by_Sub_Sampler, isHalted: true));
                RaiseWarning(new WarningEventArgs(Resources.CciModule_RaiseDevicePropertyChanged_A_CAN_device_has_halted_the_GrainGage_evacuation__CCI__));
            }
            else
            {
                Logger.LogInformation("Weigh bucket was unlocked by the sub-sampler");

                RaiseCollectionHaltedChanged(new CollectionHaltedEventArgs(null, isHalted: false));
            }
        }

        // Locking cycle start only logs here; the halt for it is raised by
        // InvalidateCollectionHalt.
        if (oldStartLock != newStartLock)
        {
            // and we have a 'new' locked value
            if (newStartLock) // Cycle start is locked
            {
                Logger.LogInformation("Cycle start was locked by the sub-sampler");
            }
            else
            {
                Logger.LogInformation("Cycle was unlocked by the sub-sampler");

                // The halt is cleared only if the bucket is not also locked. Example:
                // LockCycleStart goes true to false while LockWeighBucket is false and
                // CollectionHalted is true, so an unhalted event is raised; with LockWeighBucket
                // still true the halt stays.
                if (!LockWeighBucket && CollectionHalted)
                {
                    RaiseCollectionHaltedChanged(new CollectionHaltedEventArgs(null, isHalted: false));
                }
            }
        }
    }

    private void RegisterProperties()
    {
        // The top gate and chamber volume registrations are stored because OnGrainGageTypeChanged
        // regroups them.
        IsTopGateClosedDeviceProperty = RegisterProperty<bool>(() => IsTopGateClosed, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Top_Gate_Closed), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsIdle, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Idle), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsCycling, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Cycling), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsBottomGateClosed, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Bottom_Gate_Closed), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsFlushing, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Flushing), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsIsolationGateClosed, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Isolation_Gate_Closed), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsFlushCycleRequest, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Flush_cycle_Requested), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<bool>(() => IsReadyToFill, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Ready_to_Fill), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);

        // The two volume values get default value metadata with no formatter, unlike the yes/no
        // flags above.
        ChamberVolumeDeviceProperty = RegisterProperty<double>(() => ChamberVolume, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Chamber_Volume), new DevicePropertyValueMetadata()).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty<double>(() => TripVolume, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Trip_Volume), new DevicePropertyValueMetadata()).AsDiagnostic(DiagnosticGrouping);

        // Both timestamps use a date formatter; their change events are not logged.
        RegisterProperty(() => LastCciTpdo, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Last_CCI_TPDO, Resources.CciModule_RegisterProperties_The_last_time_the_CCI_sent_a_TPDO, true), new DevicePropertyValueMetadata(new DateValueFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty(() => RemoteCycleStart, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Remote_Cycle_Request, true), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty(() => LockWeighBucket, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Weigh_Bucket_Lock, true), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty(() => LockCycleStart, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Cycle_Start_Lock, true), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty(() => LastCciRpdo, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Last_CCI_Command, Resources.CciModule_RegisterProperties_The_last_time_the_CCI_received_an_RPDO, true), new DevicePropertyValueMetadata(new DateValueFormatter())).AsDiagnostic(DiagnosticGrouping);

        RegisterProperty(() => IsChamberCalibrationInProgress, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Chamber_Calibration_In_Progress), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
        RegisterProperty(() => IsRightActive, new DevicePropertyMetadata(Resources.CciModule_RegisterProperties_Is_Right_Active), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(DiagnosticGrouping);
    }
}

/// <summary>
/// Carries the halted state and a message; the message is null when a halt is cleared.
/// </summary>
public class CollectionHaltedEventArgs : EventArgs
{
    public CollectionHaltedEventArgs(string? message, bool isHalted)
    {
        Message = message;
        IsHalted = isHalted;
    }

    public bool IsHalted { get; }

    public string? Message { get; }
}
