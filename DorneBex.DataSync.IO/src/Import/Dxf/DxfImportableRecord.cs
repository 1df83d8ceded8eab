/*
 * Wraps one parsed DXF entity as an importable record that answers field, style and geometry
 * queries. The constructor reads block attributes from insert entities and picks a display name,
 * which both the descriptor and the string queries then reuse. Geometry comes from the entity
 * converter: multi-polygons and inserts with block geometry yield several shapes, and other
 * entities yield one cached shape. Each shape is reprojected through the spatial services when
 * their source and target SRIDs differ, by parsing its GeoJSON into NetTopologySuite geometry,
 * transforming every coordinate, and rebuilding the bounding box. Date, number, decimal and
 * boolean queries return nothing.
 */
using IxMilia.Dxf.Entities;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.IO;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Mvvm;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;

namespace DorneBex.DataSync.IO.Import.Dxf;

public class DxfImportableRecord : ParsedFieldImportableRecord
{
    private readonly DxfEntity _entity;
    private readonly GeoSpatialValueTypes _geometryType;
    private readonly string _recordName;
    private readonly string _layerName;
    private readonly int _index;
    private readonly ImportableSourceDescriptor _sourceDescriptor;
    private readonly IReadOnlyList<(string Name, string Value)> _attributes;
    private readonly ISpatialReferenceServices? _spatialServices;
    private readonly string? _sourceColor;
    private readonly string? _entityColor;
    /// <summary>
    /// Set only by the single-geometry path of GetGeometry; it stays null when conversion returns
    /// null, so conversion is tried again on a later call.
    /// </summary>
    private ImportableGeometry? _cachedGeometry;

    public DxfImportableRecord(
        DxfEntity entity,
        GeoSpatialValueTypes geometryType,
        string layerName,
        int index,
        ImportableSourceDescriptor sourceDescriptor,
        ISpatialReferenceServices? spatialServices = null,
        string? sourceColor = null,
        string? entityColor = null)
    {
        _entity = entity;
        _geometryType = geometryType;
        _layerName = layerName;
        _index = index;
        _sourceDescriptor = sourceDescriptor;
        _spatialServices = spatialServices;
        _sourceColor = sourceColor;
        _entityColor = entityColor;
        // Only inserts carry attributes; every other entity gets an empty list, so attribute
        // lookups in GetString and ResolveRecordName find nothing for it.
        _attributes = entity is DxfInsert insert ? DxfEntityConverter.GetInsertAttributes(insert) : Array.Empty<(string, string)>();
        // Must follow the assignment of _attributes, because the name can come from a NAME
        // attribute.
        _recordName = ResolveRecordName(entity, _attributes, layerName, index);

        // The Id joins source id and index, so a source with id "roads" and index 7 gives
        // "roads_7"; two records from one source get distinct Ids only if their indexes differ.
        Descriptor = new ImportableRecordDescriptor(
            Id: $"{sourceDescriptor.Id}_{index}",
            Name: _recordName,
            TimeStamp: null,
            Source: sourceDescriptor
        );
    }

    public override ImportableRecordDescriptor Descriptor { get; }

    public IReadOnlyList<(string Name, string Value)> Attributes => _attributes;

    public override Task<StyleMetaData?> GetStyle()
    {
        // Equal colors, ignoring case and including both being null, mean no record-specific style
        // is returned.
        if (string.Equals(_entityColor, _sourceColor, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<StyleMetaData?>(null);

        // The icon follows the geometry type, and any type not listed falls back to the push pin.
        AppIcon icon = _geometryType switch
        {
            GeoSpatialValueTypes.Point => AppIcon.PushPin,
            GeoSpatialValueTypes.Line => AppIcon.Line,
            GeoSpatialValueTypes.Polygon => AppIcon.Polygon,
            _ => AppIcon.PushPin,
        };

        // The entity color is used both as the constructor's color argument and as the stroke.
        var style = new StyleMetaData((int)icon, _entityColor!)
        {
            Stroke = _entityColor,
        };
        return Task.FromResult<StyleMetaData?>(style);
    }

    public override Task<ParsedFieldValue<bool>?> GetBoolean(string name) =>
        Task.FromResult<ParsedFieldValue<bool>?>(null);

    public override async IAsyncEnumerable<ParsedFieldValue<DateTime>?> GetDateTime(string name)
    {
        // The await exists only so the method can be an async iterator; the sequence is always
        // empty.
        await Task.CompletedTask;
        yield break;
    }

    public override async IAsyncEnumerable<ParsedFieldValue<double>?> GetDecimal(string name)
    {
        await Task.CompletedTask;
        yield break;
    }

    public override async IAsyncEnumerable<ParsedFieldValue<long>?> GetNumber(string name)
    {
        await Task.CompletedTask;
        yield break;
    }

    public override async IAsyncEnumerable<ParsedFieldValue<string>?> GetString(string name)
    {
        // Name and generated-name queries both return the resolved record name, with identical
        // value and text.
        if (ImportableField.NameField.MatchesName(name) ||
            ImportableField.GeneratedName.MatchesName(name))
        {
            yield return new ParsedFieldValue<string>(_recordName, _recordName);
        }
        else if (ImportableField.IdField.MatchesName(name) ||
            ImportableField.GeneratedId.MatchesName(name))
        {
            // The id queries return the bare index, not the descriptor Id, so index 7 gives "7".
            yield return new ParsedFieldValue<string>(_index.ToString(), _index.ToString());
        }
        else if (string.Equals(name, "Layer", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(name, "dxf_layer", StringComparison.OrdinalIgnoreCase))
        {
            yield return new ParsedFieldValue<string>(_layerName, _layerName);
        }
        else
        {
            // The first attribute whose name matches case-insensitively wins and later duplicates
            // are ignored; with no match the sequence is empty.
            foreach (var (attrName, attrValue) in _attributes)
            {
                if (string.Equals(attrName, name, StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ParsedFieldValue<string>(attrValue, attrValue);
                    yield break;
                }
            }

            await Task.CompletedTask;
        }
    }

    public override async IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
    {
        // Only the geometry field that matches this record's geometry type produces shapes; any
        // other name yields nothing.
        if (!ImportableField.ForGeometry(_geometryType).MatchesName(name))
        {
            await Task.CompletedTask;
            yield break;
        }

        // Each polygon is transformed and yielded separately and none is cached, so repeated calls
        // convert again.
        if (_entity is DxfMPolygon mpoly)
        {
            var polygons = DxfEntityConverter.ConvertMPolygonToList(mpoly);
            foreach (var polygon in polygons)
            {
                yield return TransformGeometry(polygon);
            }
            yield break;
        }

        // Inserts without block geometry fall through to the single-geometry conversion below.
        if (_entity is DxfInsert insert && DxfEntityConverter.InsertHasBlockGeometry(insert))
        {
            var blockGeometries = DxfEntityConverter.ConvertInsertBlockGeometry(insert);
            foreach (var geom in blockGeometries)
            {
                yield return TransformGeometry(geom);
            }
            yield break;
        }

        // Cache the converted geometry so repeated calls reuse it
        if (_cachedGeometry == null)
        {
            var geometry = DxfEntityConverter.ConvertToGeometry(_entity);
            if (geometry != null)
            {
                _cachedGeometry = TransformGeometry(geometry);
            }
        }

        // When conversion produced nothing, the sequence is empty.
        if (_cachedGeometry != null)
        {
            yield return _cachedGeometry;
        }
    }

    private ImportableGeometry? TransformGeometry(ImportableGeometry source)
    {
        // Without services, or with matching SRIDs, the source geometry is passed through
        // untouched.
        if (_spatialServices == null || _spatialServices.SourceSrid == _spatialServices.TargetSrid)
        {
            return source;
        }

        Geometry? deserialized;
        using (var sr = new StringReader(source.GeoJson))
        using (var jr = new JsonTextReader(sr))
        {
            deserialized = DxfEntityConverter.GeoJsonSerializer.Deserialize<Geometry>(jr);
        }

        if (deserialized == null)
        {
            // If the GeoJSON does not parse to a geometry, the untransformed source is returned.
            return source;
        }

        var transformed = TransformCoordinates(deserialized);

        string geoJson;
        using (var sw = new StringWriter())
        using (var jw = new JsonTextWriter(sw))
        {
            DxfEntityConverter.GeoJsonSerializer.Serialize(jw, transformed);
            geoJson = sw.ToString();
        }

        var env = transformed.EnvelopeInternal;
        // After transformation X holds longitude and Y latitude, so the envelope is passed as
        // minimum latitude, minimum longitude, maximum latitude, maximum longitude.
        var boundingBox = new GeographicBoundingBox(
            env.MinY, env.MinX, env.MaxY, env.MaxX
        );

        // The geometry type is carried over from the source, and only the GeoJSON and box change.
        return new ImportableGeometry(source.GeometryType, geoJson, boundingBox);
    }

    private Geometry TransformCoordinates(Geometry geometry)
    {
        // A new default factory is used only when the geometry has none.
        var factory = geometry.Factory ?? new GeometryFactory();

        // The multi-geometry arms come before GeometryCollection because they are collections too;
        // a bare LinearRing matches the LineString arm and comes back as a plain LineString, and
        // unlisted types are returned unchanged.
        return geometry switch
        {
            Point pt => TransformPoint(pt, factory),
            LineString line => TransformLineString(line, factory),
            Polygon poly => TransformPolygon(poly, factory),
            MultiPoint mp => factory.CreateMultiPoint(
                mp.Cast<Point>().Select(p => TransformPoint(p, factory)).ToArray()),
            MultiLineString ml => factory.CreateMultiLineString(
                ml.Cast<LineString>().Select(l => TransformLineString(l, factory)).ToArray()),
            MultiPolygon mpo => factory.CreateMultiPolygon(
                mpo.Cast<Polygon>().Select(p => TransformPolygon(p, factory)).ToArray()),
            GeometryCollection gc => factory.CreateGeometryCollection(
                gc.Geometries.Select(g => TransformCoordinates(g)).ToArray()),
            _ => geometry,
        };
    }

    private Point TransformPoint(Point point, GeometryFactory factory)
    {
        // Transform takes X and Y and returns longitude and latitude, which become the new X and
        // Y.
        var (lon, lat) = _spatialServices!.Transform(point.X, point.Y);
        // A two-dimensional point reports NaN for Z, so the height is kept only when it is a
        // finite number.
        var z = point.CoordinateSequence.GetZ(0);
        Coordinate coord = double.IsFinite(z)
            ? new CoordinateZ(lon, lat, z)
            : new Coordinate(lon, lat);
        return factory.CreatePoint(coord);
    }

    private LineString TransformLineString(LineString line, GeometryFactory factory)
    {
        var coords = TransformCoordinateArray(line.Coordinates);
        return factory.CreateLineString(coords);
    }

    private Polygon TransformPolygon(Polygon polygon, GeometryFactory factory)
    {
        // Shell and holes are transformed one by one, keeping their order and count.
        var shell = TransformLinearRing(polygon.Shell, factory);
        var holes = polygon.Holes.Select(h => TransformLinearRing(h, factory)).ToArray();
        return factory.CreatePolygon(shell, holes);
    }

    private LinearRing TransformLinearRing(LinearRing ring, GeometryFactory factory)
    {
        var coords = TransformCoordinateArray(ring.Coordinates);
        return factory.CreateLinearRing(coords);
    }

    /// <summary>
    /// Applies the same finite-Z rule to every coordinate, so a mixed array can hold both two- and
    /// three-dimensional coordinates.
    /// </summary>
    private Coordinate[] TransformCoordinateArray(Coordinate[] coordinates)
    {
        return coordinates.Select(c =>
        {
            var (lon, lat) = _spatialServices!.Transform(c.X, c.Y);
            return !double.IsFinite(c.Z)
                ? new Coordinate(lon, lat)
                : new CoordinateZ(lon, lat, c.Z);
        }).ToArray();
    }

    private static string ResolveRecordName(
        DxfEntity entity,
        IReadOnlyList<(string Name, string Value)> attributes,
        string layerName,
        int index)
    {
        // For MTEXT/TEXT entities, use the text content as the record name
        if (entity is DxfMText mtextEntity)
        {
            // An MTEXT with empty plain text falls through to the attribute search instead of
            // naming the record.
            var mtextValue = DxfEntityConverter.GetMTextPlainText(mtextEntity);
            if (!string.IsNullOrEmpty(mtextValue))
            {
                return mtextValue;
            }
        }
        else if (entity is DxfText textEntity && !string.IsNullOrEmpty(textEntity.Value))
        {
            // The check runs before trimming, so a value of only spaces yields an empty name.
            return textEntity.Value.Trim();
        }

        foreach (var (attrName, attrValue) in attributes)
        {
            // Only the first NAME attribute is considered; if its value is empty the loop stops
            // and later NAME attributes are ignored.
            if (string.Equals(attrName, "NAME", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(attrValue))
                    return attrValue;
                break;
            }
        }

        // Fallback name joins layer and index, so layer "Walls" with index 3 gives "Walls 3".
        return $"{layerName} {index}";
    }
}
