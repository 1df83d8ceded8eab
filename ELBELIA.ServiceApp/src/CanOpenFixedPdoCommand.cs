using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.ServiceApp;

/// <summary>
/// Legacy (fixed PDO) command IDs used to find modules on the bus; a reply carries the same ID with
/// bit 0x80 set.
/// </summary>
public enum CanOpenFixedPdoCommand : byte
{
    /// <summary>A module in its boot loader answers with the firmware-update command.</summary>
    BootLoaderInfo = KernelCommandIds.UpdateFirmwareCM,
    GetVersion = KernelCommandIds.GetBuildNumber,
    SerialRequest = KernelCommandIds.GetSerialNumber,
}
