/*
 * Builds integer keys that identify CAN commands by packing fields into one int. The top byte
 * carries a type prefix (1 NMT, 2 SDO, 3 TPDO, 4 RPDO), and 4 * (2 + 4) is the 24-bit shift that
 * puts it there. PDO keys hold the COB-ID (function base plus node id) shifted left one byte, with
 * the PDO index in the low byte. NMT and SDO keys hold the node id in bits 16–23, and SDO keys add
 * the object index in the low 16 bits.
 */
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Custom commands for VCG modules beyond the standard command requirements.
/// </summary>
public static class CustomCommandsHelper
{
    private const int BitsPerHexDigit = 0x04;

    private const int NmtKeyPrefix = 0x01;

    private const int RpdoKeyPrefix = 0x04;

    private const int SdoKeyPrefix = 0x02;

    private const int TpdoKeyPrefix = 0x03;

    public static int GetErrorCommandKey(byte nodeId)
    {
        // The error key uses the TPDO layout with base 0x80, so node 5 gives 0x03000000 + (0x85 <<
        // 8) = 0x03008500.
        return GetTpdoCommandKey((ushort) (0x80 + nodeId), pdoIndex: 0);
    }

    // NMT and SDO are different here because they should not overlap with RPDO/TPDO command keys, they are
    // not a 1:1 mapping like the others.
    public static int GetNmtCommandKey(byte nodeId)
    {
        // Node 5 gives 0x01000000 + 0x050000 = 0x01050000, leaving the low 16 bits zero.
        return (NmtKeyPrefix << 4 * (2 + 4)) + (nodeId << 4 * 4);
    }

    public static int GetRpdo1CommandKey(byte nodeId)
    {
        return GetRpdoCommandKey((ushort) (0x200 + nodeId));
    }

    public static int GetRpdo2CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort) (0x300 + nodeId), pdoIndex);
    }

    public static int GetRpdo3CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort) (0x400 + nodeId), pdoIndex);
    }

    public static int GetRpdo4CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort) (0x500 + nodeId), pdoIndex);
    }

    private static int GetRpdoCommandKey(ushort pdoReceive, byte pdoIndex = 0)
    {
        // RPDO1 for node 5 has COB-ID 0x205, so the key is 0x04000000 + 0x020500 + 0 = 0x04020500.
        return (RpdoKeyPrefix << 4 * (2 + 4)) + (pdoReceive << 4 * 2) + pdoIndex;
    }

    public static int GetSdoCommandKey(byte nodeId, short sdoIndex)
    {
        return (SdoKeyPrefix << 4 * (2 + 4)) + (nodeId << 4 * 4) + sdoIndex;
    }

    public static int GetTpdo1CommandKey(byte nodeId)
    {
        return GetTpdoCommandKey((ushort) (0x180 + nodeId));
    }

    public static int GetTpdo2CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort) (0x280 + nodeId), pdoIndex);
    }

    public static int GetTpdo3CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort) (0x380 + nodeId), pdoIndex);
    }

    public static int GetTpdo4CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort) (0x480 + nodeId), pdoIndex);
    }

    private static int GetTpdoCommandKey(ushort pdoTransmit, byte pdoIndex = 0)
    {
        return (TpdoKeyPrefix << 4 * (2 + 4)) + (pdoTransmit << 4 * 2) + pdoIndex;
    }
}
