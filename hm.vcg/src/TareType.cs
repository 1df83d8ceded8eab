/*
 * Lists the kinds of tare the device supports, numbered from zero in declaration order.
 */
namespace ELBELIA.Devices.VCG;

public enum TareType
{
    Weight,
    TestWeight,
    Moisture,
    LevelDetect
}
