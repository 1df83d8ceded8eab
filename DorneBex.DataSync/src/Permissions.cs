/*
 * Bit flags where composite values carry the bits they imply, e.g. WriteProject 0x3F contains
 * WriteTemplate 0x13.
 */
namespace DorneBex.DataSync;

[Flags]
public enum Permissions : uint
{
    None = 0x0,
    ReadOwnData = 0x1,
    WriteOwnData = 0x2,
    ReadAnyRecord = 0x1 | 0x4,
    WriteAnyRecord = 0x2 | 0x8,
    WriteTemplate = 0x2 | 0x1 | 0x10,
    WriteProject = 0x20 | 0x10 | 0x8 | 0x4 | 0x2 | 0x1,
    All = 0xFFFFFFFF,
}
