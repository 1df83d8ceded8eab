using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// A UBX binary command: sync chars 0xB5 0x62, class, id, little-endian payload length, payload
/// and the two-byte Fletcher checksum over class to payload. Replies are read frame by frame from
/// the received bytes; an ACK-ACK or ACK-NAK naming this class and id, or a message of this class
/// and id, settles the command as <see cref="CommandAcknowledgementReplyType"/> says. Bytes outside
/// UBX frames, and frames meant for others, are released for the NMEA processor.
/// </summary>
public class UbloxCommand : ReceiverCommand
{
    /// <summary>
    /// What completes a <see cref="UbloxCommand"/>.
    /// </summary>
    public enum UbloxResponse
    {
        /// <summary>
        /// An ACK-ACK naming the command's class and message id.
        /// </summary>
        StandardAcknowledgement,

        /// <summary>
        /// A message of the command's own class and id, accepted by OnPayloadReceived.
        /// </summary>
        MatchedCommandId,

        /// <summary>
        /// Both a message of the command's own class and id and its ACK-ACK.
        /// </summary>
        CommandIdReplyAndStandardAcknowledgement
    }

    public const byte SyncChar1 = 0xB5;
    public const byte SyncChar2 = 0x62;
    private const byte AckClass = 0x05;
    private const byte AckAckId = 0x01;
    private const byte AckNakId = 0x00;
    private const int HeaderLength = 6;

    private TaskCompletionSource<bool> _commandReplied = NewReplySource();
    private byte[] _payload;
    private bool _payloadReceived;
    private ParseResult? _settled;

    public UbloxCommand(byte messageClass, byte messageId, byte[]? payload = null, ILogger<UbloxCommand>? logger = null)
        : this($"UBX-{messageClass:X2}-{messageId:X2}", messageClass, messageId, payload ?? [], logger!)
    {
    }

    public UbloxCommand(string commandName, byte messageClass, byte messageId, byte[] payload, ILogger<UbloxCommand> logger)
        : base(commandName, BuildFrame(messageClass, messageId, payload), logger)
    {
        MessageClass = messageClass;
        MessageId = messageId;
        _payload = payload;
    }

    /// <summary>
    /// True after an ACK-ACK for this command, false after an ACK-NAK, null before either.
    /// </summary>
    public bool? Acknowledged { get; private set; }

    public UbloxResponse CommandAcknowledgementReplyType { get; set; } = UbloxResponse.StandardAcknowledgement;

    /// <summary>
    /// Completes when a message of this command's class and id has been received and accepted.
    /// </summary>
    public Task CommandReplied => _commandReplied.Task;

    public byte MessageClass { get; }

    public byte MessageId { get; }

    /// <summary>
    /// Called with the payload of a received message of this command's class and id.
    /// </summary>
    /// <returns>False when the payload cannot be read, which fails the command.</returns>
    protected virtual bool OnPayloadReceived(List<byte> receivedPayload) => true;

    /// <summary>
    /// A copy of the payload; change it and hand it to <see cref="UpdatePayload"/>.
    /// </summary>
    protected byte[] GetPayload() => (byte[])_payload.Clone();

    protected void UpdatePayload(byte[] payload)
    {
        _payload = payload;
        UpdateCommand(BuildFrame(MessageClass, MessageId, payload));
    }

    protected internal override Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
    {
        // A resent command starts over, so a retry waits for a fresh reply.
        ResponseData.Clear();
        ResponseIndex = 0;
        _settled = null;
        _payloadReceived = false;
        Acknowledged = null;
        if (_commandReplied.Task.IsCompleted)
        {
            _commandReplied = NewReplySource();
        }

        return base.OnSend(receiver, originatesAtConfiguration);
    }

    protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
    {
        // Once settled, the rest of the data belongs to others.
        if (_settled is { } settled)
        {
            return settled == ParseResult.Failed ? ParseResult.Failed : ParseResult.CompleteWithRemainder;
        }

        var b = (byte)ch;
        var count = ResponseData.Count;
        if (count == 0)
        {
            if (b != SyncChar1)
            {
                return ParseResult.Unhandled;
            }

            ResponseData.Add(ch);
            return ParseResult.Handled;
        }

        if (count == 1 && b != SyncChar2)
        {
            // Not a frame after all: give back the sync char and this byte.
            return ParseResult.FailedCommandId;
        }

        if (count < HeaderLength - 1 || count < FrameLength() - 1)
        {
            ResponseData.Add(ch);
            return ParseResult.Handled;
        }

        // ch is the last checksum byte of a whole frame.
        var frame = ResponseData.Select(c => (byte)c).Append(b).ToArray();
        var (ckA, ckB) = Checksum(frame.AsSpan(2, frame.Length - 4));
        if (ckA != frame[^2] || ckB != frame[^1])
        {
            Logger.LogWarning("{This} released a UBX frame with a bad checksum", this);
            return ParseResult.FailedCommandId;
        }

        var result = OnFrame(frame[2], frame[3], frame.Skip(HeaderLength).Take(frame.Length - HeaderLength - 2).ToList());
        if (result == ParseResult.UnhandledWithRemainder)
        {
            // Another command's frame: release it whole, this byte last.
            return result;
        }

        ResponseData.Clear();
        ResponseIndex = 0;
        if (result is ParseResult.Complete or ParseResult.Failed)
        {
            _settled = result;
        }

        return result;
    }

    private ParseResult OnFrame(byte messageClass, byte messageId, List<byte> payload)
    {
        if (messageClass == AckClass && messageId is AckAckId or AckNakId && payload.Count >= 2
            && payload[0] == MessageClass && payload[1] == MessageId)
        {
            if (messageId == AckNakId)
            {
                Acknowledged = false;
                Logger.LogWarning("{This} was rejected by the receiver (ACK-NAK)", this);
                return ParseResult.Failed;
            }

            Acknowledged = true;
            return CommandAcknowledgementReplyType switch
            {
                UbloxResponse.StandardAcknowledgement => ParseResult.Complete,
                UbloxResponse.CommandIdReplyAndStandardAcknowledgement when _payloadReceived => ParseResult.Complete,
                _ => ParseResult.Handled
            };
        }

        if (messageClass == MessageClass && messageId == MessageId)
        {
            if (!OnPayloadReceived(payload))
            {
                return ParseResult.Failed;
            }

            _payloadReceived = true;
            _commandReplied.TrySetResult(true);
            return CommandAcknowledgementReplyType switch
            {
                UbloxResponse.MatchedCommandId => ParseResult.Complete,
                UbloxResponse.CommandIdReplyAndStandardAcknowledgement when Acknowledged == true => ParseResult.Complete,
                _ => ParseResult.Handled
            };
        }

        return ParseResult.UnhandledWithRemainder;
    }

    private int FrameLength() =>
        ResponseData.Count < HeaderLength
            ? int.MaxValue
            : HeaderLength + ((byte)ResponseData[4] | ((byte)ResponseData[5] << 8)) + 2;

    private static byte[] BuildFrame(byte messageClass, byte messageId, byte[] payload)
    {
        var length = (ushort)payload.Length;
        var frame = new byte[HeaderLength + payload.Length + 2];
        frame[0] = SyncChar1;
        frame[1] = SyncChar2;
        frame[2] = messageClass;
        frame[3] = messageId;
        frame[4] = (byte)(length & 0xFF);
        frame[5] = (byte)(length >> 8);
        payload.CopyTo(frame, HeaderLength);
        (frame[^2], frame[^1]) = Checksum(frame.AsSpan(2, frame.Length - 4));
        return frame;
    }

    private static (byte, byte) Checksum(ReadOnlySpan<byte> data)
    {
        byte ckA = 0, ckB = 0;
        foreach (var b in data)
        {
            ckA += b;
            ckB += ckA;
        }

        return (ckA, ckB);
    }

    private static TaskCompletionSource<bool> NewReplySource() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
