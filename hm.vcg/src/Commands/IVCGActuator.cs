using ELBELIA.Devices.Actuators;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Runtime view of one VCG actuator: its role, position order and reported state.
/// </summary>
public interface IVCGActuator : IGateActuator, IActuator
{
    ActuatorType ActuatorType { get; }

    

    /// <summary>
    /// Determines whether there is a pending move but it can't
    /// execute because a concurrent move is already in progress.
    /// Note that even if CyclePending is true the move only waits
    /// for one additional move so it can be shorted by the other
    /// concurrent move completing.
    /// </summary>
    /// <value>
    ///   <c>true</c> if a cylce request is pending, but can't execute because some other module has a pending cycle request;
    ///   otherwise, <c>false</c> because the move can execute immediately even though
    /// some other module might have a pending move that can't execute right away.
    /// </value>
    bool CyclePending { get; }

    string DisplayName { get; }
    /// <summary>
    /// Sort order among actuators.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Logical role used to pick this actuator whatever its physical slot.
    /// </summary>
    ActuatorRole Role { get; }

    VCGActuatorState State { get; }
}
