using System.Runtime.InteropServices;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Explicit offsets fix the header at four bytes: the message ID at bytes 0-1 and the payload
/// length at bytes 2-3.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct BinaryMessageHeader
{
    /// <summary>
    /// The ID of this message. Note that this is an HemisphereBinaryMessages value.
    /// </summary>
    [FieldOffset(0)]
    public ushort ID;

    /// <summary>
    /// Counts the bytes of the payload that follow the header.
    /// </summary>
    [FieldOffset(2)]
    public ushort DataLength;
}
