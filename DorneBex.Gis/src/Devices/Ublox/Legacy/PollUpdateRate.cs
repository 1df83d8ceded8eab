/*
 * Polls CFG-RATE and keeps only the measurement rate.
 */
using System;
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollUpdateRate : ConfigureUbloxCommand
{
    public PollUpdateRate(ILogger<PollUpdateRate> logger) : base(0x08, [], logger, "POLL-CFG-RATE")
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
    }

    public ushort? MeasurementRate { get; private set; }

    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        // Six bytes are required, but only the first two are read, as a little-endian UInt16. For
        // example, bytes E8 03 give 1000.
        if (receivedPayload.Count < 6) return false;

        MeasurementRate = EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 0, Endianness.Little);
        return true;
    }
}
