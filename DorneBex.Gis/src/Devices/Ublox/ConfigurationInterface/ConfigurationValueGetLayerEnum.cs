/*
 * Picks one layer to read, 0 to 7; these are codes, not combinable bits.
 */
using JetBrains.Annotations;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

[PublicAPI]
public enum ConfigurationValueGetLayerEnum : byte
{
    Ram = 0x00,
    BatteryBackedRam = 0x01,
    Flash = 0x02,
    Image = 0x03,
    Otp = 0x04,
    Pin = 0x05,
    Rom = 0x06,
    Default = 0x07
}
