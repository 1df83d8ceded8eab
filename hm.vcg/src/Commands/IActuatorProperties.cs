/*
 * Exposes an actuator's configurable values, such as type, transition and open times, limit
 * switches and names, as DeviceSetting objects. PropertyGroup and PropertyNameSuffix identify the
 * group and name suffix that belong to one actuator instance.
 */
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG.Commands;

public interface IActuatorProperties : IVCGActuator, IGateActuator, IActuator
{
    DeviceSetting<ActuatorType> ActuatorTypeProperty { get; }
    DeviceSetting<int> CloseTransitionTimeProperty { get; }
    DeviceSetting<string> CustomCloseNameProperty { get; }
    DeviceSetting<string> CustomNameProperty { get; }
    DeviceSetting<string> CustomOpenNameProperty { get; }
    DeviceSetting<bool> LimitSwitchOnCloseProperty { get; }
    DeviceSetting<bool> LimitSwitchOnOpenProperty { get; }
    DeviceSetting<int> OpenStateTimeProperty { get; }
    DeviceSetting<int> OpenTransitionTimeProperty { get; }
    DevicePropertyGrouping PropertyGroup { get; }
    string PropertyNameSuffix { get; }

    /// <summary>
    /// Resets the actuator's name to its default. The custom name settings above are separate
    /// properties.
    /// </summary>
    void RestoreDefaultActuatorName();
}
