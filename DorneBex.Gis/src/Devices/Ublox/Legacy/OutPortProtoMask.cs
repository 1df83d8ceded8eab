/*
 * Output protocol bits; OutUbx | OutNmea gives 0x03.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Flags]
public enum OutPortProtoMask : short
{
    OutUbx = 0x01,
    OutNmea = 0x02
}
