/*
 * Polls the output rate of one NMEA message and keeps one rate per receiver port from the reply.
 * The constructor sets a one-second timeout and expects a command reply plus an acknowledgement.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollMessageConfigCommand : ConfigureUbloxCommand
{
    public const byte CfgMsgId = 0x01;
    /// <summary>
    /// Null until the first reply arrives. After that it is replaced on every reply, so it never
    /// mixes values from two replies.
    /// </summary>
    private List<byte> _portSendRates;

    public PollMessageConfigCommand(UbloxNmeaMessages message, ILogger<PollMessageConfigCommand> logger)
        : base(CfgMsgId, CreatePayload(message), logger, $"POLL-MSG-{message}")
    {
        Message = message;
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        Timeout = TimeSpan.FromMilliseconds(1000);
    }

    public UbloxNmeaMessages Message { get; }
    public IReadOnlyList<byte> PortSendRates => _portSendRates;

    /// <summary>
    /// The two-byte poll body is the fixed class byte 0xF0 followed by the enum value cast to a
    /// byte. The enum value is sent as-is.
    /// </summary>
    private static byte[] CreatePayload(UbloxNmeaMessages message)
    {
        return [0xF0, (byte) message];
    }

    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        // It is reset before the length check, so a too-short reply leaves an empty list rather
        // than stale rates.
        _portSendRates = [];

        if (receivedPayload.Count < 3)
            return false;

        // Bytes from index 2 on are rates, one per port, with the port index equal to i - 2. An
        // 8-byte reply yields six rates for ports 0 to 5.
        for (var i = 2; i < receivedPayload.Count; i++)
        {
            _portSendRates.Add(receivedPayload[i]);
            Logger.LogDebug("{Message} rate port index {Index}: {Rate} hz", Message, i - 2, receivedPayload[i]);
        }

        return true;
    }
}
