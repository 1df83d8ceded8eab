using DorneBex.DataSync.Data;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using DorneBex.DataSync.IO.GeoPackage;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using System.Diagnostics;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Provides methods for converting geospatial data between different formats and
/// coordinate systems. In addition, provides methods to check support for
/// SRID values.
/// </summary>
/// <remarks>This class is primarily used to convert GeoPackage binary data to a common 
/// <see cref="GeospatialValue"/> format. It uses a <see cref="WKBReader"/> to read geometry
/// data from the binary blob.</remarks>
public class GeospatialDataConverter : IGeospatialDataConverter, ICoordinateSequenceFilter
{
    private readonly ILogger _logger;
    private readonly WKBReader _reader;
    private readonly GeoJsonWriter _writer;
    private readonly CoordinateSystem _targetCrs;
    private readonly VerticalDatum _verticalDatum;

    /// <summary>
    /// Initializes a new instance of the <see cref="GeospatialDataConverter"/> with the 
    /// specified spatial reference directory and logger factory.
    /// </summary>
    /// <param name="spatialReferenceDirectory">The directory used to look up spatial reference systems.</param>
    /// <param name="loggerFactory"></param>
    public GeospatialDataConverter(
        ISpatialReferenceDirectory spatialReferenceDirectory,
        ILoggerFactory loggerFactory,
        CoordinateSystem? targetCoordinateSystem = null,
        VerticalDatum verticalDatum = VerticalDatum.GeoidModel)
    {
        _logger = loggerFactory.CreateLogger<GeospatialDataConverter>();
        _reader = new WKBReader();
        SpatialServices = new SpatialReferenceServices(spatialReferenceDirectory, loggerFactory.CreateLogger<SpatialReferenceServices>());
        _writer = new GeoJsonWriter();
        _targetCrs = targetCoordinateSystem ?? GeographicCoordinateSystem.WGS84;
        _verticalDatum = verticalDatum;
        SpatialServices.UpdateTargetSrid(_targetCrs);
    }

    public SpatialReferenceServices SpatialServices { get; }

    /// <summary>
    /// Asynchronously converts a raw GeoPackage binary blob into a <see cref="GeospatialValue"/>.
    /// </summary>
    /// <param name="rawValue">GeoPackage geometry blob data.</param>
    public async Task<GeospatialValue[]> Convert(byte[] rawValue, GeoSpatialValueTypes? valueType)
    {
        // The target is reset on every call because SpatialServices is shared with other members
        // that can change it.
        SpatialServices.UpdateTargetSrid(_targetCrs);

        var geopackage = StandardGeoPackageBinary.Read(rawValue);
        bool requiresTransform = false;

        if (geopackage.Header.Magic.SequenceEqual(GeoPackageBinaryHeader.MagicNumber))
        {
            // The GeoPackage header is stripped; without the magic number the whole blob is read
            // as plain WKB.
            rawValue = geopackage.Wkb;
            // An SRS id of 0 or below, or one equal to the target, means no reprojection; the
            // source is then reset to the target so a previous call's source does not linger.
            if (geopackage.Header.SrsId > 0 && geopackage.Header.SrsId != _targetCrs.AuthorityCode)
            {
                await SpatialServices.UpdateSourceSrid(geopackage.Header.SrsId);
                requiresTransform = true;
            }
            else
            {
                if (SpatialServices.SourceSrid != _targetCrs.AuthorityCode)
                {
                    SpatialServices.UpdateSourceSrid(_targetCrs);
                }
            }
        }

        var geometry = _reader.Read(rawValue);

        if (requiresTransform)
        {
            geometry.Apply(this);
        }

        // A collection is split into one value per member only when the caller asked for
        // GeometryCollection; otherwise it stays a single value.
        if (valueType == GeoSpatialValueTypes.MultiGeometry
            && geometry is GeometryCollection collection)
        {
            return collection
                .Select(ToGeospatialValue)
                .ToArray();
        }
        else
        {
            var result = ToGeospatialValue(geometry);
            return [result];
        }
    }

    /// <summary>
    /// Attempts to convert the specified geospatial trait data into a GeoPackage binary blob.
    /// </summary>
    public bool TryConvertToWkb(GeoSpatialTraitData traitData, out byte[] wkb)
    {
        var geometries = new List<Geometry>();
        // Use 3 when input has Z so it is stored (GeoPackage ordinates: 0=bbox-only, 1=Z, 2=M, 3=Z and M)
        int ordinates = 2;
        // Process each non-null value
        foreach (var value in traitData.Values)
        {
            if (value is null)
                continue;
            // Build geometry using Z per vertical datum (ellipsoidal heights in vertex Z when Ellipsoid) so the store geometry is correct for logic and WKB
            var localgeomet = value.ToNtsGeometryWithVerticalDatum(_verticalDatum);
            // If that fails, parse the stored GeoJSON string
            if (localgeomet is null)
            {
                // The last argument sets the reader's dimension to 3 so Z values in the GeoJSON
                // are kept.
                var geoJsonReader = new GeoJsonReader(GeometryFactory.Default, new JsonSerializerSettings(), 3);
                localgeomet = geoJsonReader.Read<Geometry>(value.GeoJson);
            }
            if (localgeomet is not null)
            {
                // Set ordinates based on dimension of the geometry (3 if coordinate has Z, so data is stored)
                if (ordinates <= 2)
                {
                    if (localgeomet.Coordinates?.Any(c => !double.IsNaN(c.Z)) == true)
                        ordinates = 3;
                }
                geometries.Add(localgeomet);
            }
        }

        // With no usable values the output is an empty array yet still reported as success.
        if (geometries.Count == 0)
        {
            wkb = Array.Empty<byte>();
            return true;
        }

        // Another caller may have changed the shared target, so it is restored before the SRID is
        // stamped.
        if (SpatialServices.TargetSrid != _targetCrs.AuthorityCode)
        {
            _logger.LogWarning("Target SRID {TargetSrid} does not match expected SRID {ExpectedSrid}", SpatialServices.TargetSrid, _targetCrs.AuthorityCode);
            SpatialServices.UpdateTargetSrid(_targetCrs);
        }

        // The stored geometries are reprojected in place, one coordinate at a time, by Filter.
        bool needsTransform = SpatialServices.FromSystem != SpatialServices.ToSystem;
        if (needsTransform)
        {
            _logger.LogDebug("Transforming coordinates from SRID {FromSrid} to SRID {ToSrid}", SpatialServices.FromSystem, SpatialServices.ToSystem);
        }

        foreach (var geom in geometries)
        {
            if (needsTransform)
            {
                geom.Apply(this);
            }
            geom.SRID = SpatialServices.TargetSrid;
        }

        if (geometries.Count == 1)
        {
            // Single geometry: use exact type only when not collection-type (Geometry or GeometryCollection)
            if (traitData.ValueType != GeoSpatialValueTypes.MultiGeometry)
            {
                var geom = geometries[0];
                wkb = StandardGeoPackageBinary.Write(ordinates: ordinates, wkb: ToWkbBody(geom, ordinates), envelope: geom.EnvelopeInternal, srid: geom.SRID);
                return true;
            }
        }
        var collection = new GeometryCollection([.. geometries]);
        collection.SRID = SpatialServices.TargetSrid;
        wkb = StandardGeoPackageBinary.Write(ordinates: ordinates, wkb: ToWkbBody(collection, ordinates), envelope: collection.EnvelopeInternal, srid: collection.SRID);
        return true;
    }

    private static byte[] ToWkbBody(Geometry geometry, int ordinates)
    {
        if (ordinates < 3)
            return geometry.ToBinary(); // From NTS Geometry
        // Writes Z into the WKB body; the plain ToBinary path keeps only XY.
        var wkbWriter = new WKBWriter(ByteOrder.LittleEndian, false, true, false);
        return wkbWriter.Write(geometry);
    }

    private GeospatialValue ToGeospatialValue(Geometry geometry)
    {
        // Bounds come from the envelope's corner coordinates, giving west/south/east/north in the
        // target coordinate system.
        var east = geometry.Envelope.Coordinates?.Max(c => c.X);
        var north = geometry.Envelope.Coordinates?.Max(c => c.Y);
        var west = geometry.Envelope.Coordinates?.Min(c => c.X);
        var south = geometry.Envelope.Coordinates?.Min(c => c.Y);

        var geoJson = _writer.Write(geometry);
        return new GeospatialValue(geoJson, null, west, south, east, north);
    }

    /// <summary>
    /// Transforms the given coordinate in the coordinate sequence.
    /// </summary>
    /// <param name="seq"></param>
    /// <param name="i"></param>
    public void Filter(CoordinateSequence seq, int i)
    {
        var x = seq.GetX(i);
        var y = seq.GetY(i);
        var z = seq.GetZ(i);

        (x, y, z) = SpatialServices.Transform(x, y, z);

        seq.SetX(i, x);
        seq.SetY(i, y);
        // A NaN Z from the transform leaves the stored Z untouched rather than overwriting it.
        if (!double.IsNaN(z))
        {
            seq.SetZ(i, z);
        }
    }

    /// <summary>
    /// Determines whether an SRID value is supported for data conversion.
    /// </summary>
    /// <param name="srid">The spatial reference identifier to test.</param>
    /// <returns>True if the SRID is supported, or false if not.</returns>
    public async Task<bool> IsCoordinateSystemSupported(int srid)
    {
        // The probe swaps the shared source SRID, so the original is restored in finally whether
        // the probe succeeds or throws.
        var originalSrid = SpatialServices.SourceSrid;
        try
        {
            await SpatialServices.UpdateSourceSrid(srid);
            // Transforming one dummy point forces the transform to be built, so an unsupported
            // SRID throws here.
            SpatialServices.Transform(0, 0);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "SRID {Srid} not supported", srid);
            return false;
        }
        finally
        {
            await SpatialServices.UpdateSourceSrid(originalSrid);
        }

        return true;
    }

    /// <inheritdoc/>
    public int? TargetSrid => (int)_targetCrs.AuthorityCode;

    /// <inheritdoc/>
    public Task<CrsInfo?> GetTargetSridWkt()
    {
        try
        {
            if (!TargetSrid.HasValue)
                return Task.FromResult<CrsInfo?>(null);
            return Task.FromResult<CrsInfo?>(new CrsInfo(_targetCrs.Name, _targetCrs.WKT, TargetSrid.Value));
        }
        catch (Exception ex)
        {
            return Task.FromException<CrsInfo?>(ex);
        }
    }

    /// <summary>
    /// Always false; every coordinate is filtered.
    /// </summary>
    public bool Done => false;

    /// <summary>
    /// Indicates recording of geometry changed.
    /// </summary>
    public bool GeometryChanged => true;
}
