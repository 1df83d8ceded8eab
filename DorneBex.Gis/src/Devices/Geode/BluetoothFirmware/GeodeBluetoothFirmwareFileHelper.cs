/*
 * Finds firmware images in two places: byte-array entries of the assembly's resource set with
 * names like Geode_<hardware>_<a>_<b>_<c>, and files named like Geode-<hardware>-<a>.<b>.<c>.bin.
 * Both paths share TryParseHardwareVersions and produce GeodeBluetoothFirmware objects. Their
 * content factory either wraps the resource bytes in a new MemoryStream or opens the file. Any
 * mismatch or exception yields false and a null result instead of throwing.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

public static class GeodeBluetoothFirmwareFileHelper
{
    /// <summary>
    /// The greedy first group takes everything before the final hyphen and three-part version, so
    /// "Geode-A+B-2.1.3.bin" gives group 1 "A+B" and group 2 "2.1.3".
    /// </summary>
    private const string BluetoothFirmwareFilePattern = @"^Geode-(.*)-(\d+\.\d+\.\d+)\.bin$";

    /// <summary>
    /// Resource names use '_' for every separator, so "Geode_A_B_2_1_3" gives group 1 "A_B" and
    /// group 2 "2_1_3".
    /// </summary>
    private const string BluetoothFirmwareResourceNamePattern = @"^Geode_(.*)_(\d+_\d+_\d+)$";

    private static readonly Regex BluetoothFirmwareFileRegex = new(BluetoothFirmwareFilePattern);

    private static readonly Regex BluetoothFirmwareResourceNameRegex = new(BluetoothFirmwareResourceNamePattern);

    public static List<GeodeBluetoothFirmware> GetEmbeddedFirmware()
    {
        var firmwareList = new List<GeodeBluetoothFirmware>();
        // Passing true for tryParents lets the lookup fall back to parent cultures when the
        // current UI culture has no set of its own.
        var resourceSet = Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);

        foreach (DictionaryEntry entry in resourceSet)
        {
            // Entries that are not byte arrays, such as string resources, cannot be firmware and
            // are skipped.
            if (entry.Value is not byte[] resourceContents)
            {
                continue;
            }

            var resourceName = entry.Key as string;

            if ((resourceName != null) &&
                TryParseFirmwareInfoFromEmbeddedResource(resourceName, resourceContents, out var firmware))
            {
                firmwareList.Add(firmware);
            }
        }

        return firmwareList;
    }

    private static bool TryParseFirmwareInfoFromEmbeddedResource(string resourceName, byte[] resourceContents,
        out GeodeBluetoothFirmware firmware)
    {
        try
        {
            var match = BluetoothFirmwareResourceNameRegex.Match(resourceName);

            if (match.Success && (match.Groups.Count == 3))
            {
                var compatibleHardwareString = match.Groups[1].Value;

                if (!string.IsNullOrEmpty(compatibleHardwareString) &&
                    TryParseHardwareVersions(compatibleHardwareString.Split('_'),
                        out var compatibleHardware) &&
                    Version.TryParse(match.Groups[2].Value.Replace('_', '.'), out var parsedVersion))
                {
                    // The lambda captures the array, so each call returns a fresh stream over the
                    // same bytes; disposing it is up to the caller.
                    firmware = new GeodeBluetoothFirmware(parsedVersion, compatibleHardware,
                        () => new MemoryStream(resourceContents));
                    return true;
                }
            }
        }
        catch
        {
            // Silently ignore errors.
        }

        firmware = null;
        return false;
    }

    public static bool TryParseFirmwareInfoFromFilePath(string filePath, out GeodeBluetoothFirmware firmware)
    {
        try
        {
            // Only the file name is matched, so the directory part of the path does not affect
            // parsing.
            var fileName = Path.GetFileName(filePath);
            var match = BluetoothFirmwareFileRegex.Match(fileName);

            if (match.Success && (match.Groups.Count == 3))
            {
                var compatibleHardwareString = match.Groups[1].Value;

                if (!string.IsNullOrEmpty(compatibleHardwareString) &&
                    TryParseHardwareVersions(compatibleHardwareString.Split('+'),
                        out var compatibleHardware) &&
                    Version.TryParse(match.Groups[2].Value, out var parsedVersion))
                {
                    // The file is opened only when the factory is called, not during parsing, and
                    // each call opens a new stream.
                    firmware = new GeodeBluetoothFirmware(parsedVersion, compatibleHardware,
                        () => File.OpenRead(filePath));
                    return true;
                }
            }
        }
        catch
        {
            // Silently ignore errors.
        }

        firmware = null;
        return false;
    }

    private static bool TryParseHardwareVersions(IEnumerable<string> input,
        out HashSet<BluetoothHardwareVersion> hardwareVersions)
    {
        try
        {
            // Tokens that do not parse are skipped rather than failing the whole set. Success
            // needs at least one recognised token. Enum.TryParse is case-sensitive here and also
            // accepts numeric strings.
            hardwareVersions = [];

            foreach (var modelString in input)
            {
                if (Enum.TryParse(modelString, out BluetoothHardwareVersion parsedHardwareVersion))
                {
                    hardwareVersions.Add(parsedHardwareVersion);
                }
            }

            if (hardwareVersions.Count > 0)
            {
                return true;
            }
        }
        catch
        {
            // Silently ignore errors.
        }

        // On failure the out set is null, not a partially filled set.
        hardwareVersions = null;
        return false;
    }
}
