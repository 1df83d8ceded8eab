/*
 * Sends CFG-RATE with a six-byte payload of three little-endian unsigned shorts: the update
 * interval in milliseconds from the chosen rate, then two fixed values of 1.
 */
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ConfigureRateCommand : ConfigureUbloxCommand
    {
        public const byte RateMessageId = 0x08;
        public ConfigureRateCommand(ReceiverUpdateRates rate, ILogger<ConfigureRateCommand> logger) : base(RateMessageId, CreatePayload(rate), logger, "CFG-RATE")
        {
            
        }

        private static byte[] CreatePayload(ReceiverUpdateRates rate)
        {
            List<byte> payload = new List<byte>();
            // The cast keeps only the low 16 bits, so an interval of 200 ms gives the bytes C8 00.
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)rate.ToMilliseconds(), Endianness.LittleEndian));
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1, Endianness.LittleEndian));
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1, Endianness.LittleEndian));
            return payload.ToArray();
        }
    }
}
