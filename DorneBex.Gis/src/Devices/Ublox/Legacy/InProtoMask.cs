/*
 * 16-bit input protocol bits; for example, InUbx | InNmea gives 0x03.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Flags]
public enum InProtoMask : short
{
    InUbx = 0x01,
    InNmea = 0x02,
    InRtcm = 0x04
}
