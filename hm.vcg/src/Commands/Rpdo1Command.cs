/*
 * Builds the six-byte RPDO1 CAN packet that carries request flags to the gateway. It also tracks
 * each request until the gateway's TPDO1 status shows it took effect. Send(Commands) sets the
 * flags for one request, adds it to the pending list and sends. ProcessReply compares each later
 * TPDO1 reply with the state held by the Tpdo1Command; once a request's state appears, it clears
 * that request's flags, completes it and pushes a fresh packet. Tare requests finish in two
 * stages, first in progress and then ended, and plain tares read the tare values from the weight
 * sensor before completing. After every send, InvalidateStateRequests checks the harvest request
 * bit against the device's collection-enabled flag.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using ELBELIA.Devices.Actuators;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class Rpdo1Command : H2VCGCommand<IVCGDevice>
{
    /// <summary>
    /// Set once a TPDO1 reply shows a tare in progress, so that a later reply showing no tare in
    /// progress counts as completion rather than as "not started yet". It is cleared on that
    /// completion, by CompletePending for plain tares, and on any failure in
    /// CompleteCommand(Exception).
    /// </summary>
    private bool _awaitingTareCompletion;
    /// <summary>
    /// Halted actuator seen in the previous TPDO1 reply while a request was pending. A limit-switch
    /// retry or ignore also counts as handled when the halted actuator differs from this value, not
    /// only when the halt clears.
    /// </summary>
    private IGateActuator _lastHaltedActuator;
    /// <summary>
    /// Limits the harvest-sync warning to one per mismatch episode; it is reset whenever the
    /// request bit and CollectionEnabled agree again.
    /// </summary>
    private bool _notifiedSyncError;
    /// <summary>
    /// Immutable list that is replaced atomically through ImmutableInterlocked, so readers always
    /// get a consistent snapshot. Duplicates are possible because AddPending never checks for an
    /// existing entry.
    /// </summary>
    private ImmutableList<Commands> _pending = ImmutableList<Commands>.Empty;

    public Rpdo1Command(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
        : base(H2VCGCommandKeys.Rpdo1, grainGageDevice, loggerFactory)
    {
        CyclicalSendInterval = 500;

        // Starts with every request and lock bit clear and DiagnosticsDisable set, so the first
        // packet has 0x10 in byte 4.
        ResetStateValues();

        if (H2 is VCGDevice device)
        {
            // Halt dependencies are registered from the CommandInitializationComplete handler, so
            // this runs only when the device raises that event; a device that is not a VCGDevice
            // never registers this command.
            device.CommandInitializationComplete += (_, _) =>
            {
                device.VcgCommands.H2StateInfo.RegisterHaltDependencies(this);
            };
        }
    }

    public bool CheckTare { get; private set; }

    public bool CycleRequested { get; private set; }

    public bool CycleRight { get; set; }

    public bool DiagnosticsDisable { get; set; }

    public bool HarvestModeEnableRequested { get; private set; }

    public bool InitializeRequested { get; private set; }

    public override bool IsHandler => false;

    public bool LimitSwitchIgnoreRequested { get; private set; }

    public bool LimitSwitchRetryRequested { get; private set; }

    public bool LockCycleEvac { get; set; }

    public bool LockCycleStart { get; set; }

    public bool LockEvacuation { get; set; }

    public bool LockPlotStart { get; set; }

    public bool MoistureDisable { get; set; }

    public ImmutableList<Commands> Pending => _pending;

    public GatewayCollectionMode RequestedCollectionMode { get; private set; }

    /// <summary>
    /// Rebuilt from the current flags on every read, so changing a public flag alters the next
    /// packet without any other call.
    /// </summary>
    public override CanData SendData => GetCanData();

    public bool SoftwareTrip { get; set; }

    public bool TareCheckDisable { get; set; }

    public bool TareCheckIgnoreRequested { get; private set; }

    public bool TareCheckRetryRequested { get; private set; }

    public bool TareLevelDetect { get; private set; }

    public bool TareMoisture { get; private set; }

    public bool TareTestWeight { get; private set; }

    public bool TareWeight { get; private set; }

    public bool TestWeightDisable { get; set; }

    public bool WeightDisable { get; set; }

    /// <summary>
    /// Records whether the latest tare request was a plain tare or a tare check; it is set only in
    /// Send and never cleared here.
    /// </summary>
    protected internal TareCommandType LastTareCommandType { get; private set; }

    protected override CanCommandType Type => CanCommandType.NoReply;

    public void AddPending(Commands pending)
    {
        // The static lambda takes the item as an argument, so no closure is allocated; Update
        // reruns the lambda if another thread swapped the list in between.
        ImmutableInterlocked.Update(ref _pending, static (l, p) => l.Add(p), pending);

        // Holds only the most recently added name, even while earlier requests are still pending.
        PendingCommandName = pending.ToString();
    }

    public Task ExitHarvestMode()
    {
        Logger.LogDebug("Sending Exit Harvest request");

        return Send(Commands.ExitHarvest);
    }

    public Task Initialize() => Send(Commands.Initialize);

    /// <summary>
    /// None clears all four lock bits. Any other value is tested against each enum member, so locks
    /// not in lockType are cleared and the call replaces the whole lock set. For example,
    /// EvacLock|PlotStartLock sets LockEvacuation and LockPlotStart and clears LockCycleStart and
    /// LockCycleEvac.
    /// </summary>
    public Task Lock(CycleLock lockType)
    {
        if (lockType == CycleLock.None)
        {
            LockCycleStart = LockPlotStart = LockCycleEvac = LockEvacuation = false;
        }
        else
        {
            IEnumerable<CycleLock> lockValues = typeof(CycleLock).GetEnumValues().Cast<CycleLock>();

            foreach (CycleLock l in lockValues)
            {
                switch (l)
                {
                    case CycleLock.None:
                        break;
                    case CycleLock.EvacLock:
                        LockEvacuation = lockType.HasFlag(l);
                        break;
                    case CycleLock.CycleStartLock:
                        LockCycleStart = lockType.HasFlag(l);
                        break;
                    case CycleLock.PlotStartLock:
                        LockPlotStart = lockType.HasFlag(l);
                        break;
                    case CycleLock.CycleEvacLock:
                        LockCycleEvac = lockType.HasFlag(l);
                        break;
                    default:
                        // A CycleLock member with no case here throws, so a new member must be
                        // added to this switch.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        // Lock changes go out through the base Send overload without adding a pending entry, so
        // ProcessReply never waits on them.
        return Send();
    }

    /// <summary>
    /// Only TPDO1 replies that arrive while something is pending are examined. Pending entries are
    /// checked in order, and at most one is completed per reply because the loop breaks after the
    /// first handled entry. For example, with Initialize and CycleRequest both pending,
    /// CycleRequest can complete no earlier than the following reply.
    /// </summary>
    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.PacketType == PacketType.Tpdo1 && Pending.Count > 0)
        {
            // state machine has begun if the pending state no longer appears as requested
            Tpdo1Command state = H2.VcgCommands.H2StateInfo;

            // Declared outside the loop but only ever set right before the break, so its value
            // after the loop tells whether any entry completed on this reply.
            bool wasHandled = false;

            foreach (Commands pending in Pending.ToArray())
            {
                switch (pending)
                {
                    case Commands.Initialize:
                        // Counts as handled as soon as the gateway reports that initialization has
                        // begun, not when it has finished.
                        if (state.IsInitializing)
                        {
                            InitializeRequested = false;
                            wasHandled = true;
                        }

                        break;
                    case Commands.EnterHarvest:
                        if (state.HarvestModeActive)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.ExitHarvest:
                        if (!state.HarvestModeActive)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.CycleRequest:
                        if (state.FlushPending)
                        {
                            CycleRequested = false;
                            wasHandled = true;
                        }

                        break;
                    case Commands.LsRetry:
                    case Commands.LsIgnore:
                        // Counts as handled when the halt clears or moves to another actuator. For
                        // example, if actuator A was halted on the last reply and B is halted now,
                        // the retry or ignore is complete.
                        if (!state.LimitSwitchHalted || (state.HaltedActuator != _lastHaltedActuator))
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.TcRetry:
                    case Commands.TcIgnore:
                        if (!state.TareCheckHalted)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.TareWeight:
                    case Commands.TareMoisture:
                    case Commands.TareTestWeight:
                    case Commands.TareLevelDetect:
                    case Commands.TareAll:
                    case Commands.CheckTareAll:
                    case Commands.CheckTareWeight:
                    case Commands.CheckTareMoisture:
                    case Commands.CheckTareTestweight:
                    case Commands.CheckTareLevelDetect:
                    case Commands.CheckTareWeightMoisture:
                    case Commands.CheckTareWeightMoistureLevel:
                        // Stage one: once the tare is in progress, every tare and check bit is
                        // cleared so that the next packet sent no longer requests it. wasHandled
                        // stays false, so this reply completes nothing and triggers no update
                        // here.
                        if (state.IsTareInProgress)
                        {
                            TareLevelDetect = TareMoisture = TareTestWeight = TareWeight = CheckTare = false;
                            _awaitingTareCompletion = true;
                            Logger.LogDebug("Awaiting {0} completion", pending);
                        }
                        else if (_awaitingTareCompletion)
                        {
                            Logger.LogDebug("Completing {Command} command", pending);

                            _awaitingTareCompletion = false;

                            // `and` binds tighter than `or`, so this matches TareWeight through
                            // TareLevelDetect, or TareAll. Plain tares read the sensor values
                            // first; check-tare commands complete on this reply.
                            if (pending is >= Commands.TareWeight and <= Commands.TareLevelDetect or Commands.TareAll)
                            {
                                // Runs in the background and leaves wasHandled false, so the loop
                                // moves on to the next pending entry while the background task
                                // completes this one.
                                CompleteTareAsync(pending);

                                // wait to call CompleteCommand until RetrieveTareValuesAsync completes
                            }
                            else
                            {
                                wasHandled = true;
                            }
                        }

                        break;
                    case Commands.Mode:
                        // Handled when the reported collection mode equals the mode set by
                        // Send(mode) or by ExitGlean.
                        if (RequestedCollectionMode == state.CollectionMode)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.EnterGlean:
                        if (state.CollectionMode == GatewayCollectionMode.Glean)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.ExitGlean:
                        if (state.CollectionMode != GatewayCollectionMode.Glean)
                        {
                            wasHandled = true;
                        }

                        break;
                    case Commands.SoftwareTrip:
                        // A software trip is confirmed by a cycle having started or a flush being
                        // under way.
                        if (state.IsCycleStarted || state.Flushing)
                        {
                            wasHandled = true;
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (wasHandled)
                {
                    // Marks the reply as consumed before the await, so the flag is already set
                    // while completion runs.
                    args.Handled = true;

                    await CompleteCommand(pending).ConfigureAwait(false);

                    break;
                }
            }

            if (args.Handled || wasHandled)
            {
                // Resends in the background so that the cleared request bit reaches the gateway
                // without making ProcessReply wait for the send.
                TaskExtensions.SafeFireAndForget(Task.Run(SendUpdate), Logger);
            }

            // Updated only on TPDO1 replies that arrive while something is pending, so the next
            // comparison is made against the most recent such reply.
            _lastHaltedActuator = state.HaltedActuator;
        }
    }

    public override void Reset()
    {
        base.Reset();

        // Clears the request, lock and disable flags, but not _pending, RequestedCollectionMode or
        // the tare wait.
        ResetStateValues();
    }

    /// <summary>
    ///     Retrieves the tare value and tare check value for weight, moisture and test weight list items
    /// </summary>
    public virtual async Task RetrieveTareValuesAsync()
    {
        // The three reads run one after another, and each one finishes before the next starts.
        await H2.VcgCommands.WeightSensor.ReadAsync(Sdo.WeightSensor.WeightTare).ConfigureAwait(false);
        await H2.VcgCommands.WeightSensor.ReadAsync(Sdo.WeightSensor.QTare).ConfigureAwait(false);
        await H2.VcgCommands.WeightSensor.ReadAsync(Sdo.WeightSensor.QTareTW).ConfigureAwait(false);
    }

    public Task Send(Commands command, GatewayCollectionMode mode)
    {
        RequestedCollectionMode = mode;

        return Send(command);
    }

    public Task Send(GatewayCollectionMode mode)
    {
        RequestedCollectionMode = mode;

        return Send(Commands.Mode);
    }

    /// <summary>
    /// Starts from the base Timeout and overrides it per command. A second request is still sent
    /// and queued behind the first; the warning is the only effect.
    /// </summary>
    public Task Send(Commands command)
    {
        int? timeout = Timeout;

        if (Pending.Count > 0)
        {
            Logger.LogWarning("Command '{0}({1}) is already pending when {2} was being sent", PendingCommandName, Pending.FirstOrDefault(), command);
        }

        switch (command)
        {
            case Commands.Initialize:
                // Enforces a floor of 6000. For example, a Timeout of 2000 gives 6000, 10000 stays
                // 10000, and null gives 6000.
                timeout = Math.Max(timeout ?? 0, 6000);
                InitializeRequested = true;

                Tpdo1Command? tpdo1 = Device.CommandRegistry.Get<Tpdo1Command>();

                // Resets the Tpdo1Command's initialization-completion state before the request
                // goes out; this is skipped when no Tpdo1Command is registered.
                tpdo1?.ResetInitializationCompletion();

                break;
            case Commands.EnterHarvest:
                HarvestModeEnableRequested = true;
                // A fixed 60000 replaces the base Timeout even when the base value is larger; the
                // tare, mode and glean cases do the same.
                timeout = 60000;
                break;
            case Commands.ExitHarvest:
                // Exiting is requested by clearing bit 1 of byte 0; no separate exit bit exists.
                HarvestModeEnableRequested = false;
                break;
            case Commands.CycleRequest:
                CycleRequested = true;
                // Cycle-complete events are reset before the request is sent.
                H2.VcgCommands.H2StateInfo.ResetCycleCompleteEvents();
                break;
            case Commands.LsRetry:
                LimitSwitchRetryRequested = true;
                break;
            case Commands.LsIgnore:
                LimitSwitchIgnoreRequested = true;
                break;
            case Commands.TcRetry:
                TareCheckRetryRequested = true;
                break;
            case Commands.TcIgnore:
                TareCheckIgnoreRequested = true;
                break;
            case Commands.TareWeight:
                TareWeight = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.Tare;
                break;
            case Commands.TareMoisture:
                TareMoisture = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.Tare;
                break;
            case Commands.TareTestWeight:
                TareTestWeight = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.Tare;
                break;
            case Commands.TareLevelDetect:
                TareLevelDetect = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.Tare;
                break;
            case Commands.TareAll:
                // Sets the low four bits of byte 1, giving 0x0F.
                TareWeight = TareMoisture = TareTestWeight = TareLevelDetect = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.Tare;
                break;
            case Commands.CheckTareLevelDetect:
                CheckTare = TareLevelDetect = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareMoisture:
                CheckTare = TareMoisture = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareTestweight:
                CheckTare = TareTestWeight = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareWeight:
                CheckTare = TareWeight = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareWeightMoisture:
                CheckTare = TareWeight = TareMoisture = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareWeightMoistureLevel:
                CheckTare = TareWeight = TareMoisture = TareLevelDetect = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.CheckTareAll:
                // Sets bits 0 to 3 and bit 7 of byte 1, giving 0x8F.
                CheckTare = TareWeight = TareTestWeight = TareMoisture = TareLevelDetect = true;
                timeout = 60000;
                LastTareCommandType = TareCommandType.TareCheck;
                break;
            case Commands.Mode:
                // Sends whatever RequestedCollectionMode already holds; the Send(mode) overloads
                // set it before calling here.
                timeout = 60000;
                // RequestedCollectionMode must be set before calling
                break;
            case Commands.EnterGlean:
                timeout = 60000;
                RequestedCollectionMode = GatewayCollectionMode.Glean;
                break;
            case Commands.ExitGlean:
                timeout = 60000;
                // send opposite of Glean (collection will start if previously in harvest mode and not enabled)
                RequestedCollectionMode = H2.CollectionMode switch
                {
                    CollectionMode.Strip => GatewayCollectionMode.Strip,
                    _ => GatewayCollectionMode.Plot
                };
                break;
            case Commands.SoftwareTrip:
                SoftwareTrip = true;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command), command, null);
        }

        // Added before the send, so ProcessReply can match this request against any TPDO1 reply it
        // handles from this point on.
        AddPending(command);

        // The command is sent as RPDO1 with the packet built from the flags just set, and Send
        // waits until the gateway's status reply confirms it.
        return Send(false, CanCommandType.NoRestrict, SendData, timeout);
    }

    /// <summary>
    /// Clears only the named lock and leaves the others as they are. A value that is not one of
    /// these single cases throws, so combined locks must be released one at a time.
    /// </summary>
    public Task Unlock(CycleLock lockType)
    {
        switch (lockType)
        {
            case CycleLock.EvacLock:
                LockEvacuation = false;
                break;
            case CycleLock.CycleStartLock:
                LockCycleStart = false;
                break;
            case CycleLock.PlotStartLock:
                LockPlotStart = false;
                break;
            case CycleLock.CycleEvacLock:
                LockCycleEvac = false;
                break;
            case CycleLock.None:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(lockType), lockType, null);
        }

        return Send();
    }

    /// <summary>
    /// On failure, every pending request and its flags are dropped and the tare wait ends. A fresh
    /// packet goes out only if more than 50 ms have passed since the last send. A null exception
    /// skips straight to the base completion.
    /// </summary>
    protected override async ValueTask CompleteCommand(Exception ex, bool completedSynchronously = false)
    {
        if (ex is not null)
        {
            lock (Pending)
            {
                foreach (Commands command in Pending.ToArray())
                {
                    CompletePending(command);
                }
            }

            _awaitingTareCompletion = false;

            if (LastSendElapsed.TotalMilliseconds > 50)
            {
                TaskExtensions.SafeFireAndForget(Task.Run(SendUpdate), Logger);
            }
        }

        await base.CompleteCommand(ex, completedSynchronously);
    }

    /// <summary>
    /// Blocks NoReply sends while the module is neither enabled nor enabling. Send(Commands) uses
    /// NoRestrict and so passes this check; SendUpdate uses NoReply and so does not.
    /// </summary>
    protected override async Task Send(bool isRetry, CanCommandType type, CanData? data = null, int? timeout = null)
    {
        if ((H2 as IVCGModule).IsEnabled == false && H2.IsEnabling == false && type == CanCommandType.NoReply)
        {
            throw new InvalidOperationException($"{H2.Name} is not enabled. Rpdo1Command will not be sent");
        }

        await base.Send(isRetry, type, data, timeout).ConfigureAwait(false);

        // Runs only after the base send returns without throwing, so every completed send is
        // followed by the harvest-sync check.
        InvalidateStateRequests();
    }

    /// <summary>
    /// Removes one request and its flags, then completes the base command with a null exception,
    /// which skips the failure branch.
    /// </summary>
    private ValueTask CompleteCommand(Commands pending)
    {
        CompletePending(pending);

        return CompleteCommand(null);
    }

    /// <summary>
    /// Clears the flags that belong to the command and then removes it from the list. Remove drops
    /// only the first matching entry, so a duplicated request stays pending once.
    /// </summary>
    private void CompletePending(Commands pending)
    {
        switch (pending)
        {
            case Commands.Initialize:
                InitializeRequested = false;
                break;
            case Commands.CycleRequest:
                CycleRequested = false;
                break;
            case Commands.LsRetry:
                LimitSwitchRetryRequested = false;
                break;
            case Commands.LsIgnore:
                LimitSwitchIgnoreRequested = false;
                break;
            case Commands.TcRetry:
                TareCheckRetryRequested = false;
                break;
            case Commands.TcIgnore:
                TareCheckIgnoreRequested = false;
                break;
            case Commands.TareWeight:
                TareWeight = false;
                _awaitingTareCompletion = false;
                break;
            case Commands.TareMoisture:
                TareMoisture = false;
                _awaitingTareCompletion = false;
                break;
            case Commands.TareTestWeight:
                TareTestWeight = false;
                _awaitingTareCompletion = false;
                break;
            case Commands.TareLevelDetect:
                TareLevelDetect = false;
                _awaitingTareCompletion = false;
                break;
            case Commands.TareAll:
                TareWeight = TareTestWeight = false;
                TareMoisture = TareLevelDetect = false;
                _awaitingTareCompletion = false;
                break;
            case Commands.CheckTareAll:
            case Commands.CheckTareWeight:
            case Commands.CheckTareMoisture:
            case Commands.CheckTareTestweight:
            case Commands.CheckTareLevelDetect:
            case Commands.CheckTareWeightMoisture:
            case Commands.CheckTareWeightMoistureLevel:
                // Any check-tare request clears all five tare-related bits, not only the ones that
                // request set.
                CheckTare = TareWeight = TareTestWeight = TareMoisture = TareLevelDetect = false;
                break;
            case Commands.ExitGlean:
                // send opposite of Glean (collection will start if previously in harvest mode and not enabled)
                RequestedCollectionMode = H2.CollectionMode switch
                {
                    CollectionMode.Strip => GatewayCollectionMode.Strip,
                    _ => GatewayCollectionMode.Plot
                };
                break;
            case Commands.SoftwareTrip:
                SoftwareTrip = false;
                break;
            case Commands.ExitHarvest:
            case Commands.Mode:
            case Commands.EnterGlean:
            case Commands.EnterHarvest:
                // These requests have no flag to clear: ExitHarvest already cleared its bit, and
                // EnterHarvest keeps bit 1 set while harvesting.
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        ImmutableInterlocked.Update(ref _pending, static (l, p) => l.Remove(p), pending);
    }

    /// <summary>
    ///     Retrieves the tare values and triggers <see cref="CompleteCommand" />
    /// </summary>
    /// <param name="pending"></param>
    private void CompleteTareAsync(Commands pending)
    {
        Logger.LogDebug("Retrieving tare values after tare completes");

        // The pending entry and its flags are removed before the reads start.
        // CompleteCommand(null) runs only after all three reads succeed; if a read throws, that
        // call is not reached.
        TaskExtensions.SafeFireAndForget(Task.Run(async () =>
        {
            CompletePending(pending);

            await RetrieveTareValuesAsync();

            await CompleteCommand(null);
        }), Logger);
    }

    /// <summary>
    /// Packs the flags into six bytes: request bits, tare bits, lock bits, the numeric
    /// RequestedCollectionMode, disable bits and the trip bit. For example, with only Initialize
    /// requested after a reset, byte 0 is 0x01, byte 4 is 0x10 and byte 3 carries the mode.
    /// </summary>
    private CanData GetCanData()
    {
        byte d0 = 0;
        d0 = d0.SetBit(0, InitializeRequested);
        d0 = d0.SetBit(1, HarvestModeEnableRequested);
        d0 = d0.SetBit(2, CycleRequested);
        d0 = d0.SetBit(3, LimitSwitchRetryRequested);
        d0 = d0.SetBit(4, LimitSwitchIgnoreRequested);
        d0 = d0.SetBit(5, TareCheckRetryRequested);
        d0 = d0.SetBit(6, TareCheckIgnoreRequested);
        d0 = d0.SetBit(7, CycleRight);

        byte d1 = 0;
        d1 = d1.SetBit(0, TareWeight);
        d1 = d1.SetBit(1, TareMoisture);
        d1 = d1.SetBit(2, TareTestWeight);
        d1 = d1.SetBit(3, TareLevelDetect);
        d1 = d1.SetBit(7, CheckTare);

        byte d2 = 0;
        d2 = d2.SetBit(0, LockEvacuation);
        d2 = d2.SetBit(1, LockCycleStart);
        d2 = d2.SetBit(2, LockPlotStart);
        d2 = d2.SetBit(3, LockCycleEvac);

        // Sent as the enum's numeric value, so GatewayCollectionMode values must fit in one byte.
        byte d3 = (byte)RequestedCollectionMode;

        byte d4 = 0;
        d4 = d4.SetBit(0, WeightDisable);
        d4 = d4.SetBit(1, MoistureDisable);
        d4 = d4.SetBit(2, TestWeightDisable);
        d4 = d4.SetBit(3, TareCheckDisable);
        d4 = d4.SetBit(4, DiagnosticsDisable);

        byte d5 = 0;
        // Only bit 1 of byte 5 is used.
        d5 = d5.SetBit(1, SoftwareTrip);

        byte[] data = [d0, d1, d2, d3, d4, d5];

        return CanData.CreateRpdo1Data(data, ReceiverNodeId);
    }

    /// <summary>
    /// Compares the harvest request bit with the device's CollectionEnabled after each send. A
    /// match resets the warning latch, and a pending EnterHarvest or ExitHarvest skips the check.
    /// Otherwise the device is polled in the background.
    /// </summary>
    private void InvalidateStateRequests()
    {
        if (HarvestModeEnableRequested == H2.CollectionEnabled)
        {
            _notifiedSyncError = false;
            return;
        }
        else if (_pending.Contains(Commands.EnterHarvest) || _pending.Contains(Commands.ExitHarvest))
        {
            // Don't check collection enable until command state completes
            // if enabled state is invalidated, pending commands may end prematurely
            return;
        }

        Logger.LogDebug("Requested harvest mode ({0}) does not match the collection enable property ({1})",
            HarvestModeEnableRequested, H2.CollectionEnabled);

        TaskExtensions.SafeFireAndForget(Task.Run(async () =>
        {
            Stopwatch timer = Stopwatch.StartNew();

            while (HarvestModeEnableRequested != H2.CollectionEnabled)
            {
                // Polls every 50 ms and stops once more than 300 ms have elapsed, so it gives up
                // after about 300 to 350 ms.
                await Task.Delay(50).ConfigureAwait(false);

                if (timer.ElapsedMilliseconds > 300)
                {
                    Logger.LogWarning(
                        $"Timeout waiting for {nameof(VCGDevice.CollectionEnabled)} property to synchronize with {nameof(HarvestModeEnableRequested)}");
                    break;
                }
            }

            if (HarvestModeEnableRequested == H2.CollectionEnabled)
            {
                Logger.LogDebug("It took {0} to synchronize collection mode property with VCG request {1}",
                    timer.ElapsedMilliseconds, HarvestModeEnableRequested);

                _notifiedSyncError = false;
            }
            else if (HarvestModeEnableRequested && !H2.CollectionEnabled && !_pending.Contains(Commands.EnterHarvest))
            {
                Logger.LogError(
                    "Disabling Harvest Enable request because collection was not enabled on {0} after {1}",
                    H2.DisplayName, timer.ElapsedMilliseconds);

                HarvestModeEnableRequested = false;

                if (!_notifiedSyncError)
                {
                    _notifiedSyncError = true;
                    H2.NotifyWarningOccurred(
                        new WarningEventArgs(string.Format(
                            Properties.Resources.Rpdo1Command_InvalidateStateRequests__0__harvest_mode_exited_unexpectedly,
                            H2.DisplayName)));
                }
            }

            // The opposite mismatch is only logged and reported; HarvestModeEnableRequested is
            // left unchanged here.
            if (!HarvestModeEnableRequested && H2.CollectionEnabled && !_pending.Contains(Commands.ExitHarvest))
            {
                Logger.LogError("Collection is enabled but harvest mode is not being requested");

                if (!_notifiedSyncError)
                {
                    _notifiedSyncError = true;
                    H2.NotifyWarningOccurred(
                        new WarningEventArgs(Properties.Resources.Rpdo1Command_InvalidateStateRequests_Collection_is_enabled_but_harvest_mode_is_not_being_requested));
                }
            }
        }), Logger);
    }
    private void ResetStateValues()
    {
        TareLevelDetect = false;
        TareMoisture = false;
        TareTestWeight = false;
        TareWeight = false;
        CheckTare = false;
        CycleRequested = false;
        HarvestModeEnableRequested = false;
        LimitSwitchIgnoreRequested = false;
        LimitSwitchRetryRequested = false;
        TareCheckIgnoreRequested = false;
        TareCheckRetryRequested = false;
        LockCycleEvac = false;
        LockCycleStart = false;
        LockEvacuation = false;
        LockPlotStart = false;
        MoistureDisable = false;
        WeightDisable = false;
        TestWeightDisable = false;
        DiagnosticsDisable = true;
        CycleRight = false;
        SoftwareTrip = false;
    }

    /// <summary>
    /// Sends the current flags as NoReply, so the override rejects it while the module is neither
    /// enabled nor enabling. Like every send, it is followed by InvalidateStateRequests.
    /// </summary>
    private Task SendUpdate() => Send(false, CanCommandType.NoReply, GetCanData());

    /// <summary>
    /// Distinguishes plain tares from tare checks for LastTareCommandType.
    /// </summary>
    protected internal enum TareCommandType
    {
        Tare,
        TareCheck
    }

    /// <summary>
    /// Member order matters: ProcessReply tests TareWeight through TareLevelDetect as a numeric
    /// range, so these four must stay consecutive.
    /// </summary>
    public enum Commands
    {
        Initialize,
        EnterHarvest,
        ExitHarvest,
        CycleRequest,
        LsRetry,
        LsIgnore,
        TcRetry,
        TcIgnore,
        TareWeight,
        TareMoisture,
        TareTestWeight,
        TareLevelDetect,
        TareAll,
        CheckTareAll,
        CheckTareWeight,
        CheckTareMoisture,
        CheckTareTestweight,
        CheckTareLevelDetect,
        CheckTareWeightMoisture,
        CheckTareWeightMoistureLevel,
        Mode,
        EnterGlean,
        ExitGlean,
        SoftwareTrip
    }
}
