using DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;

/// <summary>
/// Creates <see cref="IFirmwareInstaller"/> instances.
/// </summary>
public static class FirmwareInstallerFactory
{
    /// <summary>
    /// Creates a new <see cref="IFirmwareInstaller"/> instance.
    /// </summary>
    /// <param name="receiver">
    /// The connected <see cref="GnssReceiver"/> instance. This instance will not be closed when finished doing install.
    /// </param>
    /// <param name="installedFirmware">The currently installed firmware on the <see cref="GnssReceiver"/> instance.</param>
    /// <param name="newFirmware">The new firmware to install on the <see cref="GnssReceiver"/> instance.</param>
    /// <param name="geodeInfoRetriever">An instance to delegate hardware info retrieval to.</param>
    /// <param name="loggerFactory">An <see cref="ILoggerFactory"/> instance.</param>
    /// <returns>An <see cref="IFirmwareInstaller"/> instance. Will be null if proper firmware installer was not found.</returns>
    public static IFirmwareInstaller Create(
        GnssReceiver receiver,
        IInstalledFirmware installedFirmware,
        GeodeBluetoothFirmware newFirmware,
        IGeodeHardwareInfoRetriever geodeInfoRetriever,
        ILoggerFactory loggerFactory) => newFirmware.Version.Major switch
        {
            1 => new FirmwareInstallerV1(receiver, installedFirmware, newFirmware, geodeInfoRetriever, loggerFactory),
            2 => new FirmwareInstallerV2(receiver, installedFirmware, newFirmware, geodeInfoRetriever, loggerFactory),
            _ => default!,
        };
}
