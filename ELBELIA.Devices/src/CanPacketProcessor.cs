/*
 * Routes CAN traffic for one module address: replies are turned into CanData events on the port,
 * and outgoing CanData is written either as one frame or as a multi-packet transfer. Multi-packet
 * work runs as a three-state machine (Inactive, Receiving, Sending), so the processor does one
 * transfer at a time. Larger sends wait in a FIFO queue until the state returns to Inactive. An
 * incoming request-to-send starts a receive: the sizes are recorded, a one-shot timeout is armed,
 * a clear-to-send is written, and data frames are gathered until the announced count arrives and
 * is reassembled. The state, queue, received frames, current send operation and timer are guarded
 * by one SemaphoreSlim, and most transitions end by checking the queue so that the next send can
 * start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Timer = System.Threading.Timer;

namespace ELBELIA.Devices;

/// <summary>
/// This class handles the client-to-server direction of
/// communications. Therefore, it only sends out multipacket
/// messages when the client asks for it.
/// </summary>
#pragma warning disable CS1591
public class CanPacketProcessor : IAsyncDisposable
{
    /// <summary>
    /// Only one value holds at a time, so a send and a receive never overlap; a queued send is
    /// started only from Inactive.
    /// </summary>
    protected internal enum MultiPacketState
    {
        Inactive,
        Receiving,
        Sending
    }

    /// <summary>
    /// The value is in milliseconds and is static, so every processor shares it. It sets both the
    /// first delay of the receive timer and the delay restored after each data frame.
    /// </summary>
    protected internal static int ReceiveTimeout = 2000; /* 2 seconds as per ISO 15765-2 */

    private readonly ICanPortControl _canPort;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
    private readonly byte _moduleAddress;

    /// <summary>
    /// Single-entry and not reentrant. HandleQueuedMultiPacketOperations, ResetMultiPacketProcessor
    /// and ConvertReceivedMultiPacketToCanData do not take it, and every caller in this class calls
    /// them while already holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Multi-packet sends waiting for the processor to become Inactive, started in arrival order.
    /// </summary>
    private readonly Queue<MultiPacketSendOperation> _pendingOperations = new();
    /// <summary>
    /// Data frames of the receive in progress, in arrival order until reassembly sorts them; byte 0
    /// of each frame is its sequence number.
    /// </summary>
    private readonly List<CanFrame> _receivedDataPackets = new();

    /// <summary>
    /// Payload length taken from bytes 1 and 2 of the request-to-send, used to cut the padding off
    /// the last frame.
    /// </summary>
    private int _bytesToReceive;
    /// <summary>
    /// Can stay set after State returns to Inactive, until a reset clears it or a queued operation
    /// replaces it.
    /// </summary>
    private MultiPacketSendOperation? _currentSendOperation;
    /// <summary>
    /// Created fresh for each accepted request-to-send and fires only once.
    /// </summary>
    private Timer? _receiveMultiPacketTimer;

    public CanPacketProcessor(ICanPortControl canPort,
        byte moduleAddress,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _canPort = canPort ?? throw new ArgumentNullException(nameof(canPort));
        _moduleAddress = moduleAddress;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<CanPacketProcessor>();
    }

    public int PacketsReceived => _receivedDataPackets.Count;
    public int PacketsToReceive { get; private set; }

    public int PendingOperations => _pendingOperations.Count;
    protected internal MultiPacketState State { get; private set; }

    /// <summary>
    /// The timer is disposed under the lock so that no handler is using it at that moment; the
    /// semaphore itself is disposed last, after the using block has released it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            _receiveMultiPacketTimer?.Dispose();
        }

        _lock.Dispose();
    }

    /// <summary>
    /// Processes a reply from the server side and handles replies to our Multi Packet operations.
    /// As our client always requests a reply, this method firstly checks to see if a reply is one
    /// we are expecting. If it isn't, we toss it. This makes it so that the client-side
    /// CAN processor wants to receive multi-packet requests. A server-side processor will not be
    /// listening for multi-packet requests.
    /// </summary>
    public async Task ProcessReply(CanFrame canFrame)
    {
        // Only frames whose sender is this module are handled. A frame addressed to this module
        // from sender 0 is treated as outgoing traffic and throws; any other foreign frame is
        // logged and dropped.
        if (canFrame.Sender != _moduleAddress)
        {
            if (canFrame.Receiver == _moduleAddress && canFrame.Sender == 0)
            {
                throw new InvalidOperationException(
                    string.Format(
                        Resource.CanPacketProcessor_ProcessReply_The_can_frame__0__appears_to_be_an_outgoing_frame___Process_Reply_only_handles_replies_,
                        canFrame));
            }

            _logger.LogWarning(
                "Packet processor {Module:X2} received a packet process request with sender {Sender:X2} and receiver {Receiver:X2} which it ignored.",
                _moduleAddress, canFrame.Sender, canFrame.Receiver);
            return;
        }

        // CANopen frames skip the multi-packet path whatever their packet type and are converted
        // like single frames. If ToCanData returns null, no event is raised.
        if (canFrame.PacketType != PacketType.Single && !canFrame.IsCanOpen)
        {
            await ProcessMultipacketReply(canFrame).ConfigureAwait(false);
        }
        else
        {
            var canData = canFrame.ToCanData();
            if (canData != null)
            {
                await _canPort
                    .RaiseCanDataReceived(new CanDataReceivedEventArgs(canData))
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Processes a can data send request by taking the can data, constructing it into one or
    /// more can frames, and queueing it as a pending send operation.  It then calls a method
    /// to initiate a send operation if possible.
    /// If the can data is small enough to fit into a single frame, it will just simply send it.
    /// </summary>
    /// <returns>Task</returns>
    public async Task ProcessSend(CanData canData)
    {
        // A null result sends nothing. A single frame is written directly, without the lock or the
        // queue, so it can go out while a multi-packet transfer is running.
        var frames = CanFrame.CreateDataFrames(canData);
        if (frames != null)
        {
            if (frames.Length == 1) // Send as single frame
            {
                await _canPort.Write(frames[0]).ConfigureAwait(false);
            }
            else
            {
                // Multi-frame CANopen data is rejected before anything is queued.
                if (canData.IsCanOpen)
                {
                    throw new NotSupportedException();
                }

                using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
                {
                    // Each operation gets OnSendOperationTimeout as its callback, so its own
                    // timeout can return the processor to Inactive.
                    _pendingOperations.Enqueue(new MultiPacketSendOperation(frames,
                        OnSendOperationTimeout,
                        _loggerFactory.CreateLogger<MultiPacketSendOperation>()));

                    // When the processor is busy and debug logging is off, the else branch still
                    // runs; HandleQueuedMultiPacketOperations then logs a warning and leaves the
                    // item in the queue for a later transition.
                    if (State != MultiPacketState.Inactive &&
                        _logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug(
                            "{Processor} is already processing a multipacket. Queuing Command {CommandId:X2} to {Receiver:X2}",
                            this,
                            canData.CommandId,
                            canData.Receiver);
                    }
                    else
                    {
                        await HandleQueuedMultiPacketOperations().ConfigureAwait(false);
                    }
                }
            }
        }
    }

    public override string ToString()
    {
        return
            $"Processor: {_moduleAddress:X2}, PendingOperations: {_pendingOperations.Count}, ReceivedDataPackets: {_receivedDataPackets.Count}, State: {State}";
    }

    /// <summary>
    /// Sorts the frames by sequence byte, requires the lowest to be 1, joins bytes 1 onward of
    /// every frame, and trims the result to _bytesToReceive. The first two bytes become the first
    /// two CanData arguments and the rest becomes its data. Example: _bytesToReceive 10 with two
    /// 8-byte frames gives 7 + 7 = 14 bytes, trimmed to 10, which is 2 header bytes plus 8 data
    /// bytes.
    /// </summary>
    private CanData? ConvertReceivedMultiPacketToCanData()
    {
        if (_receivedDataPackets.Count == 0)
        {
            _logger.LogError("No data packets found to convert to multi packets");
            return null;
        }

        // Only byte 0 is compared, so frames that arrive out of order are still joined in
        // sequence.
        _receivedDataPackets.Sort((frame, frame2) => frame.Data[0].CompareTo(frame2.Data[0]));
        var resultArray = new List<byte>();
        var firstFrame = _receivedDataPackets.First();
        if (firstFrame.Data[0] != 1)
        {
            _logger.LogError(
                "{Processor} could not convert multi-packet to CanData because the first frame {Frame} was not a valid first packet",
                this, firstFrame);
            return null;
        }

        foreach (var data in _receivedDataPackets)
        {
            resultArray.AddRange(data.Data.SubArray(1, data.Data.Length - 1));
        }

        // Removes the trailing padding of the last frame, which carries unused bytes beyond the
        // announced length.
        while (resultArray.Count > _bytesToReceive)
        {
            resultArray.RemoveAt(resultArray.Count - 1);
        }

        return new CanData(
            resultArray[0],
            resultArray[1],
            firstFrame.Sender,
            firstFrame.Receiver,
            resultArray.ToArray().SubArray(2, resultArray.Count - 2));
    }

    /// <summary>
    /// The effect of an abort depends on the state. While Sending, the abort goes to the current
    /// operation, and only a Completed result returns the processor to Inactive. While Receiving,
    /// partial data and the timer are dropped. While Inactive, the abort is only logged. The queue
    /// is checked again after the switch, which does nothing more once a send has started, because
    /// the state is then Sending.
    /// </summary>
    private async Task HandleMultiPacketAbort()
    {
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            switch (State)
            {
                case MultiPacketState.Sending:
                    if (_currentSendOperation != null)
                    {
                        var result =
                            await _currentSendOperation.ProcessAbort(_canPort).ConfigureAwait(false);

                        if (result == MultiPacketSendState.Completed)
                        {
                            State = MultiPacketState.Inactive;
                            await HandleQueuedMultiPacketOperations().ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogError(
                                "Received an abort to send but we weren't sending anything...weird...");
                        }
                    }

                    break;
                case MultiPacketState.Inactive:
                    _logger.LogInformation(
                        "Received abort transmission but there was no multi packet operation to abort");
                    break;
                case MultiPacketState.Receiving:
                    State = MultiPacketState.Inactive;
                    _receiveMultiPacketTimer?.Dispose();
                    _logger.LogError("packet processor {Address:X2} was in a receiving state and was aborted",
                        _moduleAddress);
                    if (_receivedDataPackets.Count > 0)
                    {
                        _logger.LogError("The following data was aborted:");
                        foreach (var abortedData in _receivedDataPackets)
                        {
                            _logger.LogError("  {0}", abortedData);
                        }
                    }

                    _receivedDataPackets.Clear();
                    await HandleQueuedMultiPacketOperations().ConfigureAwait(false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            await HandleQueuedMultiPacketOperations().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing when the queue is empty. When Inactive, it dequeues one operation, makes it
    /// current, sets Sending and returns the task that writes its request-to-send; otherwise it
    /// only logs. Callers must hold _lock.
    /// </summary>
    private Task HandleQueuedMultiPacketOperations()
    {
        if (_pendingOperations.Count > 0)
        {
            if (State == MultiPacketState.Inactive)
            {
                var operation = _pendingOperations.Dequeue();
                if (_currentSendOperation != null)
                {
                    _logger.LogInformation("Replacing {CurrentOperation} with {NextOperation}",
                        _currentSendOperation,
                        operation);
                }

                _currentSendOperation = operation;
                State = MultiPacketState.Sending;
                return _currentSendOperation.SendRequestToSend(_canPort);
            }

            _logger.LogWarning(
                "Cannot yet process pending multi packet operations because processing state is {State}",
                State);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepted only from Inactive. It records how many packets and bytes to expect, arms the
    /// timeout, and builds the clear-to-send under the lock. The write happens after the lock is
    /// released, so port I/O does not block other handlers.
    /// </summary>
    private async Task HandleRequestToSend(CanFrame canFrame)
    {
        CanFrame packetFrame;
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            _logger.LogDebug("Received MP Request to send on module {Address:X2}", _moduleAddress);
            if (State != MultiPacketState.Inactive)
            {
                _logger.LogWarning(
                    "Received a multi-packet request from {Address:X2} but was already processing a multi-packet",
                    _moduleAddress);
                return;
            }

            State = MultiPacketState.Receiving;
            _logger.LogDebug("Sending multi-packet clear to send");
            // Byte 3 gives the packet count and bytes 1 and 2 give the byte length in
            // little-endian order. Example: bytes 0x0E 0x00 and a count of 2 mean 14 bytes in 2
            // frames. The count fits in one byte, so at most 255 frames can be announced.
            PacketsToReceive = canFrame.Data[3]; // Get the amount of packets to receive.
            _bytesToReceive = EndianAwareBitConverter.ToUInt16(canFrame.Data, 1, Endianness.Little);
            packetFrame = IsoCanFrame.Create(0xEC,
                _moduleAddress,
                new byte[]
                {
                    0x11, // Connection management
                    (byte)PacketsToReceive, // Max packets in a row
                    0x01, // Packets requested
                    0xFF,
                    0xFF,
                    (byte)0xFE,
                    (byte)0xEF,
                    0x00
                });

            // The timer is started under the lock, before the clear to send is written, and fires
            // once; a period of -1 ms disables repetition. Each data frame pushes it back by the
            // full timeout.
            _receiveMultiPacketTimer = new Timer(WhenReceiveMultiPacketTimerExpires,
                canFrame,
                TimeSpan.FromMilliseconds(ReceiveTimeout),
                TimeSpan.FromMilliseconds(-1));
        }

        await _canPort.Write(packetFrame).ConfigureAwait(false);
    }

    /// <summary>
    /// Callback for a send operation's own timeout. A timeout from an operation that is no longer
    /// current is only logged, so a replaced operation cannot reset its successor.
    /// </summary>
    private Task OnSendOperationTimeout(MultiPacketSendOperation operation)
    {
        if (ReferenceEquals(operation, _currentSendOperation))
        {
            _logger.LogWarning(
                "Aborting send operation on [{Processor}]. Resetting Can Processor multi-packet state to inactive",
                this);
            // Takes the lock synchronously, so the calling thread blocks until the lock is free.
            using (_lock.WaitAsDisposable())
            {
                State = MultiPacketState.Inactive;
                _currentSendOperation = null;
                return HandleQueuedMultiPacketOperations();
            }
        }

        _logger.LogWarning(
            "Received a send operation timeout for command {CommandId:X2} on module {ModuleId:X2} but it was not the current send operation",
            operation.CommandId,
            operation.ModuleId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatches on packet type. Clear-to-send and end-of-message go to the current send
    /// operation, if there is one. Request-to-send, abort and data frames drive the receive side.
    /// </summary>
    private async Task ProcessMultipacketReply(CanFrame canFrame)
    {
        switch (canFrame.PacketType)
        {
            case PacketType.Unknown:
                _logger.LogError("Failed to process {Frame} on {Processor} because the id could not be determined",
                    canFrame, this);
                break;
            case PacketType.ClearToSend:
                if (_currentSendOperation != null)
                {
                    await _currentSendOperation.ProcessClearToSend(_canPort).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning(
                        "Received a clear to send and we don't have a current send operation.  Packet: {Frame}",
                        canFrame);
                }

                break;
            case PacketType.EndOfMessage:
                if (_currentSendOperation != null)
                {
                    _currentSendOperation.ProcessEndOfMessageAcknowledgement(_canPort, canFrame);
                }
                else
                {
                    _logger.LogWarning(
                        "Received an end of message and we don't have a current send operation.  Packet: {Frame}",
                        canFrame);
                }

                // The reset runs after every end-of-message, even when there was no current
                // operation. It clears receive state and the current send, then may start the next
                // queued send.
                using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
                {
                    await ResetMultiPacketProcessor().ConfigureAwait(false);
                }

                break;
            case PacketType.RequestToSend:
                await HandleRequestToSend(canFrame).ConfigureAwait(false);
                break;
            case PacketType.AbortTransmission:
                await HandleMultiPacketAbort().ConfigureAwait(false);
                break;
            case PacketType.MultiPacketData:
                await ReceiveMultiPacketData(canFrame).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Accepts data only while Receiving. A frame whose sequence byte was already received raises
    /// an InvalidPacket error and is dropped, and the receive continues. Each accepted frame pushes
    /// the timeout back. When the count reaches PacketsToReceive, the data is reassembled and the
    /// processor reset under the lock. The data event and the acknowledgement are sent after the
    /// lock is released.
    /// </summary>
    private async Task ReceiveMultiPacketData(CanFrame canFrame)
    {
        CanData? resultPacket = null;
        // Marks that reassembly was attempted, so a null result then means the conversion failed
        // rather than the frame being ignored.
        var isNewUsage = false;
        var receivedPacketCount = 0;
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            if (State != MultiPacketState.Receiving)
            {
                _logger.LogError("Received multi packet data {Frame} but processor {Processor} is not in a receiving state",
                    canFrame, this);
            }
            else
            {
                foreach (var receivedData in _receivedDataPackets)
                {
                    if (receivedData.Data[0] == canFrame.Data[0])
                    {
                        _logger.LogWarning(
                            "Received multiple data {Data} packets. First received {Packet} then received {Frame}.  Are multiple modules connected?",
                            receivedData.Data[0],
                            receivedData,
                            canFrame);
                        await _canPort.RaiseCanErrorReceived(
                            new CanErrorReceivedEventArgs(CanError.InvalidPacket,
                                receivedData,
                                new InvalidOperationException(string.Format(
                                    Resource.CanPacketProcessor_ReceiveMultiPacketData_Multiple_Modules_with_ID__0_X2__are_connected,
                                    _moduleAddress)))).ConfigureAwait(false);
                        return;
                    }
                }

                _receivedDataPackets.Add(canFrame);
                // The timeout is pushed back by the full ReceiveTimeout each time, so it measures
                // the gap between frames, not the total time of the transfer.
                _receiveMultiPacketTimer?.Change(TimeSpan.FromMilliseconds(ReceiveTimeout),
                    TimeSpan.FromMilliseconds(-1));
                if (PacketsToReceive == _receivedDataPackets.Count) // That's all we are waiting for. Reassemble it.
                {
                    if (_receiveMultiPacketTimer != null)
                    {
                        _receiveMultiPacketTimer.Dispose();
                        _receiveMultiPacketTimer = null;
                    }

                    State = MultiPacketState.Inactive;
                    resultPacket = ConvertReceivedMultiPacketToCanData();
                    // The count is copied here because the reset on the next line clears the list.
                    receivedPacketCount = _receivedDataPackets.Count;
                    await ResetMultiPacketProcessor().ConfigureAwait(false);
                    isNewUsage = true;
                }
            }
        }

        if (resultPacket != null)
        {
            await _canPort.RaiseCanDataReceived(new CanDataReceivedEventArgs(resultPacket)).ConfigureAwait(false);
            // The announced length counts the data plus the two header bytes taken off during
            // reassembly. Example: 8 data bytes give 10, so the length bytes are 0x0A, 0x00.
            var dataLength = (ushort)(resultPacket.Data.Length + 2);
            var lengthBytes = EndianAwareBitConverter.GetBytes(dataLength, Endianness.Little);
            var packetFrame = IsoCanFrame.Create((byte)236,
                _moduleAddress,
                new[]
                {
                    (byte)19,
                    lengthBytes[0],
                    lengthBytes[1],
                    (byte)receivedPacketCount,
                    (byte)255,
                    (byte)254,
                    (byte)239,
                    (byte)0
                });
            await _canPort.Write(packetFrame).ConfigureAwait(false);
        }
        else
        {
            if (isNewUsage)
            {
                _logger.LogError("Failed to convert Multi Packet CAN Frames into CAN Data. First frame: {Frame}",
                    _receivedDataPackets.FirstOrDefault());
            }
        }
    }

    /// <summary>
    /// Caller must hold _lock. Clears all receive state, disposes the timer and drops the current
    /// send operation, logging a warning if it had not completed. It then starts the next queued
    /// send, which can put the processor straight back into Sending.
    /// </summary>
    private async Task ResetMultiPacketProcessor()
    {
        State = MultiPacketState.Inactive;
        _receivedDataPackets.Clear();
        PacketsToReceive = 0;
        _receiveMultiPacketTimer?.Dispose();
        if (_currentSendOperation != null && _currentSendOperation.State != MultiPacketSendState.Completed)
        {
            _logger.LogWarning(
                "Resetting multi packet processor {Address:X2} but the current send operation was not completed",
                _moduleAddress);
        }

        _currentSendOperation = null;
        await HandleQueuedMultiPacketOperations().ConfigureAwait(false);
    }

    /// <summary>
    /// Timer callbacks are synchronous, so the async work runs on Task.Run without being awaited.
    /// State is checked again under the lock, so a timer that fires after completion or an abort
    /// does nothing. On a real timeout it writes a frame carrying 0xFF and the expected packet
    /// count, then resets.
    /// </summary>
    private void WhenReceiveMultiPacketTimerExpires(object? state)
    {
        Task
            .Run(async () =>
            {
                using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
                {
                    if (State != MultiPacketState.Receiving)
                    {
                        return;
                    }

                    _logger.LogError("{Processor} timed out waiting for multi packet to complete", this);
                    foreach (var received in _receivedDataPackets)
                    {
                        _logger.LogWarning("Discarding packet {Frame} because multi packet timed out", received);
                    }

                    await _canPort.Write(IsoCanFrame.Create(0xEC,
                            _moduleAddress,
                            new byte[]
                            {
                                0xFF,
                                (byte)PacketsToReceive
                            }))
                        .ConfigureAwait(false);

                    await ResetMultiPacketProcessor().ConfigureAwait(false);
                }
            })
            .SafeFireAndForget();
    }
}
