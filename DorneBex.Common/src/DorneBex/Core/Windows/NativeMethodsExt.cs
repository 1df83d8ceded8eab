/*
 * Wraps the generated Win32 GetVolumeInformation call in a StringBuilder and ref signature. It
 * allocates char buffers of the requested sizes and pins the caller's ref numbers so the native
 * call can write into them. It then appends each returned name up to its first null and returns
 * the call's BOOL as a number.
 */
namespace DorneBex.Core.Windows;

using System.Text;
using global::Windows.Win32;

public static class NativeMethodsExt
{
    /// <summary>
    /// Helper for calling PInvoke.GetVolumeInformation because the arguments have to be nullable which gets weird.
    /// </summary>
    public static unsafe long GetVolumeInformation(
        string pathName,
        StringBuilder volumeNameBuffer,
        uint volumeNameSize,
        ref uint volumeSerialNumber,
        ref uint maximumComponentLength,
        ref uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer,
        uint fileSystemNameSize)
    {
        // A size of zero gives an empty array, and the copy below then appends nothing.
        var volumeName = new char[volumeNameSize];
        var fsName = new char[fileSystemNameSize];

        global::Windows.Win32.Foundation.BOOL result;
        int nullIndex;
        int copyLength;

        fixed (uint* serial = &volumeSerialNumber)
        fixed (uint* maxLen = &maximumComponentLength)
        fixed (uint* flags = &fileSystemFlags)
        {
            result = PInvoke.GetVolumeInformation(
                pathName,
                volumeName,
                serial,
                maxLen,
                flags,
                fsName);

            volumeSerialNumber = *serial;
            maximumComponentLength = *maxLen;
            fileSystemFlags = *flags;
        }

        // For example, a buffer holding "DATA" followed by nulls gives nullIndex 4, so four chars
        // are appended; new arrays start zeroed, so a name that was never written appends nothing.
        nullIndex = Array.IndexOf(volumeName, '\0');
        copyLength = nullIndex >= 0 ? nullIndex : volumeName.Length;
        volumeNameBuffer.Append(volumeName, 0, copyLength);

        nullIndex = Array.IndexOf(fsName, '\0');
        copyLength = nullIndex >= 0 ? nullIndex : fsName.Length;
        fileSystemNameBuffer.Append(fsName, 0, copyLength);

        return result;
    }
}
