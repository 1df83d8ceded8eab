/*
 * Polls the SBAS configuration and turns its two scan bitmaps into a list of PRNs to scan. It also
 * derives whether automatic scanning is in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollSbasCommand : ConfigureUbloxCommand
{
    public PollSbasCommand(ILogger<PollSbasCommand> logger) : base(0x16, Array.Empty<byte>(), logger, "POLL-SBAS")
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
    }

    public bool? AutoScan { get; private set; }
    public bool? Enabled { get; private set; }
    public int? MaxSBASTracking { get; private set; }
    public uint? ScanMode1 { get; private set; }
    public byte? ScanMode2 { get; private set; }
    public ICollection<int> ScannedPrns { get; private set; }
    public SbasUsage? Usage { get; private set; }

    /// <summary>
    /// At least 8 bytes are required. Only bit 0 of byte 0 sets Enabled.
    /// </summary>
    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        if (receivedPayload is null || receivedPayload.Count < 8)
            return false;
        Enabled = receivedPayload[0].IsBitSet(0);
        Usage = (SbasUsage) receivedPayload[1];
        MaxSBASTracking = receivedPayload[2];
        var prns = new List<int>();
        var currentPrn = 152;
        ScanMode2 = receivedPayload[3];
        // Bits 0 to 6 of byte 3 map to PRNs 152 to 158. Bit 7 is ignored, and these PRNs are added
        // to the list before those from ScanMode1.
        for (var i = 0; i < 7; i++)
        {
            if (ScanMode2.Value.IsBitSet(i))
                prns.Add(currentPrn);
            currentPrn++;
        }

        //scan mode part 1
        ScanMode1 = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4, Endianness.Little);
        currentPrn = 120;
        // Bit i of the little-endian UInt32 maps to PRN 120 + i. For example, ScanMode1 =
        // 0x00000005 adds PRNs 120 and 122.
        for (var i = 0; i < 32; i++)
        {
            var value = (ScanMode1.Value >> i & 0x1) != 0;
            if (value)
                prns.Add(currentPrn);

            currentPrn++;
        }

        // With both bitmaps zero, AutoScan is true. When byte 3 is 0x80 and ScanMode1 is 0, no PRN
        // is found and AutoScan keeps its previous value.
        if (ScanMode1 == 0 && receivedPayload[3] == 0)
            AutoScan = true;
        else if (prns.Count > 0)
            AutoScan = false;

        ScannedPrns = prns;
        return true;
    }
}
