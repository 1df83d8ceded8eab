/*
 * Names tilt directions and module movement directions for the emulator, numbered from zero in
 * declaration order.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public enum H2EmulatorHint
{
    TiltLevel,
    TiltForward,
    TiltBack,
    TiltLeft,
    TiltRight,
    ModuleForward,
    ModuleUp,
    ModuleBack,
    ModuleDown,
    ModuleLeft,
    ModuleRight
}
