using System.Collections.Generic;

#nullable enable
namespace ELBELIA.Devices.Actuators;

/// <summary>
/// Provides a list standard <see cref="IActuator"/> instances.
/// </summary>
public interface IActuatorProvider
{
	/// <summary>
	/// Gets or sets the list of configured actuators.
	/// </summary>
	IList<IActuator> Actuators { get; }
}
