/*
 * Value-width codes; the code number is not the byte count.
 */
namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

public enum ConfigurationStorageSizeEnum : byte
{
    OneBit = 1,
    OneByte = 2,
    TwoBytes = 3,
    FourBytes = 4,
    EightBytes = 5
}
