using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Identifies the well-known actuator roles so that software systems may logically
/// control a specific instance without regard to its physical capabilities or location.
/// </summary>
public enum ActuatorRole
{
    /// <summary>
    /// Default role of an actuator that has not been mapped.
    /// </summary>
    Undefined,

    TopGate,

    BottomGate,

    Separator,

    Evacuation,

    Isolation,

    Aux,

    Diverter,

    LeftHopper,

    RightHopper,

    /// <summary>
    /// This is intended only for actuators that cannot take on any of the well-known roles.
    /// Acuators that have the <see cref="Other" /> role cannot be mapped using software
    /// and must be mapped using the mechancial mapper application.
    /// </summary>
    Other,

    /// <summary>
    /// Added after Other, so its value is above Other's.
    /// </summary>
    RightHopper1,

    /// <summary>
    /// Ordinal values may be stored or sent, so new roles go at the end as RightHopper1 was.
    /// </summary>
    Right2Hopper,
}
