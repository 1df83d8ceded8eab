/*
 * 32-bit scan mask where PRN n is bit (n − 120), so Prn130 is 1 << 10 = 0x400; the uint base type
 * is needed because Prn151 uses the top bit 0x80000000.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Flags]
public enum SbasScanMode1Prn : uint
{
    /// <summary>
    /// Auto and None both equal zero, so they compare equal and set no PRN bit.
    /// </summary>
    Auto = 0x00000000,
    None = 0x00000000,
    Prn120 = 0x00000001,
    Prn121 = 0x00000002,
    Prn122 = 0x00000004,
    Prn123 = 0x00000008,
    Prn124 = 0x00000010,
    Prn125 = 0x00000020,
    Prn126 = 0x00000040,
    Prn127 = 0x00000080,
    Prn128 = 0x00000100,
    Prn129 = 0x00000200,
    Prn130 = 0x00000400,
    Prn131 = 0x00000800,
    Prn132 = 0x00001000,
    Prn133 = 0x00002000,
    Prn134 = 0x00004000,
    Prn135 = 0x00008000,
    Prn136 = 0x00010000,
    Prn137 = 0x00020000,
    Prn138 = 0x00040000,
    Prn139 = 0x00080000,
    Prn140 = 0x00100000,
    Prn141 = 0x00200000,
    Prn142 = 0x00400000,
    Prn143 = 0x00800000,
    Prn144 = 0x01000000,
    Prn145 = 0x02000000,
    Prn146 = 0x04000000,
    Prn147 = 0x08000000,
    Prn148 = 0x10000000,
    Prn149 = 0x20000000,
    Prn150 = 0x40000000,
    Prn151 = 0x80000000
}
