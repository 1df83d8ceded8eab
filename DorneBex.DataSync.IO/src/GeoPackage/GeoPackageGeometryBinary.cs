/*
 * Converts geometries to and from GeoPackage geometry blobs, which are a GeoPackageBinaryHeader
 * followed by WKB bytes. Write overloads move from an IGeometry to its WKB, then to flags and an
 * envelope, and finally onto a stream. Read goes the other way: it parses the header and returns
 * all remaining bytes as WKB.
 */
using System;
using System.IO;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;

namespace DorneBex.DataSync.IO.GeoPackage;

/// <summary>
/// Pairs a parsed header with the raw WKB bytes that follow it.
/// </summary>
public record GeoPackageGeometryBinary(GeoPackageBinaryHeader Header, byte[] Wkb);

public static class StandardGeoPackageBinary
{
    public static GeoPackageGeometryBinary Read(byte[] data)
    {
        using var ms = new MemoryStream(data);
        var (header, wkb) = Read(ms);

        return new GeoPackageGeometryBinary(header, wkb);
    }

    public static byte[] Write(IGeometry geom, GeospatialValue? data)
    {
        if (geom is null)
        {
            throw new ArgumentNullException(nameof(geom));
        }

        using var ms = new MemoryStream();
        Write(geom, data, ms);

        return ms.ToArray();
    }

    public static byte[] Write(int ordinates, byte[] wkb, Envelope envelope, int srid)
    {
        if (wkb is null)
        {
            throw new ArgumentNullException(nameof(wkb));
        }

        using var ms = new MemoryStream();
        Write(ordinates, wkb, envelope, srid, ms);

        return ms.ToArray();
    }

    public static void Write(IGeometry geom, GeospatialValue? data, Stream stream)
    {
        if (geom is null)
        {
            throw new ArgumentNullException(nameof(geom));
        }

        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        var type = geom.GeometryType;
        var wkb = geom.ToWkb();

        if(wkb is null)
        {
            return;
        }

        // The SRS id is always 4326, whatever the geometry's own reference system.
        var srid = 4326;
        // Only MultiGeometry maps to 2; every other type maps to 1.
        var ordinates = type switch
        {
            GeometryType.Point2D => 1,
            GeometryType.MultiGeometry => 2,

            GeometryType.Line2D => 1,

            GeometryType.Polygon2D => 1,

            _ => 1
        };

        // With no data or no bounding box, the envelope is all zeros.
        var bbox = data?.BoundingBox;
        Write(ordinates, wkb, new Envelope(bbox?.MinX ?? 0, bbox?.MaxX ?? 0, bbox?.MinY ?? 0, bbox?.MaxY ?? 0), srid, stream);
    }

    public static void Write(int ordinates, byte[] wkb, Envelope envelope, int srid, Stream stream)
    {
        // Disposing the writer also closes the stream, so a caller's stream is unusable
        // afterwards; MemoryStream.ToArray still works after close.
        using var writer = new BinaryWriter(stream);

        // Worked example: a non-empty Point2D gives 1 | (1 << 1) | 0 = 3, and an empty
        // MultiGeometry gives 1 | (2 << 1) | 0x10 = 21.
        var extendedType = (byte)0b0001;
        var ordinatesType = ordinates << 1;
        var emptyType = wkb.Length == 0 ? 0b00010000 : 0;

        var flags = (byte)(extendedType | ordinatesType | emptyType);

        var header = new GeoPackageBinaryHeader()
        {
            Extent = envelope,
            Flags = flags,
            SrsId = srid
        };

        GeoPackageBinaryHeader.Write(writer, header);

        writer.Write(wkb);
    }

    public static byte[]? Create(GeospatialValue geoSpatialTraitData)
    {
        // A null geometry makes Write throw ArgumentNullException.
        var geom = geoSpatialTraitData.DeserializeGeometry();
        return Write(geom, geoSpatialTraitData);
    }

    private static (GeoPackageBinaryHeader Header, byte[] wkb) Read(Stream stream)
    {
        // Disposing the reader closes the stream; the WKB is every byte from the header's end to
        // the stream's length.
        using var reader = new BinaryReader(stream);
        var header = GeoPackageBinaryHeader.Read(reader);

        // return actual buffer without reading the full length / srid properties
        return (header, reader.ReadBytes((int)(stream.Length - stream.Position)));
    }
}
