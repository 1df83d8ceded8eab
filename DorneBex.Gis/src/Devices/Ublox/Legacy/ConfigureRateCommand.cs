/*
 * Builds the 6-byte payload for a CFG-RATE message with id 0x08 and hands it to the
 * ConfigureUbloxCommand base.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class ConfigureRateCommand : ConfigureUbloxCommand
{
    public const byte RateMessageId = 0x08;

    public ConfigureRateCommand(ReceiverUpdateRates rate, ILogger<ConfigureRateCommand> logger) : 
        base(RateMessageId, CreatePayload(rate), logger, "CFG-RATE")
    {
        
    }

    private static byte[] CreatePayload(ReceiverUpdateRates rate)
    {
        var payload = new List<byte>();

        // Casting to ushort truncates any period above 65535 ms; the value is written low byte
        // first.
        payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)rate.ToMilliseconds(),
            endianness: Endianness.LittleEndian));

        // Two constant ushort values of 1 follow the period and are not configurable through this
        // constructor.
        payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1,
            endianness: Endianness.LittleEndian));

        payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1,
            endianness: Endianness.LittleEndian));

        return [.. payload];
    }
}
