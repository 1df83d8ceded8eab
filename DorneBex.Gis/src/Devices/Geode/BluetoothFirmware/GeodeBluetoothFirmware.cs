/*
 * Describes one Bluetooth firmware image: its version, the hardware set it targets, and a factory
 * that opens its bytes on demand. GetFileName builds a name in the Geode-<hardware>-<version>.bin
 * form that the file helper's file-name pattern parses back, and IsCompatibleWith decides whether
 * an installed unit may take this image.
 */
using DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using DorneBex.Gis.Devices.Hemisphere;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

public class GeodeBluetoothFirmware(Version version, HashSet<BluetoothHardwareVersion> compatibleHardware, Func<Stream> getFirmwareContents)
{
    public HashSet<BluetoothHardwareVersion> CompatibleHardware { get; } = compatibleHardware;
    public Func<Stream> GetFirmwareContents { get; } = getFirmwareContents;
    public Version Version { get; } = version;

    public string GetFileName()
    {
        var joinedHardwareNames = string.Join("+", CompatibleHardware.Select(f => f.ToString()));
        return $"Geode-{joinedHardwareNames}-{Version.Major}.{Version.Minor}.{Version.Build}.bin";
    }

    public bool IsCompatibleWith(IInstalledFirmware installedFirmware)
    {
        if (CompatibleHardware.Contains(installedFirmware.Hardware))
        {
            return true;
        }

        // A unit not listed in CompatibleHardware still qualifies when its model number is a GNS3
        // model or its engine is DF5r, but only for images whose major version is 2 or higher.
        var canUpdateDynFromDf5r = (GeodeModelNames.IsGns3(installedFirmware.ModelNumber) ||
                                    (installedFirmware.GpsEngine == GpsEngine.DF5r)) && (Version.Major is >= 2);
        return canUpdateDynFromDf5r;
    }
}
