/*
 * Wraps one actuator module of a VCG firmware device. The constructor swaps the kernel heartbeat
 * for the actuator heartbeat and registers the settings, state and digital input commands. The
 * three async methods each run one operation on those commands, catch any exception, log it with
 * the module name and return false, so callers get success as a bool instead of an exception.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// An actuator module at 0x40-0x42: the kernel commands of every hardware module plus its own
/// heartbeat, system settings and digital input commands.
/// </summary>
public class ActuatorModule : VCGHardwareModule, IActuatorModule
{
    public ActuatorModule(IVCGFirmwareDevice firmwareDevice, string name, byte address, ILoggerFactory loggerFactory)
        : base(firmwareDevice, name, address, loggerFactory)
    {
        // The node at VCG.Actuator1NodeId is module 1, and each following address is one higher.
        ModuleNumber = address - VCG.Actuator1NodeId + 1;

        // The actuator heartbeat replaces the kernel heartbeat registered by the base class.
        UnregisterCommand(base.Heartbeat);
        // The old heartbeat is unregistered before this one is registered. base.Heartbeat then
        // points at the new command so the base class uses it too, while this property hides the
        // base one with the actuator type.
        Heartbeat = RegisterCommand(new ActuatorModuleHeartbeatCommand(this, firmwareDevice, loggerFactory));
        base.Heartbeat = Heartbeat;
        SystemSettings = RegisterCommand(new ActuatorModuleSystemSettingsCommand(this, address, loggerFactory));
        StateInfo = RegisterCommand(new ActuatorModuleStateInfoTpdoCommand(this, address, loggerFactory));
        // Registered after StateInfo because this command is given that state command.
        DigitalInputControl = RegisterCommand(new DigitalInputControlRpdoCommand(this, address, StateInfo, loggerFactory));
        DigitalInputData = RegisterCommand(new DigitalInputDataTpdoCommand(this, address, loggerFactory));
    }

    public new ActuatorModuleHeartbeatCommand Heartbeat { get; }

    public int ModuleNumber { get; }

    public ActuatorModuleSystemSettingsCommand SystemSettings { get; }

    public DigitalInputControlRpdoCommand DigitalInputControl { get; }

    public ActuatorModuleStateInfoTpdoCommand StateInfo { get; }

    public DigitalInputDataTpdoCommand DigitalInputData { get; }

    public async Task<bool> SetDigitalInputMode(VCG.DigitalInputMode digitalInputMode)
    {
        try
        {
            await DigitalInputControl.ConfigureDigitalInputMode(digitalInputMode).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to set the digital input mode of {Module}", ModuleName);
            return false;
        }
    }

    public async Task<bool> StoreHaltOnLimitSwitchTimeout(bool value)
    {
        try
        {
            // The value is stored only after the set succeeds; a failed set skips the store and
            // returns false.
            await SystemSettings.HaltOnLimitSwitchTimeout.SetValueAsync(value).ConfigureAwait(false);
            await SystemSettings.HaltOnLimitSwitchTimeout.StorePropertyValue().ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to store the halt on limit switch timeout of {Module}", ModuleName);
            return false;
        }
    }

    public async Task<bool> QueryHaltOnLimitSwitchTimeout()
    {
        try
        {
            // Reports only whether the read succeeded; the value itself is not returned here.
            await SystemSettings.Read(VCG.Sdo.ActuatorModuleSystemSettings.HaltOnLimitSwitchTimeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to query the halt on limit switch timeout of {Module}", ModuleName);
            return false;
        }
    }
}
