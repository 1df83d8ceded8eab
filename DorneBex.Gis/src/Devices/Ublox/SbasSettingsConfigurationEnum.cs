/*
 * SBAS settings names, numbered implicitly from UseTestMode at zero.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum SbasSettingsConfigurationEnum
{
    UseTestMode,
    UseRanging,
    UseIntegrity
}
