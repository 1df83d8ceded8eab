/*
 * Byte-wide SBAS usage bits; None means no bit is set.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Flags]
public enum SbasUsage : byte
{
    None = 0x00,
    Range = 0x01,
    DiffCorr = 0x02,
    Integrity = 0x04
}
