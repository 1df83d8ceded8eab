/*
 * Maps the actuator module's system-settings SDO object at one node address onto device settings.
 * HaltOnLimitSwitchTimeout is the only sub-index registered. Replies are read as a little-endian
 * 32-bit integer, dispatched by sub-index to their setting, and then the command completes.
 */
using System.Buffers.Binary;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using static ELBELIA.Devices.VCG.Properties.Resources;
using static ELBELIA.Devices.VCG.DeviceProperties.VCGPropertyGroups;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorModuleSystemSettingsCommand : SDOCommand<IVCGModule, ActuatorModuleSystemSettings>
{
    public ActuatorModuleSystemSettingsCommand(IVCGModule module,
        byte address,
        ILoggerFactory loggerFactory)
        : base(Sdo.ActuatorModuleSystemSettingsIndex, GetKernelCommandKey(address, Sdo.ActuatorModuleSystemSettingsIndex), module, loggerFactory)
    {
        // The same address is used in the command key passed to the base.
        ReceiverNodeId = address;

        // A Boolean setting with a default of false, shown as yes or no.
        HaltOnLimitSwitchTimeout = RegisterSetting<bool>(
            ActuatorModuleSystemSettings.HaltOnLimitSwitchTimeout,
            nameof(HaltOnLimitSwitchTimeout),
            Resource.HaltOnLimitSwitchTimeout,
            Resource.HaltOnLimitSwitchTimeout_Description,
            DeviceProperties.VCGPropertyGroups.SystemSettings,
            null,
            true,
            formatter: new YesNoBooleanFormatter(),
            defaultValue: false);
    }

    public DeviceSetting<bool> HaltOnLimitSwitchTimeout
    {
        get;
    }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        // For example, bytes 01 00 00 00 give 1, which sets true. Zero or any negative value sets
        // false.
        var value = EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);

        var property = (ActuatorModuleSystemSettings)args.Data.SubIndex;

        switch (property)
        {
            case ActuatorModuleSystemSettings.HaltOnLimitSwitchTimeout:
                await HaltOnLimitSwitchTimeout.TrySetValueAsync(value >= 1)
                    .ConfigureAwait(false);
                break;
            default:
                {
                    // Any other sub-index throws, so the frame is not marked handled and
                    // CompleteCommand is not reached.
                    throw new ArgumentOutOfRangeException();
                }
        }

        args.Handled = true;
        await CompleteCommand();
    }
}
