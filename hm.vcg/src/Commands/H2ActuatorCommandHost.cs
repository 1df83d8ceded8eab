/*
 * Exposes the actuators held by the base command host by role, as named properties. Each property
 * scans the inherited _commands list for the first actuator whose Role matches and returns the
 * default value when none does.
 */
using ELBELIA.Devices;

using Microsoft.Extensions.Logging;

using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Actuator commands host exposing the actuators by role.
/// </summary>
/// <param name="registry">Device command registry.</param>
/// <param name="gatewayNodeId">Node id.</param>
/// <param name="loggerFactory">Logger factory.</param>
/// <param name="actuatorCommands">Optional actuator commands.</param>
public class H2ActuatorCommandHost(
    H2VCGCommands registry,
    byte gatewayNodeId,
    ILoggerFactory loggerFactory, IReadOnlyList<ActuatorCommands>? actuatorCommands = null
    ) : ActuatorCommandHost(registry, gatewayNodeId, loggerFactory, actuatorCommands)
{
    /// <summary>
    /// Every read rescans _commands and nothing is cached. If several actuators share a role, only
    /// the first in list order is returned.
    /// </summary>
    public IVCGActuator BottomGate => _commands.FirstOrDefault(a => a.Role == ActuatorRole.BottomGate);
    public IVCGActuator Diverter => _commands.FirstOrDefault(a => a.Role == ActuatorRole.Diverter);
    public IVCGActuator Evacuation => _commands.FirstOrDefault(a => a.Role == ActuatorRole.Evacuation);
    public IVCGActuator Isolation => _commands.FirstOrDefault(a => a.Role == ActuatorRole.Isolation);
    public IVCGActuator LeftHopper => _commands.FirstOrDefault(a => a.Role == ActuatorRole.LeftHopper);
    public IVCGActuator Right2Hopper => _commands.FirstOrDefault(a => a.Role == ActuatorRole.Right2Hopper);
    /// <summary>
    /// Falls back to RightHopper1 when no actuator has the RightHopper role. If both roles are
    /// present, the RightHopper actuator is returned.
    /// </summary>
    public IVCGActuator RightHopper => _commands.FirstOrDefault(a => a.Role == ActuatorRole.RightHopper) ?? _commands.FirstOrDefault(a => a.Role == ActuatorRole.RightHopper1);
    public IVCGActuator Separator => _commands.FirstOrDefault(a => a.Role == ActuatorRole.Separator);
    public IVCGActuator TopGate => _commands.FirstOrDefault(a => a.Role == ActuatorRole.TopGate);
}
