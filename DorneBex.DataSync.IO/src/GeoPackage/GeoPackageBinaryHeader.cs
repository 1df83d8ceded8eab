/*
 * Reads and writes the header of a GeoPackage geometry blob with BinaryReader and BinaryWriter,
 * which work little-endian, so the values of a big-endian header are byte-reversed on the way in
 * and out. Read takes the flags byte before anything else because it fixes the byte order and
 * which envelope values follow. Write emits the fields in the same order, driven by the Flags set
 * on the header.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using NetTopologySuite.Geometries;

namespace DorneBex.DataSync.IO.GeoPackage;

/// <summary>
/// The header in front of the WKB of a GeoPackage geometry blob: magic "GP", version, flags, SRS id
/// and an optional envelope. Flag bit 0 gives the byte order (1 = little-endian), bits 1-3 the
/// envelope contents (0 none, 1 xy, 2 xyz, 3 xym, 4 xyzm) and bit 4 an empty geometry.
/// </summary>
public class GeoPackageBinaryHeader
{
    public static readonly byte[] MagicNumber = [0x47, 0x50];

    public byte[] Magic { get; set; } = MagicNumber;

    public byte Version { get; set; }

    public byte Flags { get; set; }

    public int SrsId { get; set; }

    public Envelope Extent { get; set; } = new();

    /// <summary>
    /// NaN marks a Z or M range the envelope does not carry, and Read leaves it as NaN in that
    /// case.
    /// </summary>
    public double MinZ { get; set; } = double.NaN;

    public double MaxZ { get; set; } = double.NaN;

    public double MinM { get; set; } = double.NaN;

    public double MaxM { get; set; } = double.NaN;

    public bool IsLittleEndian => (Flags & 0b1) != 0;

    public int EnvelopeContents => (Flags >> 1) & 0b111;

    public bool IsEmpty => (Flags & 0b10000) != 0;

    public static GeoPackageBinaryHeader Read(BinaryReader reader)
    {
        var header = new GeoPackageBinaryHeader
        {
            Magic = reader.ReadBytes(2),
            Version = reader.ReadByte(),
            Flags = reader.ReadByte()
        };

        var littleEndian = header.IsLittleEndian;
        header.SrsId = littleEndian ? reader.ReadInt32() : BinaryPrimitives.ReverseEndianness(reader.ReadInt32());

        double ReadDouble() => littleEndian
            ? reader.ReadDouble()
            : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(reader.ReadInt64()));

        // Contents 1 gives 32 envelope bytes, contents 2 and 3 give 48, and contents 4 gives 64,
        // so a full xyzm header is 8 + 64 = 72 bytes; contents 5 to 7 read only the xy bytes.
        var contents = header.EnvelopeContents;
        if (contents > 0)
        {
            var minX = ReadDouble();
            var maxX = ReadDouble();
            var minY = ReadDouble();
            var maxY = ReadDouble();
            // The doubles arrive as minX, maxX, minY, maxY, which is the order Envelope's
            // constructor takes.
            header.Extent = new Envelope(minX, maxX, minY, maxY);
            if (contents is 2 or 4)
            {
                header.MinZ = ReadDouble();
                header.MaxZ = ReadDouble();
            }

            if (contents is 3 or 4)
            {
                header.MinM = ReadDouble();
                header.MaxM = ReadDouble();
            }
        }

        return header;
    }

    public static void Write(BinaryWriter writer, GeoPackageBinaryHeader header)
    {
        // The flags decide the byte order and the envelope written, not which values are set: with
        // contents 1 the Z and M values are skipped even if set, and with contents 2 an unset MinZ
        // is written as NaN.
        var littleEndian = header.IsLittleEndian;
        void WriteDouble(double value) => writer.Write(littleEndian
            ? value
            : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(value))));

        writer.Write(header.Magic);
        writer.Write(header.Version);
        writer.Write(header.Flags);
        writer.Write(littleEndian ? header.SrsId : BinaryPrimitives.ReverseEndianness(header.SrsId));

        var contents = header.EnvelopeContents;
        if (contents > 0)
        {
            // A null Extent is written as the bounds of an empty Envelope, so the byte layout
            // still matches the contents flag.
            var extent = header.Extent ?? new Envelope();
            WriteDouble(extent.MinX);
            WriteDouble(extent.MaxX);
            WriteDouble(extent.MinY);
            WriteDouble(extent.MaxY);
            if (contents is 2 or 4)
            {
                WriteDouble(header.MinZ);
                WriteDouble(header.MaxZ);
            }

            if (contents is 3 or 4)
            {
                WriteDouble(header.MinM);
                WriteDouble(header.MaxM);
            }
        }
    }
}
