/*
 * Scan mask spanning PRN 120 to 158, with PRN n at bit (n − 120); ulong holds it because Prn152
 * needs bit 32. There is no zero member.
 */
namespace DorneBex.Gis.Devices.Ublox;

[Flags]
public enum SbasPrnScanMask : ulong
{
    Prn120 = 0x1,
    Prn121 = 0x2,
    Prn122 = 0x4,
    Prn123 = 0x8,
    Prn124 = 0x10,
    Prn125 = 0x20,
    Prn126 = 0x40,
    Prn127 = 0x80,
    Prn128 = 0x100,
    Prn129 = 0x200,
    Prn130 = 0x400,
    Prn131 = 0x800,
    Prn132 = 0x1000,
    Prn133 = 0x2000,
    Prn134 = 0x4000,
    Prn135 = 0x8000,
    Prn136 = 0x10000,
    Prn137 = 0x20000,
    Prn138 = 0x40000,
    Prn139 = 0x80000,
    Prn140 = 0x100000,
    Prn141 = 0x200000,
    Prn142 = 0x400000,
    Prn143 = 0x800000,
    Prn144 = 0x1000000,
    Prn145 = 0x2000000,
    Prn146 = 0x4000000,
    Prn147 = 0x8000000,
    Prn148 = 0x10000000,
    Prn149 = 0x20000000,
    Prn150 = 0x40000000,
    Prn151 = 0x80000000,
    /// <summary>
    /// First value past 32 bits, 1 &lt;&lt; 32; Prn158 is 1 &lt;&lt; 38 = 0x4000000000.
    /// </summary>
    Prn152 = 0x100000000,
    Prn153 = 0x200000000,
    Prn154 = 0x400000000,
    Prn155 = 0x800000000,
    Prn156 = 0x1000000000,
    Prn157 = 0x2000000000,
    Prn158 = 0x4000000000
}
