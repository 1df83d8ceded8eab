/*
 * Builds the 20-byte CFG-NMEA payload for message 0x17 and hands it to the shared configuration
 * command. The layout is four single-byte settings, the filter mask as four little-endian bytes,
 * three more single bytes, a fixed 0x01, two talker characters and six zero bytes.
 */
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ConfigureNmeaProtocolCommand : ConfigureUbloxCommand
    {
        public ConfigureNmeaProtocolCommand(byte filter, byte nmeaVersion, byte numSv, byte flags,
            uint gnssToFilter, byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId,
            ILogger<ConfigureNmeaProtocolCommand> logger)
            : base(0x17, CreatePayload(filter, nmeaVersion, numSv, flags, gnssToFilter, svNumbering, mainTalkerId,
                gsvTalkerId, bdsTalkerId), logger, "CFG-NMEA")
        {
            
        }

        private static byte[] CreatePayload(byte filter, byte nmeaVersion, byte numSv, byte flags, 
            uint gnssToFilter, byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId)
        {
            List<byte> payload = new List<byte>();
            payload.Add(filter);
            payload.Add(nmeaVersion);
            payload.Add(numSv);
            payload.Add(flags);
            // The mask takes four bytes, low byte first, so a mask of 0x00000001 becomes 01 00 00
            // 00.
            payload.AddRange(EndianAwareBitConverter.GetBytes(gnssToFilter, Endianness.LittleEndian));
            payload.Add(svNumbering);
            payload.Add(mainTalkerId);
            payload.Add(gsvTalkerId);
            payload.Add(0x01);
            // Only the first two characters are used, each cut down to its low byte; an array
            // shorter than two throws IndexOutOfRangeException.
            payload.Add((byte) bdsTalkerId[0]);
            payload.Add((byte) bdsTalkerId[1]);
            payload.Add(0x00); // Reserved
            payload.Add(0x00); // Reserved
            payload.Add(0x00); // Reserved
            payload.Add(0x00); // Reserved
            payload.Add(0x00); // Reserved
            payload.Add(0x00); // Reserved
            return payload.ToArray();
        }
    }
}
