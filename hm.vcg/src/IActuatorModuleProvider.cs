/*
 * Creates the list of actuator modules, which is read-only and covariant in the module type.
 */
using System.Collections.Generic;

namespace ELBELIA.Devices.VCG;

public interface IActuatorModuleProvider<out T>
		where T : IActuatorModule
{
    IReadOnlyList<T> CreateActuatorModules();
}
