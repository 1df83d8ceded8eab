/*
 * Actuator timing and limit-switch settings. Each [Sdo(n)] sets a SubIndex and also enables file
 * persistence.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public class ActuatorConfiguration
{
    [Sdo(0)]
    public ActuatorType ActType { get; set; }

    [Sdo(3)]
    public int CloseTransitionTime { get; set; }

    [Sdo(4)] public bool LsOnClose { get; set; }

    [Sdo(5)] public bool LsOnOpen { get; set; }

    [Sdo(1)]
    public int OpenStateTime { get; set; }

    [Sdo(2)]
    public int OpenTransitionTime { get; set; }
}
