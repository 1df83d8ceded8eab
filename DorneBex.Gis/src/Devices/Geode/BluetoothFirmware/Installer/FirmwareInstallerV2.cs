/*
 * Specialises the base firmware installer so that installation counts as ready once the installed
 * firmware reports both a model number and a serial number. The constructor passes every
 * dependency straight to the base.
 */
namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer
{
    using global::DorneBex.Gis.Devices;
    using global::DorneBex.Gis.Devices.Geode;
    using global::DorneBex.Gis.Devices.Geode.BluetoothFirmware;
    using global::DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;
    using global::DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
    using Microsoft.Extensions.Logging;
    using System;

    public class FirmwareInstallerV2 : FirmwareInstallerBase
    {
        public FirmwareInstallerV2(GnssReceiver receiver, IInstalledFirmware installedFirmware, GeodeBluetoothFirmware newFirmware, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILoggerFactory loggerFactory)
            : base(receiver, installedFirmware, newFirmware, geodeInfoRetriever, loggerFactory)
        {
        }

        protected override bool IsReadyForInstall()
        {
            // Null and empty strings both fail this check, but a whitespace-only value still
            // passes, so both fields must hold at least one character.
            return !String.IsNullOrEmpty(InstalledFirmware.ModelNumber) && !String.IsNullOrEmpty(InstalledFirmware.SerialNumber);
        }
    }
}
