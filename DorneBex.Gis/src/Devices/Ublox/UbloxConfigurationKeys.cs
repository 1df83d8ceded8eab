/*
 * Configuration key names for u-blox devices, implicitly numbered from zero.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum UbloxConfigurationKeys
{
    NmeaSentences,
    UpdateRate,
    NmeaPrecision,
    ElevationMask,
    CorrectionSource,
    Sbas,
    SbasSettings,
    Battery,
    Reset
}
