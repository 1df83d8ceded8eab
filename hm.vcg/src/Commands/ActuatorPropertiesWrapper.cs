/*
 * Forwards each IActuatorProperties member to the ActuatorImplementation from the
 * VCGActuatorWrapper base. A wrapper therefore exposes the wrapped actuator's property group,
 * timing, type, limit-switch and naming settings as its own. Every member is virtual, so a
 * subclass can replace individual settings while the rest still pass through.
 */
using ELBELIA.Devices.DeviceProperties;
using static ELBELIA.Devices.VCG.DeviceProperties.VCGPropertyGroups;

namespace ELBELIA.Devices.VCG.Commands;
/// <summary>
/// Wrapper around an actuator to expose an IActuatorProperties object.
/// </summary>
public abstract class ActuatorPropertiesWrapper<T> : VCGActuatorWrapper<T>, IActuatorProperties
    where T : IActuatorProperties
{ 
    /// <summary>
    /// Each getter reads ActuatorImplementation on every access and caches nothing.
    /// </summary>
    public virtual DevicePropertyGrouping PropertyGroup => ActuatorImplementation.PropertyGroup;
    public virtual DeviceSetting<int> OpenTransitionTimeProperty => ActuatorImplementation.OpenTransitionTimeProperty;
    public virtual DeviceSetting<int> CloseTransitionTimeProperty => ActuatorImplementation.CloseTransitionTimeProperty;
    public virtual DeviceSetting<int> OpenStateTimeProperty => ActuatorImplementation.OpenStateTimeProperty;
    public virtual DeviceSetting<ActuatorType> ActuatorTypeProperty => ActuatorImplementation.ActuatorTypeProperty;
    public virtual DeviceSetting<bool> LimitSwitchOnCloseProperty => ActuatorImplementation.LimitSwitchOnCloseProperty;
    public virtual DeviceSetting<bool> LimitSwitchOnOpenProperty => ActuatorImplementation.LimitSwitchOnOpenProperty;
    public virtual DeviceSetting<string> CustomNameProperty => ActuatorImplementation.CustomNameProperty;
    public virtual DeviceSetting<string> CustomOpenNameProperty => ActuatorImplementation.CustomOpenNameProperty;
    public virtual DeviceSetting<string> CustomCloseNameProperty => ActuatorImplementation.CustomCloseNameProperty;
    public virtual string PropertyNameSuffix => ActuatorImplementation.PropertyNameSuffix;

    /// <summary>
    /// This restores names on the wrapped actuator only. An override of the name settings in a
    /// subclass is not affected by this call.
    /// </summary>
    public virtual void RestoreDefaultActuatorName() => ActuatorImplementation.RestoreDefaultActuatorName();
}
