/*
 * Builds the CFG-GNSS message that sets which GNSS constellations a uBlox receiver tracks and how
 * many channels each one gets. GnssSystemConfigBlock holds one constellation's settings. The
 * command serializes a four-byte header followed by eight bytes per block and passes the result to
 * the ConfigureUbloxCommand base with message ID 62.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public struct GnssSystemConfigBlock
{
    public GnssSystemConfigBlock(byte gnssId, byte reservedTrackingChannels, byte maxTrackingChannels, bool enable = true,
        byte sigCfgMask = 1)
    {
        // Assigning a default instance first gives every property a defined value before the
        // individual assignments.
        this = new GnssSystemConfigBlock();

        GnssId = (GnssConstellations)gnssId;
        ReservedTrackingChannels = reservedTrackingChannels;
        MaxTrackingChannels = maxTrackingChannels;
        Enable = enable;
        SigCfgMask = sigCfgMask;
    }

    public GnssConstellations GnssId { get;  }
    public byte ReservedTrackingChannels { get;  }
    public byte MaxTrackingChannels { get;  }
    public bool Enable { get;  }
    public byte SigCfgMask { get;  }
}

public class GnssSystemConfigurationCommand : ConfigureUbloxCommand
{
    public const byte CfgGnssId = 62;

    public GnssSystemConfigurationCommand(byte numTrkChUse, ILogger<GnssSystemConfigurationCommand> logger,
        params GnssSystemConfigBlock[] configBlocks)
        : base(CfgGnssId, CreatePayload(numTrkChUse, configBlocks), logger, "CFG-GNSS")
    {
        CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
    }

    private static byte[] CreatePayload(byte numTrkChUse, GnssSystemConfigBlock[] configBlocks)
    {
        var buffer = new List<byte>();

        // Add meta
        buffer.Add((byte)0); // fixed 0
        // The same channel count is written to both the second and third header bytes.
        buffer.Add(numTrkChUse);
        buffer.Add(numTrkChUse);
        // The cast keeps only the low eight bits of the block count.
        buffer.Add((byte)configBlocks.Length); // num of config blocks

        // Add each block
        foreach (GnssSystemConfigBlock block in configBlocks)
        {
            buffer.Add((byte)block.GnssId);
            buffer.Add(block.ReservedTrackingChannels);
            buffer.Add(block.MaxTrackingChannels);
            buffer.Add((byte)0); // fixed
            // Enable becomes the first flags byte, as 1 or 0.
            buffer.Add(block.Enable == true ? (byte)1 : (byte)0);
            buffer.Add((byte)0); // fixed
            // The mask value fills the third flags byte; the top flags byte is reserved.
            buffer.Add(block.SigCfgMask);
            buffer.Add((byte)0); // reserved
        }

        // Example: two blocks give 4 + 2 × 8 = 20 payload bytes.
        return buffer.ToArray();
    }
}
