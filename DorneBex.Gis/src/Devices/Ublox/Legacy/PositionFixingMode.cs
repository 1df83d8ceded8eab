/*
 * Fix dimension modes; Unknown is zero, the default value.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

public enum PositionFixingMode
{
    Unknown,
    TwoDimOnly,
    ThreeDimOnly,
    Auto2D3D
}
