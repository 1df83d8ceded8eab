/*
 * Builds and sends CFG-SBAS with an eight-byte payload: the enabled flag as 1 or 0, the usage
 * value cast to a byte, the maximum SBAS count, scanMode2, and then scanMode1 as four
 * little-endian bytes.
 */
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ConfigureSbasCommand : ConfigureUbloxCommand
    {
        public const byte CfgSbasId = 0x16;

        public ConfigureSbasCommand(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1, ILogger<ConfigureSbasCommand> logger) : base(CfgSbasId, GetPayload(enabled, usage, maxSbas, scanMode2, scanMode1), logger, "CFG-SBAS")
        {
        }

        /// <summary>
        /// The method is public and static, so the payload can be built without creating a command.
        /// </summary>
        public static byte[] GetPayload(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1)
        {
            List<byte> pl = new List<byte>();
            pl.Add((byte)(enabled ? 1 : 0));
            pl.Add((byte)usage);
            pl.Add(maxSbas);
            pl.Add(scanMode2);
            pl.AddRange(EndianAwareBitConverter.GetBytes(scanMode1, Endianness.LittleEndian));
            return pl.ToArray();
        }
    }
}
