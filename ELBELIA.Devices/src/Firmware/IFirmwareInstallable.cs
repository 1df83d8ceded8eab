/*
 * Firmware contract for a device: a list of installers and a way to add firmware search paths.
 */
using System.Collections.Generic;

namespace ELBELIA.Devices.Firmware;

public interface IFirmwareInstallable
{
    IList<IFirmwareInstaller> FirmwareInstallers { get; }

    void AddFirmwareSearchPath(string path);
}
