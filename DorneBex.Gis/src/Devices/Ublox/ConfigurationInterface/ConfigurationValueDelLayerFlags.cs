/*
 * Layers to delete configuration from; All is 0x06, with no RAM bit.
 */
using JetBrains.Annotations;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

[PublicAPI]
[Flags]
public enum ConfigurationValueDelLayerFlags
{
    BatteryBackedRam = 0x02,
    Flash = 0x04,
    All = BatteryBackedRam | Flash
}
