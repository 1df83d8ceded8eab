
/*
 * Sets the emulator hint only when the port is an H2GrainGageEmulator, returning whether it did.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public static class CanPortExtensions
{
    public static bool SetEmulatorHint(this ICanPort port, H2EmulatorHint hint)
    {
        if (port is not H2GrainGageEmulator emulator) return false;
        
        emulator.Hint = hint;
        return true;
    }
}
