using System.Buffers.Binary;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;

/// <summary>
/// Byte-order reversal for the big-endian values of shapefile headers.
/// </summary>
internal static class BitTweaks
{
    public static int ReverseByteOrder(int value) => BinaryPrimitives.ReverseEndianness(value);

    public static double ReverseByteOrder(double value) => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(value)));
}
