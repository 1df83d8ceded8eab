/*
 * Polls CFG-PRT (id 0) with an empty body and decodes the port ID, TxReady, baud rate and the two
 * protocol masks from the reply.
 */
using System;
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollPortConfigCommand : ConfigureUbloxCommand
{
    public const byte CfgPrtId = 0x0;

    public PollPortConfigCommand(ILogger<PollPortConfigCommand> logger) : base(CfgPrtId, Array.Empty<byte>(), logger,
        "POLL-PRT")
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
    }

    public int? BaudRate { get; private set; }
    public InProtoMask? InProtoMask { get; private set; }
    public OutPortProtoMask? OutProtoMask { get; private set; }
    public byte? PortID { get; private set; }
    public short? TxReady { get; private set; }

    /// <summary>
    /// A null reply, or one under 20 bytes, returns false and changes nothing. Bytes 1, 4 to 7 and
    /// 16 to 19 are not read.
    /// </summary>
    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        if (receivedPayload is null || receivedPayload.Count < 20)
            return false;
        var payload = receivedPayload.ToArray();
        PortID = receivedPayload[0];
        TxReady = EndianAwareBitConverter
            .ToInt16(payload, 2, Endianness.Little);
        // The baud rate is a little-endian Int32 at offset 8. For example, bytes 00 C2 01 00 give
        // 0x0001C200, which is 115200.
        BaudRate = EndianAwareBitConverter
            .ToInt32(payload, 8, Endianness.Little);
        // Both masks are read as 16-bit signed values and then cast to their flag enums.
        InProtoMask = (InProtoMask) EndianAwareBitConverter
            .ToInt16(payload, 12, Endianness.Little);
        OutProtoMask = (OutPortProtoMask) EndianAwareBitConverter
            .ToInt16(payload, 14, Endianness.Little);
        return true;
    }
}
