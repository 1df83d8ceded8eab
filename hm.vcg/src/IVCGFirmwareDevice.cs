/*
 * A firmware-installable device that lists its hardware modules and reports whether it is enabling
 * or enabled. It also receives command failures, CAN errors and notices of settings changes.
 */
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices.VCG;

public interface IVCGFirmwareDevice : IVCGModule, IFirmwareInstallable, IDevice
{
    bool IsDeveloperModeActive { get; set; }

    /// <summary>
    /// The new keyword redeclares IsEnabled from the inherited interfaces, so callers using this
    /// interface see this member.
    /// </summary>
    new bool IsEnabled { get; }

    bool IsEnabling { get; }

    IList<IDeviceModule> GetHardwareModules();
    Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand vcgCommand);
    ValueTask NotifySettingsChanged();
    Task ProcessCanError(CanErrorReceivedEventArgs canErrorReceivedEventArgs);
}
