/*
 * Adds big-endian writes of 32-bit integers and doubles: each value goes through
 * BitTweaks.ReverseByteOrder before BinaryWriter's own Write.
 */
using System.IO;
using System.Text;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;

public class BigEndianBinaryWriter : BinaryWriter
{
    /// <summary>
    /// The base parameterless constructor writes to Stream.Null, so output is discarded unless
    /// OutStream is replaced.
    /// </summary>
    public BigEndianBinaryWriter() {}

    public BigEndianBinaryWriter(Stream output) : base(output) {}

    public BigEndianBinaryWriter(Stream output, Encoding encoding) : base(output, encoding) {}

    public void WriteIntBE(int value) { Write(BitTweaks.ReverseByteOrder(value)); }

    public void WriteDoubleBE(double value) { Write(BitTweaks.ReverseByteOrder(value)); }
}
