/*
 * Builds the payload for a CFG-NMEA message with message id 0x17 and passes it to the
 * ConfigureUbloxCommand base. CreatePayload runs while the base constructor arguments are
 * evaluated, so the bytes are fixed once the command is constructed.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class ConfigureNmeaProtocolCommand(byte filter, byte nmeaVersion, byte numSv, byte flags, uint gnssToFilter, 
    byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId, ILogger<ConfigureNmeaProtocolCommand> logger)
    : ConfigureUbloxCommand(0x17, CreatePayload(filter, nmeaVersion, numSv, flags, gnssToFilter, svNumbering, mainTalkerId,
        gsvTalkerId, bdsTalkerId), logger, "CFG-NMEA")
{
    private static byte[] CreatePayload(byte filter, byte nmeaVersion, byte numSv, byte flags, uint gnssToFilter, byte svNumbering,
        byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId)
    {
        // The layout is 20 bytes: four single bytes, a four-byte little-endian mask, three bytes,
        // a constant 1, two talker characters and six zero bytes.
        var payload = new List<byte>();

        payload.Add(filter);
        payload.Add(nmeaVersion);
        payload.Add(numSv);
        payload.Add(flags);
        payload.AddRange(EndianAwareBitConverter.GetBytes(gnssToFilter,
            endianness: Endianness.LittleEndian));
        payload.Add(svNumbering);
        payload.Add(mainTalkerId);
        payload.Add(gsvTalkerId);

        // Written as 1 at offset 11 whatever arguments are passed.
        payload.Add(1);
        // Beidou Talker ID is 2 characters
        payload.Add((byte)bdsTalkerId[0]);
        payload.Add((byte)bdsTalkerId[1]);

        // reserved values
        payload.Add(0);
        payload.Add(0);
        payload.Add(0);
        payload.Add(0);
        payload.Add(0);
        payload.Add(0);

        return [.. payload];
    }
}
