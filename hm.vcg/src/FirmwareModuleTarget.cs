/*
 * Selects the kind of module a firmware image targets. Generic is zero, so an unset value means
 * Generic.
 */
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices.VCG;


public enum FirmwareModuleTarget
{
    Generic = 0,
    DSP,
    Actuator,
}
