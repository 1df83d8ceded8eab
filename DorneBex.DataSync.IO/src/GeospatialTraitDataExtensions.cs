/*
 * Converts geospatial trait values between stored JSON and in-memory geometry types, and inspects
 * the GNSS metadata JSON attached to them. Type detection picks a geometry kind from a single
 * value's GeoJSON text, the declared value type or the trait's numeric value type. The
 * DeserializeGeometry overloads then dispatch on that kind to the point, line, polygon and grid
 * readers. The point, line and polygon readers return a cached object of the right type when there
 * is one, and otherwise try GNSS positions in the metadata JSON before parsing GeoJSON through one
 * shared reader. Grids are read only from GeoJSON and are written back as a feature with a point
 * origin and named attributes.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System.Diagnostics;
using StringReader = System.IO.StringReader;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Geospatial methods for geospatial trait data and values.
/// </summary>
public static class GeospatialTraitDataExtensions
{
    /// <summary>
    /// The grid writer stores its properties under these attribute keys and the grid reader looks
    /// them up by the same keys, so renaming one breaks reading of grids already stored. RowVector
    /// is also what type detection looks for in GeoJSON to recognise a grid.
    /// </summary>
    private const string RowVector = "rowVector";
    private const string ColumnVector = "columnVector";
    private const string OriginType = "originType";
    private const string Columns = "columns";
    private const string Rows = "rows";
    private const string ColumnWidth = "columnWidth";
    private const string RowHeight = "rowHeight";
    private const string ColumnSpacing = "columnSpacing";
    private const string RowSpacing = "rowSpacing";

    /// <summary>
    /// The third argument is the coordinate dimension, so Z ordinates are kept; the polygon, line
    /// and point readers pass Z on into the 3D positions they build. All parsing in this class goes
    /// through this one shared instance.
    /// </summary>
    private static readonly GeoJsonReader GeoJsonReader = new GeoJsonReader(GeometryFactory.Default, new JsonSerializerSettings(), 3);
    private static readonly GeoJsonWriter GeoJsonWriter = new GeoJsonWriter();

    /// <summary>
    /// Deserializes the Geospatial value of the object to a geometry.
    /// </summary>
    /// <param name="geoSpatialData">The Geospatial Data that contains the value to deserialize.</param>
    /// <param name="index">The index of the value in question.</param>
    /// <returns>A geometric representation as <see cref="IGeometry"/>.</returns>
    public static IGeometry DeserializeGeometry(this GeoSpatialTraitData geoSpatialData, int index)
    {
        if (geoSpatialData is null)
            return null;

        // The kind comes from GetGeospatialType, so a MultiGeometry or an undetermined type ends
        // in NotSupportedException.
        return geoSpatialData.GetGeospatialType() switch
        {
            GeoSpatialValueTypes.Point => geoSpatialData.DeserializePoint(index),
            GeoSpatialValueTypes.Line => geoSpatialData.DeserializeLine(index),
            GeoSpatialValueTypes.Polygon => geoSpatialData.DeserializePolygon(index),
            GeoSpatialValueTypes.Grid => geoSpatialData.DeserializeGrid(index),
            _ => throw new NotSupportedException($"Unsupported geospatial value type {geoSpatialData.GetGeospatialType()}"),
        };
    }

    /// <summary>
    /// Deserializes the Geospatial value of the object to a geometry.
    /// </summary>
    /// <param name="value">The geometric representation of <see cref="GeospatialValue"/>.</param>
    /// <returns>A geometric representation as <see cref="IGeometry"/>.</returns>
    public static IGeometry DeserializeGeometry(this GeospatialValue value)
    {
        // An undetected type is treated as a point, while MultiGeometry reaches the default arm
        // and throws ArgumentOutOfRangeException.
        return value.GetGeospatialType() switch
        {
            null or GeoSpatialValueTypes.Point => value.DeserializePoint(),
            GeoSpatialValueTypes.Line => value.DeserializeLine(),
            GeoSpatialValueTypes.Polygon => value.DeserializePolygon(),
            GeoSpatialValueTypes.Grid => value.DeserializeGrid(),
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
    }


    /// <summary>
    /// The geospatial type of the object.
    /// </summary>
    /// <param name="geoSpatialData">The Geospatial Data that contains the value in question.</param>
    /// <remarks>First checks values, and falls back to the header for a type. Supported types are point, line, polygon, grid, and features.</remarks>
    /// <returns>A <see cref="GeoSpatialValueTypes"/> value matching the geometric representation contained in the object.</returns>
    public static GeoSpatialValueTypes? GetGeospatialType(this GeoSpatialTraitData geoSpatialData)
    {
        // Before anything else, check the singular value:
        if (geoSpatialData is not null && geoSpatialData.ValuesCount == 1 && geoSpatialData.GeoValue.GetGeospatialType() is { } valueType)
        {
            // A single value whose content shows a type decides it, overriding any declared value
            // or trait type.
            return valueType;
        }

        // Then check the value type:
        if(geoSpatialData is not null && geoSpatialData.ValueType is not null)
        {
            // A declared value type is returned even when it is MultiGeometry, which the dispatch
            // methods above do not handle.
            return geoSpatialData.ValueType;
        }

        // Lastly, fall back on trait type:
        if(geoSpatialData is not null && geoSpatialData.Trait.ValueType is not null)
        {
            // The trait stores its type as an integer that is matched against the enum's numeric
            // values. An integer with no match yields null here, and the GeoValue fallback below
            // is then not reached.
            return geoSpatialData.Trait.ValueType switch
            {
                (int)GeoSpatialValueTypes.Point => GeoSpatialValueTypes.Point,
                (int)GeoSpatialValueTypes.Line => GeoSpatialValueTypes.Line,
                (int)GeoSpatialValueTypes.Polygon => GeoSpatialValueTypes.Polygon,
                (int)GeoSpatialValueTypes.Grid => GeoSpatialValueTypes.Grid,
                (int)GeoSpatialValueTypes.MultiGeometry => GeoSpatialValueTypes.MultiGeometry,
                _ => null
            };
        }
        if(geoSpatialData is not null)
        {
            // Reached only when no value or trait type is set, for example when there are several
            // values.
            return geoSpatialData.GeoValue.GetGeospatialType();
        }
        return null;
    }

    /// <summary>
    /// The geospatial type of the object.
    /// </summary>
    /// <param name="geoValue">The Geospatial Data that contains the value in question.</param>
    /// <returns>A <see cref="GeoSpatialValueTypes"/> value matching the geometric representation contained in the object.</returns>
    public static GeoSpatialValueTypes? GetGeospatialType(this GeospatialValue geoValue)
    {
        // Matching is by case-insensitive substring over the raw GeoJSON, not by parsing, so
        // property names and string values also count.
        if(geoValue == null)
            return null;

        // Check the geo json:
        if (!string.IsNullOrEmpty(geoValue.GeoJson))
        {
            // Substring tests run in order and the first hit wins, so "polygon" is checked first;
            // a MultiPolygon also contains "point"-free text but a grid feature carries "Point"
            // geometry, which is why "grid" or the grid's rowVector attribute must be tested
            // before "point".
            if (geoValue.GeoJson.Contains("polygon", StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.Polygon;
            }
            // The grid writer emits a Point geometry plus a rowVector attribute, so this test must
            // come before the "point" test.
            if (geoValue.GeoJson.Contains("grid", StringComparison.OrdinalIgnoreCase) || geoValue.GeoJson.Contains(RowVector, StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.Grid;
            }
            // The leading quote means this only matches text starting with "line", as in
            // "LineString". "MultiLineString" fails here because its quote comes before "Multi",
            // so it falls through to the later linestring test unless it also contains "point".
            if(geoValue.GeoJson.Contains("\"line", StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.Line;
            }
            if (geoValue.GeoJson.Contains("point", StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.Point;
            }
            // Example: {"type":"MultiLineString",...} contains no "point", so it is classed as
            // Line here.
            if (geoValue.GeoJson.Contains("linestring", StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.Line;
            }
            // Collections are only recognised when no earlier substring matched, so a collection
            // holding a point is reported as Point.
            if (geoValue.GeoJson.Contains("collection", StringComparison.OrdinalIgnoreCase))
            {
                return GeoSpatialValueTypes.MultiGeometry;
            }
        }

        return null;
    }

    /// <summary>
    /// The index must be valid for Values because it is used directly. A null trait gives null.
    /// </summary>
    public static Polygon3D DeserializePolygon(this GeoSpatialTraitData traitData, int index)
    {
        if (traitData != null)
        {
            return traitData.Values[index].DeserializePolygon();
        }
        return null;
    }

    /// <summary>
    /// The index must be valid for Values. A null trait gives null.
    /// </summary>
    public static Grid3D DeserializeGrid(this GeoSpatialTraitData traitData, int index)
    {
        if (traitData != null)
        {
            return traitData.Values[index].DeserializeGrid();
        }
        return null;
    }
    /// <summary>
    /// Deserializes the GeospatialValue to a Polygon.
    /// </summary>

    /// <returns>A geometric representation of <see cref="Polygon3D"/>.</returns>
    public static Polygon3D DeserializePolygon(this GeospatialValue geoValue)
    {
        if (geoValue == null)
            return null;

        // The cache holds one object of any geometry type, so a cached line or grid is ignored and
        // replaced by the polygon built below.
        var cached = geoValue.Cache?.Tag as Polygon3D;

        if (cached != null)
        {
            return cached;
        }

        // Check the metadata for GNSS positions first
        if (geoValue.MetaDataJson != null)
        {
            try
            {
                GnssPosition[] positions = null;
                // The metadata is parsed as a position array only when its text looks like GNSS
                // JSON, so other metadata skips straight to the GeoJSON path.
                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    positions = DeserializeJson<GnssPosition[]>(geoValue.MetaDataJson);
                }

                if (positions != null)
                {
                    // A ring whose last position is not the first has the first position appended;
                    // an empty array stays empty and gives an empty polygon.
                    if (positions.Length > 0 && positions.FirstOrDefault() != positions.LastOrDefault())
                    {
                        // Ensure that the polygon is closed
                        positions = positions.Append(positions.FirstOrDefault()).ToArray();
                    }

                    var polygon = new Polygon3D(positions.Cast<Point3D>().ToList());
                    geoValue.Cache = new GeospatialValue.GeospatialValueCache(polygon);
                    return polygon;
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the metadata is only logged, and the code goes on to
                // try GeoJSON.
                Trace.TraceWarning(ex.Message);
            }
        }

        // Otherwise deserialize from geojson
        try
        {
            // Only ArgumentException from parsing or conversion is caught and turned into null;
            // other exceptions reach the caller.
            var polygon = DeserializeAsPolygon(geoValue.GeoJson);

            geoValue.Cache = new GeospatialValue.GeospatialValueCache(polygon);

            return polygon;
        }
        catch (ArgumentException ex)
        {
            Trace.TraceWarning(ex.Message);
            return null;
        }
    }

    public static Grid3D DeserializeGrid(this GeospatialValue geoValue)
    {
        if (geoValue == null)
            return null;

        // A cached object of another geometry type is ignored and replaced by the grid read below.
        var cached = geoValue.Cache?.Tag as Grid3D;
        if (cached != null)
        {
            return cached;
        }

        try
        {
            // Grids have no metadata path, so the GeoJSON must hold a feature in the form written
            // by SerializeGrid.
            var grid = DeserializeAsGrid(geoValue.GeoJson);
            geoValue.Cache = new GeospatialValue.GeospatialValueCache(grid);
            return grid;
        }
        catch (ArgumentException ex)
        {
            Trace.TraceWarning(ex.Message);
            return null;
        }
    }

    public static GeospatialValue SerializeGrid(this Grid3D grid)
    {
        if (grid is null)
            return null;

        var geoJson = SerializeToGeoJson(grid);
        // The GeoJSON string is passed as the first constructor argument and every other argument
        // is null.
        return new GeospatialValue(geoJson, null, null, null, null, null);
    }

    private static Polygon3D DeserializeAsPolygon(string geoJson)
    {
        // The text must parse as a bare geometry; a GeoJSON feature is not accepted by this path.
        var geometry = DeserializeJson<Geometry>(geoJson);
        return ConvertGeometryToPolygon(geometry);
    }

    private static Grid3D DeserializeAsGrid(string geoJson)
    {
        // The text must hold a single feature whose geometry is the grid origin.
        var gridFeature = DeserializeJson<Feature>(geoJson);
        return ConvertGridFeatureToGrid3D(gridFeature);
    }

    private static string SerializeToGeoJson(Grid3D grid)
    {
        var gridFeature = ConvertGrid3DToGridFeature(grid);
        return GeoJsonWriter.Write(gridFeature);
    }

    private static Polygon3D ConvertGeometryToPolygon(NetTopologySuite.Geometries.Geometry polygon)
    {
        GnssPosition[] points;

        // A polygon with an empty exterior ring falls to the last branch, which then yields an
        // empty point list.
        if (polygon is NetTopologySuite.Geometries.Polygon ntsPolygon && ntsPolygon.ExteriorRing?.Count > 0)
        {
            // GeoJSON stores x before y, so Y is passed as the first GnssPosition argument and X
            // as the second. Holes in the polygon are dropped.
            points = ntsPolygon.ExteriorRing.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }
        else if (polygon is NetTopologySuite.Geometries.MultiPolygon ntsMultiPolygon)
        {
            // Only the exterior ring of the first polygon is kept, so a MultiPolygon of three
            // polygons gives just the first outline.
            points = ntsMultiPolygon.Geometries.OfType<NetTopologySuite.Geometries.Polygon>().First().ExteriorRing.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }
        else
        {
            // Any other geometry has all of its coordinates flattened into one ring, in geometry
            // order.
            points = polygon.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }

        return new Polygon3D((points as IEnumerable<Point3D>).ToList());
    }

    private static Feature ConvertGrid3DToGridFeature(Grid3D grid)
    {
        // The origin becomes the feature's Point geometry, and every other grid property goes into
        // the attribute table.
        var gridCoordinate = new NetTopologySuite.Geometries.Point(grid.Origin.ToCoordinate());
        var attributes = new Dictionary<string, object>
        {
            { RowVector, grid.RowVector },
            { ColumnVector, grid.ColumnVector },
            { OriginType, grid.OriginType },
            { Columns, grid.Columns },
            { Rows, grid.Rows },
            { ColumnWidth, grid.ColumnWidth },
            { RowHeight, grid.RowHeight },
            { ColumnSpacing, grid.ColumnSpacing },
            { RowSpacing, grid.RowSpacing }
        };

        var attributesTable = new AttributesTable(attributes);
        return new Feature(gridCoordinate, attributesTable);
    }

    private static Grid3D ConvertGridFeatureToGrid3D(Feature gridFeature)
    {
        // The origin is the first coordinate of the feature geometry, which is the single point
        // written by ConvertGrid3DToGridFeature.
        var origin = gridFeature.Geometry.Coordinates[0].ToPoint3D();
        var rowVector = gridFeature.GetAttribute<Point3D>(RowVector);
        var columnVector = gridFeature.GetAttribute<Point3D>(ColumnVector);
        var originType = gridFeature.GetAttribute<GridOriginType>(OriginType);
        var columns = gridFeature.GetAttribute<int>(Columns);
        var rows = gridFeature.GetAttribute<int>(Rows);
        var columnWidth = gridFeature.GetAttribute<double>(ColumnWidth);
        var rowHeight = gridFeature.GetAttribute<double>(RowHeight);
        var columnSpacing = gridFeature.GetAttribute<double>(ColumnSpacing);
        var rowSpacing = gridFeature.GetAttribute<double>(RowSpacing);

        return new Grid3D(origin, originType, rowVector, columnVector, columns, rows, columnWidth, rowHeight, columnSpacing, rowSpacing);
    }

    public static Line3D DeserializeLine(this GeoSpatialTraitData traitData, int index)
    {
        // An index at or beyond ValuesCount gives null instead of an exception.
        if (traitData != null && traitData.ValuesCount > index)
        {
            return traitData.Values[index].DeserializeLine();
        }
        return null;
    }

    /// <summary>
    /// Deserializes the GeospatialValue to a Line.
    /// </summary>
    /// <returns>A geometric representation of <see cref="Line3D"/>.</returns>
    public static Line3D DeserializeLine(this GeospatialValue geoValue)
    {
        // The value must not be null, because it is dereferenced at once. A cached object of
        // another geometry type is ignored.
        var cached = geoValue.Cache?.Tag as Line3D;

        if (cached != null)
        {
            return cached;
        }

        // Check the metadata for GNSS positions first
        if (geoValue.MetaDataJson != null)
        {
            try
            {
                // When the metadata looks like GNSS JSON, every position in it becomes a vertex in
                // array order.
                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    var gnssPositions = DeserializeJson<GnssPosition[]>(geoValue.MetaDataJson);

                    var gnssLine = new Line3D(gnssPositions);
                    geoValue.Cache = new GeospatialValue.GeospatialValueCache(gnssLine);

                    return gnssLine;
                }
            }
            catch (Exception ex)
            {
                // Metadata errors are only logged, and the line is then built from GeoJSON.
                Trace.TraceWarning(ex.Message);
            }
        }

        // Unlike the polygon and grid readers, parse errors here are not caught and reach the
        // caller.
        var geometry = DeserializeJson<Geometry>(geoValue.GeoJson);

        // Every coordinate of the parsed geometry becomes a vertex, whatever its geometry type,
        // with Y passed before X.
        var positions = geometry.Coordinates.Select(p => new GnssPosition(p.Y, p.X, p.Z)).ToArray();

        var line = new Line3D(positions);

        geoValue.Cache = new GeospatialValue.GeospatialValueCache(line);

        return line;
    }

    /// <summary>
    /// Deserializes the GeospatialValue to a Point.
    /// </summary>
    /// <returns>A geometric representation of <see cref="Point2D"/>.</returns>
    public static Point2D DeserializePoint(this GeospatialValue geoValue)
    {
        if (geoValue == null)
            return null;

        var cached = geoValue.Cache?.Tag as Point2D;

        if (cached != null)
        {
            return cached;
        }

        if (geoValue.MetaDataJson != null)
        {
            try
            {
                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    // For a point the metadata must hold one position object rather than an array.
                    var p = DeserializeJson<GnssPosition>(geoValue.MetaDataJson);
                    geoValue.Cache = new GeospatialValue.GeospatialValueCache(p);
                    return p;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.Message);
            }
        }

        var geoJson = geoValue.GeoJson;

        // Empty or missing GeoJSON skips parsing and goes to the bounding box fallback.
        var point = !string.IsNullOrEmpty(geoJson) ? DeserializeJson<Geometry>(geoJson) : null;

        if (point != null)
        {
            // The first coordinate of the parsed geometry is used. This result is returned without
            // being stored in the cache, so each call parses again.
            return new Point3D(point.Coordinate.X, point.Coordinate.Y, point.Coordinate.Z);
        }
        else if (geoValue.BoundingBox != null)
        {
            // Without usable GeoJSON the point is the 2D centre of the bounding box; with neither,
            // the result is null.
            return new Point2D(geoValue.BoundingBox.Center.Item1, geoValue.BoundingBox.Center.Item2);
        }

        return null;
    }

    public static Point2D DeserializePoint(this GeoSpatialTraitData traitData, int index)
    {
        // traitData must not be null and index must be valid for Values.
        return traitData.Values[index].DeserializePoint();
    }

    /// <summary>
    /// Checks the specified JSON value to see if it represents the value from a <see cref="GnssPosition"/>.
    /// </summary>
    /// <param name="jsonValue">The JSON value.</param>
    /// <returns>true if the specified JSON value has GNSS position attributes; otherwise, false.</returns>
    private static bool HasGnssPositionAttributes(string jsonValue)
    {
        // This is a case-sensitive substring test on the raw text. Example: {"Z":1.5,"FixType":2}
        // passes, while a JSON object with "Z" but none of the three GNSS property names does not.
        return jsonValue.Contains("{") &&
            jsonValue.Contains("Z") && (
            jsonValue.Contains("TimeStamp") ||
            jsonValue.Contains("FixType") ||
            jsonValue.Contains("EstimatedHorizontalError"));
    }


    public static bool HasGnssMetaData(this GeoSpatialTraitData geoData)
    {
        // Only the value in GeoValue is inspected, not the other entries in Values.
        var json = geoData?.GeoValue?.MetaDataJson;

        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var stringReader = new StringReader(json);
            using var reader = new JsonTextReader(stringReader);

            // The reader walks tokens at every depth, so a matching property inside a nested
            // object or array also counts.
            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;

                // For a known key the check reads the value token. An unknown key leaves the
                // reader in place, so the next Read moves into its value as usual. Example:
                // {"FixType":"Unknown","SatellitesInFix":0,"GeoidHeight":-2.5} returns true only
                // when GeoidHeight is reached.
                if (HasMeaningfulGnssValue(reader, reader.Value as string))
                {
                    return true;
                }
            }
        }
        catch (JsonReaderException)
        {
            // Malformed JSON: treat as no GNSS metadata rather than throwing.
        }

        return false;
    }

    private static bool HasMeaningfulGnssValue(JsonTextReader reader, string key)
    {
        // Keys are matched exactly and with case. Each check consumes exactly one token, so when
        // the value is an object or array only its start token is seen, which returns false.
        return key switch
        {
            "EstimatedHorizontalError" or "EstimatedVerticalError" => ReadIsNonNullNumber(reader),
            "FixType" => ReadIsNonDefaultFixType(reader),
            "SatellitesInFix" or "AntennaHeight" => ReadIsPositiveNumber(reader),
            "GeoidHeight" => ReadIsNonZeroNumber(reader),
            "PositionProviderName" => ReadIsNonEmptyString(reader),
            _ => false
        };
    }

    private static bool ReadIsNonNullNumber(JsonTextReader reader)
    {
        // Null, strings and booleans give false. Any numeric value, zero included, counts as
        // meaningful.
        return reader.Read()
            && reader.TokenType is JsonToken.Float or JsonToken.Integer;
    }

    private static bool ReadIsPositiveNumber(JsonTextReader reader)
    {
        if (!reader.Read())
            return false;

        // A number at or below zero is not meaningful; for example SatellitesInFix 0 or
        // AntennaHeight -1 gives false.
        return reader.TokenType switch
        {
            JsonToken.Integer => Convert.ToInt64(reader.Value) > 0,
            JsonToken.Float => Convert.ToDouble(reader.Value) > 0,
            _ => false
        };
    }

    private static bool ReadIsNonZeroNumber(JsonTextReader reader)
    {
        if (!reader.Read())
            return false;

        // Negative values count here, so a GeoidHeight of -2.5 is meaningful and only exactly zero
        // is not.
        return reader.TokenType switch
        {
            JsonToken.Integer => Convert.ToInt64(reader.Value) != 0,
            JsonToken.Float => Convert.ToDouble(reader.Value) != 0,
            _ => false
        };
    }

    private static bool ReadIsNonDefaultFixType(JsonTextReader reader)
    {
        // FixType is an enum that may be serialized as an int or as a string. Treat
        // missing values and the Unknown sentinel as "not meaningful".
        if (!reader.Read())
            return false;

        // As an integer, 0 or below is treated as unknown. As a string, any non-blank text other
        // than "Unknown" in any casing is meaningful.
        return reader.TokenType switch
        {
            JsonToken.Integer => Convert.ToInt64(reader.Value) > 0,
            JsonToken.String => !string.IsNullOrWhiteSpace(reader.Value as string)
                && !string.Equals(reader.Value as string, "Unknown", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static bool ReadIsNonEmptyString(JsonTextReader reader)
    {
        // Whitespace-only names count as empty, and a non-string value gives false.
        return reader.Read()
            && reader.TokenType == JsonToken.String
            && !string.IsNullOrWhiteSpace(reader.Value as string);
    }


    /// <summary>
    /// Returns the GNSS metadata JSON with properties whose value is <c>null</c> removed (recursively).
    /// </summary>
    /// <remarks>
    /// Malformed JSON is returned unchanged so callers can decide how to handle it.
    /// </remarks>
    public static string GetCleanGnssMetaDataJson(this GeoSpatialTraitData geoData)
    {
        var json = geoData?.GeoValue?.MetaDataJson;

        if (string.IsNullOrWhiteSpace(json))
        {
            // A null or blank input is returned as it was, not as an empty string.
            return json;
        }

        try
        {
            // Only JsonReaderException is caught, and in that case the text is returned unchanged.
            // A successful parse is always written back compact, so whitespace is removed even
            // when there were no nulls to strip.
            var token = JToken.Parse(json);
            StripNullProperties(token);
            return token.ToString(Formatting.None);
        }
        catch (JsonReaderException)
        {
            return json;
        }
    }

    /// <summary>
    /// Example: {"a":null,"b":{"c":null,"d":1},"e":[{"f":null},null]} becomes
    /// {"b":{"d":1},"e":[{},null]}. Objects emptied by this are kept, and null array items are left
    /// in place.
    /// </summary>
    private static void StripNullProperties(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                {
                    // The null properties are copied into a list first because removing them while
                    // enumerating Properties() would change the sequence being read.
                    var nulls = obj.Properties()
                        .Where(p => p.Value.Type == JTokenType.Null)
                        .ToList();

                    foreach (var nullProperty in nulls)
                    {
                        nullProperty.Remove();
                    }

                    // This runs after the removals, so recursion visits only the properties that
                    // remain.
                    foreach (var prop in obj.Properties())
                    {
                        StripNullProperties(prop.Value);
                    }
                    break;
                }
            case JArray array:
                {
                    foreach (var item in array)
                    {
                        StripNullProperties(item);
                    }
                    break;
                }
        }
    }


    private static T DeserializeJson<T>(string json) where T : class
    {
        // This is the single entry point for JSON parsing, so every reader here uses the shared
        // reader's three-dimension setting.
        return GeoJsonReader.Read<T>(json);
    }
}
