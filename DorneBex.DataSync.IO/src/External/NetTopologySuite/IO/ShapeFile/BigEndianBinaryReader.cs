/*
 * Adds big-endian reads of 32-bit integers and doubles: each value is read with BinaryReader's own
 * byte order, then passed to BitTweaks.ReverseByteOrder.
 */
using System.IO;
using System.Text;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;

public class BigEndianBinaryReader : BinaryReader
{
    public BigEndianBinaryReader(Stream stream) : base(stream) {}

    public BigEndianBinaryReader(Stream input, Encoding encoding) : base(input, encoding) {}

    public int ReadInt32BE() { return BitTweaks.ReverseByteOrder(ReadInt32()); }

    public double ReadDoubleBE() { return BitTweaks.ReverseByteOrder(ReadDouble()); }
}
