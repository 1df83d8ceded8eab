/*
 * Lists emulator calibration modes. The value 4 is not assigned, so a raw 4 cast to this enum is
 * not a named member.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public enum CalibrationMode
{
    Weight = 1,
    Chamber = 2,
    TestWeight = 3,
    SlopeAndMotion = 5
}
