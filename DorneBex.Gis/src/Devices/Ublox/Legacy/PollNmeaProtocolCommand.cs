/*
 * Polls the CFG-NMEA protocol settings and copies each field of the reply into a nullable
 * property. It also maps the version byte onto a System.Version.
 */
using System;
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollNmeaProtocolCommand : ConfigureUbloxCommand
{
    public const byte CfgNmea = 0x17;

    public PollNmeaProtocolCommand(ILogger<PollNmeaProtocolCommand> logger)
        : base(CfgNmea, Array.Empty<byte>(), logger, "POLL-NMEA")
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
    }

    public char[] BdsTalkerId { get; private set; }
    public byte? Filter { get; private set; }
    public byte? Flags { get; private set; }
    public uint? GnssToFilter { get; private set; }
    public byte? GsvTalkerId { get; private set; }

    public byte? MainTalkerId { get; private set; }
    public byte? MaxNumSv { get; private set; }
    public Version NmeaVersion { get; private set; }
    public byte? NmeaVersionByte { get; private set; }
    public byte? SvNumbering { get; private set; }
    public byte? Version { get; private set; }

    /// <summary>
    /// At least 12 bytes are required. Fields are overwritten only on success, and the optional
    /// BeiDou talker ID keeps its previous value when the reply is shorter than 14 bytes.
    /// </summary>
    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        if (receivedPayload.Count < 12)
            return false;
        Filter = receivedPayload[0];
        NmeaVersionByte = receivedPayload[1];
        // The hex digits of the byte are read as major and minor, so 0x23 becomes 2.3. Any other
        // byte leaves NmeaVersion unchanged (null the first time), while NmeaVersionByte still
        // holds the raw value.
        switch (receivedPayload[1])
        {
            case 0x41:
                NmeaVersion = new Version(4, 1);
                break;
            case 0x40:
                NmeaVersion = new Version(4, 0);
                break;
            case 0x23:
                NmeaVersion = new Version(2, 3);
                break;
            case 0x21:
                NmeaVersion = new Version(2, 1);
                break;
        }

        MaxNumSv = receivedPayload[2];
        Flags = receivedPayload[3];
        // Bytes 4 to 7 form a little-endian UInt32. For example, 01 00 00 00 gives 1.
        GnssToFilter = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4, Endianness.Little);
        SvNumbering = receivedPayload[8];
        MainTalkerId = receivedPayload[9];
        GsvTalkerId = receivedPayload[10];
        Version = receivedPayload[11];
        // The two bytes are cast directly to chars, one per byte, with no text decoding.
        if (receivedPayload.Count >= 14)
            BdsTalkerId = [(char) receivedPayload[12], (char) receivedPayload[13]];
        return true;
    }
}
