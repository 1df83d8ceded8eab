/*
 * An actuator hardware module identified by a module number. It exposes its heartbeat, settings,
 * digital input control, state and input data commands, plus async calls that set the digital
 * input mode and store or query the halt-on-limit-switch-timeout option.
 */
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;

#pragma warning disable CA1812

namespace ELBELIA.Devices.VCG;

public interface IActuatorModule : IVCGHardwareModule
{
    /// <summary>
    /// The new keyword hides the base Heartbeat, so callers using this interface get the
    /// actuator-specific command type.
    /// </summary>
    new ActuatorModuleHeartbeatCommand Heartbeat { get; }

    int ModuleNumber { get; }

    ActuatorModuleSystemSettingsCommand SystemSettings { get; }

    DigitalInputControlRpdoCommand DigitalInputControl { get; }

    ActuatorModuleStateInfoTpdoCommand StateInfo { get; }

    DigitalInputDataTpdoCommand DigitalInputData { get; }

    Task<bool> SetDigitalInputMode(VCG.DigitalInputMode digitalInputMode);

    Task<bool> StoreHaltOnLimitSwitchTimeout(bool value);

    Task<bool> QueryHaltOnLimitSwitchTimeout();
}
