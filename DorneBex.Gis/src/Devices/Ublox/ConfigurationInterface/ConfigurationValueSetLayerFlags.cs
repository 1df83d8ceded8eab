/*
 * Byte-wide layer bits for writing configuration; All is 0x07, every layer.
 */
using JetBrains.Annotations;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

[PublicAPI]
[Flags]
public enum ConfigurationValueSetLayerFlags : byte
{
    Ram = 0x01,
    BatteryBackedRam = 0x02,
    Flash = 0x04,
    All = Ram | BatteryBackedRam | Flash
}
