using DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;

/// <summary>
/// Handles installation of Geode firmware v1.xx.xx.
/// </summary>
public class FirmwareInstallerV1 : FirmwareInstallerBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FirmwareInstallerV1"/> class.
    /// </summary>
    /// <param name="receiver">
    /// The connected <see cref="GnssReceiver"/> instance. This instance will not be closed when
    /// finished with the installation.
    /// </param>
    /// <param name="installedFirmware">An object representing the currently installed firmware.</param>
    /// <param name="newFirmware">An object representing the new firmware to install.</param>
    /// <param name="geodeInfoRetriever">An instance to delegate hardware info retrieval to.</param>
    /// <param name="loggerFactory">An <see cref="ILoggerFactory"/> instance.</param>
    public FirmwareInstallerV1(
        GnssReceiver receiver,
        IInstalledFirmware installedFirmware,
        GeodeBluetoothFirmware newFirmware,
        IGeodeHardwareInfoRetriever geodeInfoRetriever,
        ILoggerFactory loggerFactory)
        : base(receiver, installedFirmware, newFirmware, geodeInfoRetriever, loggerFactory)
    {
    }

    /// <summary>
    /// Determines whether installed firmware has enough info to begin installing.
    /// </summary>
    /// <returns>True if the installed firmware had enough info to proceed; otherwise, false.</returns>
    protected override bool IsReadyForInstall()
    {
        // All three are required: model and serial are reapplied after the install and the
        // hardware type is part of the compatibility check. An empty string counts the same as
        // null.
        return !string.IsNullOrEmpty(InstalledFirmware.ModelNumber) &&
            !string.IsNullOrEmpty(InstalledFirmware.SerialNumber) &&
            InstalledFirmware.Hardware != BluetoothHardwareVersion.Unknown;
    }
}
