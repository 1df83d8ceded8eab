/*
 * Builds the 8-byte payload for a CFG-SBAS message with id 0x16 and passes it to the
 * ConfigureUbloxCommand base.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class ConfigureSbasCommand : ConfigureUbloxCommand
{
    public const byte CfgSbasId = 0x16;

    public ConfigureSbasCommand(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1,
        ILogger<ConfigureSbasCommand> logger) 
        : base(CfgSbasId, GetPayload(enabled, usage, maxSbas, scanMode2, scanMode1), logger, "CFG-SBAS")
    {

    }

    /// <summary>
    /// Public and static, so the same byte layout can be produced without constructing or sending a
    /// command.
    /// </summary>
    public static byte[] GetPayload(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1)
    {
        var payload = new List<byte>();

        // The bool becomes 1 or 0, and the usage enum is cast straight to its numeric byte.
        payload.Add(enabled ? (byte)1 : (byte)0);
        payload.Add((byte)usage);
        payload.Add(maxSbas);
        payload.Add(scanMode2);
        // scanMode1 is placed last as four little-endian bytes, after the single-byte scanMode2.
        payload.AddRange(EndianAwareBitConverter.GetBytes(scanMode1,
            endianness: Endianness.LittleEndian));

        return [.. payload];
    }
}
