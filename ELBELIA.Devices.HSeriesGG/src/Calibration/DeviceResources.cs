/*
 * Looks up a grain gage resource file by name pattern and returns its path, or null when nothing
 * matches. It searches four folders in order and stops at the first match: Resources under the
 * device root, its Videos subfolder, a Resources folder one level above the device root, and that
 * folder's Videos subfolder.
 */
using ELBELIA.Devices.VCG;
using DorneBex.Core.IO;
using System.Linq;

namespace ELBELIA.Devices.HSeriesGG.Calibration;

public static class DeviceResources
{
    #region Methods

    public static string FindResourceFile(IH2GrainGage gateway, string searchString)
    {
        var resourcesFolderPath = new DirectoryPath(gateway.DeviceRoot).Combine("Resources");
        if (resourcesFolderPath.Exists)
        {
            var files = resourcesFolderPath.GetFiles(searchString!);
            if (files.Count > 0)
            {
                return files.First();
            }

            var videosFolder = resourcesFolderPath.Combine("Videos");
            if (videosFolder.Exists)
            {
                files = videosFolder.GetFiles(searchString!);
                if (files.Count > 0)
                {
                    return files.First();
                }
            }
        }

        // The relative "../Resources" is made absolute so that it resolves to a sibling of the
        // device root.
        var legacyFolderPath = new DirectoryPath(gateway.DeviceRoot).Combine("../Resources").MakeAbsolute();
        if (legacyFolderPath.Exists)
        {
            var files = legacyFolderPath.GetFiles(searchString!);
            if (files.Count > 0)
            {
                return files.First();
            }

            var videosFolder = legacyFolderPath.Combine("Videos");
            if (videosFolder.Exists)
            {
                files = videosFolder.GetFiles(searchString!);
                if (files.Count > 0)
                {
                    return files.First();
                }
            }
        }

        // A name without a wildcard that matches nothing is retried once as a contains search. For
        // example, "intro.mp4" becomes "*intro.mp4*". That retry contains '*', so it cannot
        // recurse again and returns null if it also misses.
        return searchString.Contains("*") ? null : FindResourceFile(gateway, "*" + searchString + "*");
    }

    #endregion
}
