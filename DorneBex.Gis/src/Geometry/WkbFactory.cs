/*
 * Converts points, line strings and polygons in 2D and 3D to and from well-known binary byte
 * arrays. Each reader takes the byte order from the first byte (zero means big-endian, anything
 * else little-endian), checks the type code at offset 1, and reads the rest from offset 5 through
 * EndianAwareBitConverter. Each writer lays the same fields out with BitConverter in the host's
 * byte order and records that order in the first byte via GetEndianByte. The 3D type codes are the
 * 2D codes plus 1000: 1 for a point, 2 for a line string and 3 for a polygon.
 */
using DorneBex.Core;

namespace DorneBex.Gis.Geometry;

public static class WkbFactory
{
    /// <summary>
    /// Reads a line string laid out as the order byte, type 2, a 4-byte point count at offset 5,
    /// then 16-byte x,y pairs from offset 9.
    /// </summary>
    public static Polyline2D GetLine2DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 2)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 2D point.");
        }

        var numPoints = EndianAwareBitConverter.ToUInt32(wkb, 5, endianness);

        // Integer division gives how many whole points fit after the 9-byte header: a 57-byte
        // array holds (57-9)/16 = 3, so a declared count of 4 is rejected before any point is
        // read.
        if (numPoints > (wkb.Length - 9) / 16)
        {
            throw new ArgumentException("The well-known binary representation is not the right length for the number of points it declares.", nameof(wkb));
        }

        var points = new Point2D[numPoints];
        for (var i = 0; i < numPoints; i++)
        {
            // Point i starts at 9 + 16i, so the third point (i = 2) starts at offset 41, with y 8
            // bytes after x.
            var pt = 9 + (i * 16);
            var x = EndianAwareBitConverter.ToDouble(wkb, pt, endianness);
            var y = EndianAwareBitConverter.ToDouble(wkb, pt + 8, endianness);

            points[i] = new Point2D(x, y);
        }
            
        return new Polyline2D(points);
    }

    /// <summary>
    /// Uses the same layout as the 2D reader, but with type 1002 and 24-byte x,y,z triples.
    /// </summary>
    public static Polyline3D GetLine3DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 1002)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 2D point.");
        }

        var numPoints = EndianAwareBitConverter.ToUInt32(wkb, 5, endianness);

        // A 57-byte array fits (57-9)/24 = 2 points, so any larger declared count is rejected.
        if (numPoints > (wkb.Length - 9) / 24)
        {
            throw new ArgumentException("The well-known binary representation is not the right length for the number of points it declares.", nameof(wkb));
        }

        var points = new Point3D[numPoints];
        for (var i = 0; i < numPoints; i++)
        {
            var pt = 9 + (i * 24);
            var x = EndianAwareBitConverter.ToDouble(wkb, pt, endianness);
            var y = EndianAwareBitConverter.ToDouble(wkb, pt + 8, endianness);
            var z = EndianAwareBitConverter.ToDouble(wkb, pt + 16, endianness);

            points[i] = new Point3D(x, y, z);
        }

        return new Polyline3D(points);
    }

    public static Point2D GetPoint2DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        // 21 bytes are 1 order byte, a 4-byte type and two 8-byte doubles; any other length is
        // rejected before reading.
        if (wkb.Length != 21)
        {
            throw new ArgumentException("The well-known binary representation is not the right length for a 2D point.");
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 1)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 2D point.");
        }

        var x = EndianAwareBitConverter.ToDouble(wkb, 5, endianness);
        var y = EndianAwareBitConverter.ToDouble(wkb, 13, endianness);

        return new Point2D(x, y);
    }

    public static Point3D GetPoint3DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        // 29 bytes are 1 order byte, a 4-byte type and three 8-byte doubles.
        if (wkb.Length != 29)
        {
            throw new ArgumentException("The well-known binary representation is not the right length for a 3D point.");
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 1001)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 3D point.");
        }

        var x = EndianAwareBitConverter.ToDouble(wkb, 5, endianness);
        var y = EndianAwareBitConverter.ToDouble(wkb, 13, endianness);
        var z = EndianAwareBitConverter.ToDouble(wkb, 21, endianness);

        return new Point3D(x, y, z);
    }

    public static Polygon2D GetPolygon2DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        // Rejects an empty array before the order byte at index 0 is read.
        if (wkb.Length == 0)
        {
            throw new ArgumentException("The well-known byte array cannot be empty.", nameof(wkb));
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 3)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 2D polygon.");
        }

        // After the header comes a ring count at offset 5, then for each ring a 4-byte point count
        // followed by its points.
        var numRings = EndianAwareBitConverter.ToUInt32(wkb, 5, endianness);

        IList<IList<Point2D>> polygon = new List<IList<Point2D>>();

        // A running cursor is needed because rings vary in size; one ring of 4 points ends at 9 +
        // 4 + 4*16 = 77.
        var index = 9;
        for (var i = 0; i < numRings; i++)
        {
            IList<Point2D> ring = new List<Point2D>();
            var numPoints = (int)EndianAwareBitConverter.ToUInt32(wkb, index, endianness);
            index += 4;

            for (var j = 0; j < numPoints; j++)
            {
                var x = EndianAwareBitConverter.ToDouble(wkb, index, endianness);
                index += 8;
                var y = EndianAwareBitConverter.ToDouble(wkb, index, endianness);
                index += 8;

                var point = new Point2D(x, y);
                ring.Add(point);
            }

            polygon.Add(ring);
        }

        return new Polygon2D(polygon);
    }

    public static Polygon3D GetPolygon3DFromWkb(byte[] wkb)
    {
        if (wkb == null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        var endianness = wkb[0] == 0 ? Endianness.BigEndian : Endianness.LittleEndian;
        var wkbType = EndianAwareBitConverter.ToInt32(wkb, 1, endianness);

        if (wkbType != 1003)
        {
            throw new InvalidOperationException("The well-known binary representation is not a 3D polygon.");
        }

        // Uses the same ring-by-ring walk as the 2D reader, with each point taking 24 bytes for x,
        // y and z.
        var numRings = EndianAwareBitConverter.ToUInt32(wkb, 5, endianness);

        IList<IList<Point3D>> polygon = new List<IList<Point3D>>();

        var index = 9;
        for (var i = 0; i < numRings; i++)
        {
            IList<Point3D> ring = new List<Point3D>();
            var numPoints = (int)EndianAwareBitConverter.ToUInt32(wkb, index, endianness);
            index += 4;

            for (var j = 0; j < numPoints; j++)
            {
                var x = EndianAwareBitConverter.ToDouble(wkb, index, endianness);
                index += 8;
                var y = EndianAwareBitConverter.ToDouble(wkb, index, endianness);
                index += 8;
                var z = EndianAwareBitConverter.ToDouble(wkb, index, endianness);
                index += 8;

                var point = new Point3D(x, y, z);
                ring.Add(point);
            }

            polygon.Add(ring);
        }

        return new Polygon3D(polygon);
    }

    public static byte[] GetWkbFromLine2D(Polyline2D polyline2D)
    {
        // The output size is fixed by the point count: 9 header bytes plus 16 per point, so 3
        // points give 57 bytes.
        var pointCount = (uint)polyline2D.Points.Count;
        var lengthNeeded = 9 + (16 * (int)pointCount);

        var wkb = new byte[lengthNeeded];

        wkb[0] = GetEndianByte();
        // BitConverter writes in host byte order, which the order byte at index 0 declares, so the
        // readers decode with the matching endianness.
        BitConverter.GetBytes(2u).CopyTo(wkb, 1);
        BitConverter.GetBytes(pointCount).CopyTo(wkb, 5);

        for (var i = 0; i < pointCount; i++)
        {
            var point = polyline2D.Points[i];
            var pt = 9 + (i * 16);
            BitConverter.GetBytes(point.X).CopyTo(wkb, pt);
            BitConverter.GetBytes(point.Y).CopyTo(wkb, pt + 8);
        }

        return wkb;

    }

    public static byte[] GetWkbFromLine3D(Polyline3D polyline3D)
    {
        var pointCount = (uint)polyline3D.Points.Count;
        // 9 header bytes plus 24 per point, so 2 points give 57 bytes.
        var lengthNeeded = 9 + (24 * (int)pointCount);

        var wkb = new byte[lengthNeeded];

        wkb[0] = GetEndianByte();
        BitConverter.GetBytes(1002u).CopyTo(wkb, 1);
        BitConverter.GetBytes(pointCount).CopyTo(wkb, 5);

        for (var i = 0; i < pointCount; i++)
        {
            var point = polyline3D.Points[i];
            var pt = 9 + (i * 24);
            BitConverter.GetBytes(point.X).CopyTo(wkb, pt);
            BitConverter.GetBytes(point.Y).CopyTo(wkb, pt + 8);
            BitConverter.GetBytes(point.Z).CopyTo(wkb, pt + 16);
        }

        return wkb;
    }

    public static byte[] GetWkbFromPoint2D(Point2D point2D)
    {
        // 1 order byte, a 4-byte type code and 8 bytes each for x and y.
        const int lengthNeeded = 21;
        var wkb = new byte[lengthNeeded];

        wkb[0] = GetEndianByte();
        BitConverter.GetBytes(1u).CopyTo(wkb, 1);
        BitConverter.GetBytes(point2D.X).CopyTo(wkb, 5);
        BitConverter.GetBytes(point2D.Y).CopyTo(wkb, 13);

        return wkb;
    }

    public static byte[] GetWkbFromPoint3D(Point3D point3D)
    {
        // 1 order byte, a 4-byte type code and three 8-byte doubles, matching the 29-byte length
        // GetPoint3DFromWkb requires.
        const int lengthNeeded = 29;
        var wkb = new byte[lengthNeeded];

        wkb[0] = GetEndianByte();
        BitConverter.GetBytes(1001u).CopyTo(wkb, 1);
        BitConverter.GetBytes(point3D.X).CopyTo(wkb, 5);
        BitConverter.GetBytes(point3D.Y).CopyTo(wkb, 13);
        BitConverter.GetBytes(point3D.Z).CopyTo(wkb, 21);

        return wkb;
    }
    
    public static byte[] GetWkbFromPolygon2D(Polygon2D polygon2D)
    {
        // A first pass totals the points across all rings so the buffer can be sized exactly
        // before anything is written.
        var pointCount = 0u;
        var pointArrays = polygon2D.Rings.Count;

        for (var j = 0; j < pointArrays; j++)
        {
            pointCount += (uint)polygon2D.Rings[j].Count;
        }

        // Each ring adds a 4-byte count plus 16 bytes per point, so one ring of 4 points gives 9 +
        // 4 + 64 = 77 bytes.
        var lengthNeeded = 9 + (4 * pointArrays) + (16 * (int)pointCount);

        var wkb = new byte[lengthNeeded];

        wkb[0] = GetEndianByte();
        BitConverter.GetBytes(3u).CopyTo(wkb, 1); //Polygon2D
        // Rings.Count is an int, so GetBytes emits exactly the 4 bytes the ring-count field takes.
        BitConverter.GetBytes(pointArrays).CopyTo(wkb, 5);

        // The cursor moves past each ring's count and then its points, in the order the polygon
        // readers walk them.
        var index = 9;
        for (var ringIndex = 0; ringIndex < pointArrays; ringIndex++)
        {
            var ring = polygon2D.Rings[ringIndex];
            var ringCount = (uint)ring.Count;

            BitConverter.GetBytes(ringCount).CopyTo(wkb, index);
            index += 4;

            for (var i = 0; i < ringCount; i++)
            {
                var point = ring[i];

                BitConverter.GetBytes(point.X).CopyTo(wkb, index);
                index += 8;
                BitConverter.GetBytes(point.Y).CopyTo(wkb, index);
                index += 8;
            }
        }

        return wkb;
    }

    public static byte[] GetWkbFromPolygon3D(Polygon3D polygon3D)
    {
        var pointCount = 0u;
        var pointArrays = polygon3D.Rings.Count;

        for (var j = 0; j < pointArrays; j++)
        {
            pointCount += (uint)polygon3D.Rings[j].Count;
        }

        // This is only the stream's initial capacity; the returned array holds exactly the bytes
        // written.
        var lengthNeeded = 9 + (4 * pointArrays) + (24 * (int)pointCount);

        using var wkbStream = new MemoryStream(lengthNeeded);

        using var writer = new BinaryWriter(wkbStream);

        // BinaryWriter.Write(byte) emits one byte and Write(byte[]) the raw array, so the layout
        // matches GetWkbFromPolygon2D but with type 1003 and 24-byte points.
        writer.Write(GetEndianByte());
        writer.Write(BitConverter.GetBytes(1003u));
        writer.Write(BitConverter.GetBytes(pointArrays));

        for (var ringIndex = 0; ringIndex < pointArrays; ringIndex++)
        {
            var ring = polygon3D.Rings[ringIndex];
            var ringCount = (uint)ring.Count;

            writer.Write(BitConverter.GetBytes(ringCount));

            for (var i = 0; i < ringCount; i++)
            {
                var point = ring[i];

                writer.Write(BitConverter.GetBytes(point.X));
                writer.Write(BitConverter.GetBytes(point.Y));
                writer.Write(BitConverter.GetBytes(point.Z));
            }
        }

        // ToArray runs inside the using scope, before the writer and stream are disposed.
        return wkbStream.ToArray();
    }

    /// <summary>
    /// Reports the host byte order written to index 0; a little-endian host writes 1, which the
    /// readers treat as little-endian.
    /// </summary>
    private static byte GetEndianByte() => BitConverter.IsLittleEndian ? (byte)0x1 : (byte)0x2;
}
