/*
 * Sends one multi-frame message over a CAN port as a handshake. SendRequestToSend writes a request
 * frame that carries the total byte count and the frame count. ProcessClearToSend then writes
 * every queued data frame in order, and ProcessEndOfMessageAcknowledgement marks the operation
 * Completed. Every state change goes through SetState, which rejects moves outside its allowed
 * map. Between steps, a one-shot abort timer and, while awaiting clear-to-send, a periodic retry
 * timer run; each incoming event first disposes both under a single-slot semaphore, and
 * ProcessAbort restarts from the request step.
 */
using DorneBex.Core;

namespace ELBELIA.Devices;

using Microsoft.Extensions.Logging;

internal class MultiPacketSendOperation
{
    /// <summary>
    /// Guards only the timer fields; it is not reentrant, so SendRequestToSend must be called
    /// without holding it, which is why ProcessAbort releases it before restarting.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Frames still to be written, with the first frame of the message on top so Pop yields them in
    /// their original order.
    /// </summary>
    private readonly Stack<CanFrame> _dataPackets;
    /// <summary>
    /// Frames already written, with the last one written on top, kept so an abort can requeue them;
    /// cleared by SetState once the operation is Completed.
    /// </summary>
    private readonly Stack<CanFrame> _sentFrames = new();
    private readonly ILogger _logger;
    private readonly Func<MultiPacketSendOperation, Task> _timeoutAction;

    /// <summary>
    /// Payload byte count sent in the request, excluding one byte per frame; for example three
    /// 8-byte frames give 21.
    /// </summary>
    private readonly int _totalLength;
    private readonly int _totalToSend;

    /// <summary>
    /// Shared by all instances and read each time a timer is created, so changing it only affects
    /// timers started afterwards.
    /// </summary>
    internal static int AbortTimeout = 1500;
    /// <summary>
    /// Lets SetState accept the AwaitingEndOfMessageAcknowledgement to AwaitingClearToSend move,
    /// which is otherwise rejected.
    /// </summary>
    private bool _aborted;
    private Timer? _abortTimer;
    private Timer? _retryTimer;
    internal static int RetryTimeout = 500;

    public MultiPacketSendOperation(IEnumerable<CanFrame> dataPacketsToSend,
                                    Func<MultiPacketSendOperation, Task> timeoutAction,
                                    ILogger<MultiPacketSendOperation> logger)
    {
        if (dataPacketsToSend == null)
        {
            throw new ArgumentNullException(nameof(dataPacketsToSend));
        }

        _timeoutAction = timeoutAction;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The Stack constructor pushes in enumeration order, so the reversed sequence leaves the
        // first input frame on top.
        _dataPackets = new Stack<CanFrame>(dataPacketsToSend.Reverse());

        if (_dataPackets.Count < 1)
        {
            throw new InvalidOperationException("A multipacket send operation must have at least 1 packet to send");
        }

        // Enumerating a stack starts at the top, so this is the first frame of the message, which
        // supplies the command and receiver.
        var frame = _dataPackets.First();
        CommandId = frame.Data[1];
        ModuleId = frame.Receiver;

        _totalToSend = _dataPackets.Count;
        foreach (var t in _dataPackets)
        {
            _totalLength += t.DataLength - 1;
        }
    }

    public byte CommandId { get; }

    public int FrameSentCount => _sentFrames.Count;
    public byte ModuleId { get; }

    public int RemaingFrameCount => _dataPackets.Count;
    public IEnumerable<CanFrame> RemainingFrames => _dataPackets;

    public MultiPacketSendState State { get; private set; } = MultiPacketSendState.NotStarted;

    /// <summary>
    /// Timers are disposed and _aborted is set before the switch so that the restart paths can
    /// create new timers and pass SetState's check. For a NotStarted operation it still throws
    /// after doing both.
    /// </summary>
    public async Task<MultiPacketSendState> ProcessAbort(ICanPortControl canPort)
    {
        using (await _operationLock.WaitAsyncAsDisposable())
        {
            DisposeTimers();
        }

        _aborted = true;
        switch (State)
        {
            case MultiPacketSendState.NotStarted:
                throw new InvalidOperationException(Properties.Resource.MultiPacketSendOperation_ProcessAbort_Cannot_abort_multi_packet_send_operation_that_has_not_been_started);
            case MultiPacketSendState.AwaitingClearToSend:
                // Restart so we don't leave any multi-packets dangling
                _logger.LogWarning(
                    "Received an abort on a multi packet id {CommandId:X2} send to {ModuleId:X2} while awaiting a clear to send.  Retrying request to send",
                    CommandId,
                    ModuleId);
                return await SendRequestToSend(canPort);
            case MultiPacketSendState.AwaitingEndOfMessageAcknowledgement:
                // Not sure how this would happen?
                _logger.LogWarning(
                    "Sent command {CommandId:X2} data packets to {ModuleId:X2} and did not receive an end of message acknowledgement.  Retrying send of Multi-Packet",
                    CommandId,
                    ModuleId);

                // Push the sent frames back on top so they get sent again
                while (_sentFrames.Count > 0)
                {
                    // Popping the last-written frame first and pushing each onto the queue
                    // restores the original order: after writing A, B and C, the pushes are C,
                    // then B, then A, leaving A on top.
                    var frame = _sentFrames.Pop();
                    _logger.LogInformation(
                        "{Count}: Pushing {Frame} back so it can be resent",
                        _sentFrames.Count + 1,
                        frame);

                    _dataPackets.Push(frame);
                }

                // Restart so we don't leave any multi-packets dangling
                return await SendRequestToSend(canPort);
            case MultiPacketSendState.Completed:
                _logger.LogInformation(
                    "Received an abort for a command {CommandId:X2} that has already been completed",
                    CommandId);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Reached only from the Completed case, which leaves the state unchanged.
        return MultiPacketSendState.Completed;
    }

    /// <summary>
    /// In any state other than AwaitingClearToSend this only cancels the timers and returns the
    /// current state without writing anything.
    /// </summary>
    public async Task<MultiPacketSendState> ProcessClearToSend(ICanPortControl canPort)
    {
        using (await _operationLock.WaitAsyncAsDisposable())
        {
            DisposeTimers();
        }

        if (State == MultiPacketSendState.AwaitingClearToSend)
        {
            // send the data packets back to back
            while (RemaingFrameCount > 0)
            {
                var frame = GetNextDataFrame();
                // Each write is awaited before the next frame is popped, so frames go out back to
                // back and in order.
                await canPort.Write(frame);
            }

            SetState(MultiPacketSendState.AwaitingEndOfMessageAcknowledgement);
            
            using (await _operationLock.WaitAsyncAsDisposable())
            {
                var args = new TimerEventArgs(canPort);
                // No request frame is passed, so these arguments report
                // AwaitingEndOfMessageAcknowledgement and no retry timer is started for this wait.
                _abortTimer = new Timer(OnFinalTimeout, args, TimeSpan.FromMilliseconds(AbortTimeout), TimeSpan.FromMilliseconds(-1));
            }
        }

        return State;
    }

    /// <summary>
    /// Timers are cancelled first, so an acknowledgement that arrives in the wrong state still
    /// stops any pending abort or retry.
    /// </summary>
    public MultiPacketSendState ProcessEndOfMessageAcknowledgement(ICanPortControl canPort, CanFrame canFrame)
    {
        using (_operationLock.WaitAsDisposable())
        {
            DisposeTimers();
        }

        if (State == MultiPacketSendState.AwaitingEndOfMessageAcknowledgement)
        {
            SetState(MultiPacketSendState.Completed);
        }
        else
        {
            _logger.LogError(
                "Received end of acknowledgement but the operation state was currently {State}",
                State);
        }

        return State;
    }

    /// <summary>
    /// Usable from NotStarted and, after ProcessAbort, from either awaiting state; the state is set
    /// before the frame is written, so a fast clear-to-send finds AwaitingClearToSend.
    /// </summary>
    public async Task<MultiPacketSendState> SendRequestToSend(ICanPortControl canPort)
    {
        if (SerialCanPort.CANLoggingEnabled)
        {
            _logger.LogDebug(
                "Sending request to send multi packet command {CommandId:X2} to {ModuleId:X2}",
                CommandId,
                ModuleId);
        }
        
        using (await _operationLock.WaitAsyncAsDisposable())
        {
            // A live timer means an earlier request or data phase is still pending; both event
            // handlers and the abort path dispose the timers, which clears this check.
            if (_retryTimer != null || _abortTimer != null)
            {
                throw new InvalidOperationException(Properties.Resource.MultiPacketSendOperation_SendRequestToSend_The_previous_send_operation_has_not_completed);
            }
            
            var rts = GetRequestToSend();

            // We have sent the request to send
            SetState(MultiPacketSendState.AwaitingClearToSend);

            // We want to send the rts right after an abort in the case that we did not get a CTS
            var args = new TimerEventArgs(canPort, rts);
            // The abort timer fires once, because a period of -1 disables repeats. The retry timer
            // repeats every RetryTimeout, so with the defaults it can resend at about 500 and 1000
            // ms before the abort at 1500 ms.
            _abortTimer = new Timer(OnFinalTimeout, args, TimeSpan.FromMilliseconds(AbortTimeout), TimeSpan.FromMilliseconds(-1));
            _retryTimer = new Timer(OnRetryTick, args, TimeSpan.FromMilliseconds(RetryTimeout), TimeSpan.FromMilliseconds(RetryTimeout));

            await canPort.Write(rts);

            return State;
        }
    }

    public override string ToString()
    {
        return string.Format("CanAddr: {0:X2} Cmd: {1:X2} - {2}", ModuleId, CommandId, State);
    }

    private void DisposeTimers()
    {
        _abortTimer?.Dispose();
        _abortTimer = null;
        
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    private CanFrame GetAbortMessage()
    {
        return IsoCanFrame.Create(0xEC, ModuleId, 0xFF, (byte)_totalToSend);
    }

    private CanFrame GetNextDataFrame()
    {
        // Pop it off the next data packet
        var dataFrame = _dataPackets.Pop();

        // Recorded so ProcessAbort can push the frame back if the acknowledgement never arrives.
        _sentFrames.Push(dataFrame);
        return dataFrame;
    }

    private CanFrame GetRequestToSend()
    {
        // The cast keeps the low 16 bits, and little-endian order puts the low byte first: 21
        // gives 0x15 then 0x00. The frame count is likewise cast to a byte.
        var bytes = EndianAwareBitConverter.GetBytes((ushort)_totalLength, Endianness.Little);
        return IsoCanFrame.Create(0xEC, ModuleId, 0x10, bytes[0], bytes[1], (byte)_totalToSend, 0xFF, 0xFE, 0xEF);
    }

    /// <summary>
    /// Runs on a timer thread when no clear-to-send or acknowledgement arrived in time. It disposes
    /// both timers, notifies the owner, then writes an abort frame without waiting for it.
    /// </summary>
    private void OnFinalTimeout(object? state)
    {
        var args = state as TimerEventArgs;

        using (_operationLock.WaitAsDisposable())
        {
            DisposeTimers();
        }
        
        // The Task returned by the callback is not awaited here.
        _timeoutAction?.Invoke(this);

        // Send an abort message
        if (args != null && args.CanPort != null)
        {
            _logger.LogError(
                "Sending abort for {SendOperation} because we timed out waiting for {State}",
                this,
                args.State);

            // The abort frame is built from ModuleId and the frame count, independent of the
            // current state.
            TaskExtensions.SafeFireAndForget(Task.Run(() => args.CanPort.Write(GetAbortMessage())));
        }
    }

    /// <summary>
    /// Resends only while the arguments carry a request frame, that is, during the clear-to-send
    /// wait. Each tick writes an abort frame and then the original request again, both from a
    /// background task.
    /// </summary>
    private void OnRetryTick(object? state)
    {
        _logger.LogInformation(
            "Retrying multi packet send operation {SendOperation}",
            this);
        
        var args = (TimerEventArgs) state!;
        if (args.Frame != null && args.State == MultiPacketSendState.AwaitingClearToSend)
        {
            var abortMsg = GetAbortMessage();
            TaskExtensions.SafeFireAndForget(Task.Run(async () =>
            {
                await args.CanPort.Write(abortMsg);
                await args.CanPort.Write(args.Frame);
            }));
        }
    }
    
    /// <summary>
    /// Validates the move from the current State to the requested one and throws
    /// InvalidOperationException for disallowed pairs. The debug log and assignment run only when
    /// the move is allowed.
    /// </summary>
    private void SetState(MultiPacketSendState state)
    {
        switch (State)
        {
            case MultiPacketSendState.NotStarted:
                switch (state)
                {
                    case MultiPacketSendState.NotStarted:
                    case MultiPacketSendState.AwaitingClearToSend:
                        // this is legal
                        break;
                    case MultiPacketSendState.AwaitingEndOfMessageAcknowledgement:
                    case MultiPacketSendState.Completed:
                        // This is an error
                        ThrowInvalidStateChange(State, state);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(state));
                }

                break;
            case MultiPacketSendState.AwaitingClearToSend:
                switch (state)
                {
                    case MultiPacketSendState.AwaitingEndOfMessageAcknowledgement:
                    case MultiPacketSendState.NotStarted:
                    case MultiPacketSendState.AwaitingClearToSend:
                        // These are legal
                        break;
                    case MultiPacketSendState.Completed:
                        ThrowInvalidStateChange(State, state);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(state));
                }

                break;
            case MultiPacketSendState.AwaitingEndOfMessageAcknowledgement:
                switch (state)
                {
                    case MultiPacketSendState.Completed:
                        // legal
                        break;
                    case MultiPacketSendState.NotStarted:
                        ThrowInvalidStateChange(State, state);
                        break;
                    case MultiPacketSendState.AwaitingEndOfMessageAcknowledgement:
                        // valid to wait any amount of time for completion
                        break;
                    case MultiPacketSendState.AwaitingClearToSend:
                        // Allowed only after ProcessAbort has set _aborted, which is how the
                        // requeued frames get resent.
                        if (!_aborted)
                        {
                            ThrowInvalidStateChange(State, state);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(state));
                }

                break;
            case MultiPacketSendState.Completed:
                // The sent frames are cleared whenever a move away from Completed is checked, even
                // when that move is then rejected.
                _sentFrames.Clear();
                switch (state)
                {
                    case MultiPacketSendState.Completed:
                        // allow it to stay in the same state (Completed)
                        break;
                    default:
                        ThrowInvalidStateChange(State, state);
                        break;
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        if (SerialCanPort.CANLoggingEnabled)
        {
            _logger.LogDebug(
                "Changing {ModuleId:X2} MultiPacket send state from {FromState} to {ToState}",
                ModuleId,
                State,
                state);
        }

        State = state;
    }

    void ThrowInvalidStateChange(MultiPacketSendState currentState, MultiPacketSendState newState)
    {
        throw new InvalidOperationException(
            string.Format(
                Properties.Resource.MultiPacketSendOperation_ThrowInvalidStateChange_Invalid_state_change__Cannot_change_state_from__0__to__1_,
                currentState,
                newState));
    }

    private class TimerEventArgs(ICanPortControl canPort, CanFrame? requestToSend = null) : EventArgs
    {
        public ICanPortControl CanPort { get; } = canPort;
        public CanFrame? Frame { get; } = requestToSend;
        /// <summary>
        /// The state being waited for is inferred from whether a request frame was supplied, and is
        /// used both in the timeout log and as the retry condition.
        /// </summary>
        public MultiPacketSendState State { get; } = requestToSend == null ? MultiPacketSendState.AwaitingEndOfMessageAcknowledgement : MultiPacketSendState.AwaitingClearToSend;
    }
}
