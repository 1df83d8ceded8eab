/*
 * Reports free space on the C: drive and formats byte counts as short readable strings.
 */
using System.IO;
using System.Linq;

namespace ELBELIA.Alta.ViewModels;

public static class StorageHelper
{
    private static DriveInfo _cDrive;
    /// <summary>
    /// If there is no C: drive, the field stays null and the lookup repeats on each call.
    /// GetAvailableFreeSpace then reports long.MaxValue.
    /// </summary>
    private static DriveInfo CDrive => _cDrive ??= GetCDrive();

    public static long GetAvailableFreeSpace() => CDrive?.AvailableFreeSpace ?? long.MaxValue;

    public static string GetBytesReadable(long bytes)
    {
        long absoluteInput = bytes < 0 ? -bytes : bytes;

        // Shifts ten bits fewer than the unit needs, then divides by 1024 below to keep a
        // fraction. For example, 1536 gives "1.5KB", 5242880 gives 5120/1024 = "5MB", and values
        // under 1024 give a plain count such as "500B".
        var (readable, suffix) = absoluteInput switch
        {
            >= 0x1000000000000000 => ((double?)(bytes >> 50), "EB"),
            >= 0x4000000000000 => ((double?)(bytes >> 40), "PB"),
            >= 0x10000000000 => ((double?)(bytes >> 30), "TB"),
            >= 0x40000000 => ((double?)(bytes >> 20), "GB"),
            >= 0x100000 => ((double?)(bytes >> 10), "MB"),
            >= 0x400 => ((double?)(bytes), "KB"),
            _ => ((double?)null, string.Empty)
        };

        if (readable == null)
        {
            return bytes.ToString("0B");
        }

        readable /= 1024;

        return readable.Value.ToString("0.#") + suffix;
    }

    private static DriveInfo GetCDrive()
    {
        DriveInfo[] drives = DriveInfo.GetDrives();

        return drives.FirstOrDefault(d => d.Name == @"C:\");
    }
}
