using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.ServiceApp.Commands;

/// <summary>
/// Legacy command IDs the service commands send or recognise in replies.
/// </summary>
public enum VcgCommand : byte
{
    /// <summary>A module in its boot loader answers with the firmware-update command.</summary>
    DeviceInBootloader = KernelCommandIds.UpdateFirmwareCM,
    FirmwareVersion = KernelCommandIds.GetBuildNumber,
}
