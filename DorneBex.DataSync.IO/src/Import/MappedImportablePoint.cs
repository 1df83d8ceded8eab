/*
 * Builds a point geometry for one import record, either from a single source field that holds a
 * whole location or from several fields holding latitude, longitude and an optional altitude.
 * GetGeometry chooses the path by source field count. One field goes through ParsePoint, which
 * accepts GNSS JSON, GeoJSON or delimited coordinate text. Several fields go through
 * ParseMultiple, which matches fields to axes by their names. Both paths call the SpatialServices
 * factory once per record, and text coordinates go through its Transform whenever it returns a
 * service.
 */
using System.Text.RegularExpressions;
using DorneBex.Core.Units;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;

namespace DorneBex.DataSync.IO.Import;

public class MappedImportablePoint : MappedImportableField
{
    /// <summary>
    /// Axis names are matched as whole tokens: the lookarounds reject a letter or digit on either
    /// side, so 'GPS_Lat' or 'Lat (deg)' match while 'Plateau' or 'Lat2' do not, because
    /// underscores and spaces count as separators.
    /// </summary>
    public static readonly Regex AltitudeRegex = new(@"(?<![a-z0-9])(alt(itude)?|elevation|height|z)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The single letters 'y' and 'n' also count, so a column named just 'N' or 'Y' is read as
    /// latitude.
    /// </summary>
    public static readonly Regex LatitudeRegex = new(@"(?<![a-z0-9])(lat(itude)?|northing|y|n)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The optional 'o' and 'g' let this accept 'lon', 'lng', 'long' and 'longitude', alongside
    /// 'x', 'e' and 'easting'.
    /// </summary>
    public static readonly Regex LongitudeRegex = new(@"(?<![a-z0-9])(lo?ng?(itude)?|easting|x|e)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// ParseMultiple tests the altitude field's name against this before UsFeetRegex, so a name
    /// like 'Alt ft US' must match both to be converted with Unit.UsFeet.
    /// </summary>
    public static readonly Regex FeetRegex = new(@"(?i)(?<![a-z0-9])(feet|ft)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    public static readonly Regex UsFeetRegex = new(@"(?i)(?<![a-z0-9])(us|usft|ftus)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The factory here returns null, so this instance never transforms coordinates.
    /// </summary>
    public MappedImportablePoint(Trait trait, params ImportableField[] sourceFields)
        : this(trait, () => null, sourceFields)
    {
    }

    /// <summary>
    /// The factory is only stored here; GetGeometry invokes it once for each record.
    /// </summary>
    public MappedImportablePoint(Trait trait, Func<ISpatialReferenceServices> spatialServices, params ImportableField[] sourceFields)
        : base(trait, sourceFields)
    {
        // Without this check, an empty list would take the multi-field path and fail later inside
        // ParseMultiple.
        if (sourceFields.Length == 0)
        {
            throw new ArgumentException("At least one source field must be provided");
        }

        SpatialServices = spatialServices;
    }

    public Func<ISpatialReferenceServices> SpatialServices { get; }

    /// <summary>
    /// Returns true when any axis pattern matches, e.g. 'Easting' or 'Elevation', so a lone
    /// 'Height' field also qualifies.
    /// </summary>
    public static bool MatchesParseableField(ImportableField field)
    {
        return LatitudeRegex.IsMatch(field.Name) || LongitudeRegex.IsMatch(field.Name) || AltitudeRegex.IsMatch(field.Name);
    }

    /// <summary>
    /// Reads text in latitude, longitude, optional altitude order and stores longitude as X and
    /// latitude as Y. Every non-null result passes through TransformAndReturn, including the early
    /// degree-minute-second returns.
    /// </summary>
    internal static Point ParseFullLocation(string value, ISpatialReferenceServices spatialServices = null)
    {
        Point point = null;
        // Commas take priority as separators, and only comma-free text is split on spaces. Each
        // token loses whitespace and degree markers at its ends, so '37.48°' becomes '37.48'.
        var values = value.Contains(",") ?
            value.Split(',').Select(t => t.Trim().Trim('°').Trim('�')).ToArray() :
            value.Split(' ').Select(t => t.Trim().Trim('°').Trim('�')).ToArray();
        // Two tokens are needed to form a point; e.g. ', ' yields two empty tokens and returns
        // null.
        if (values.Length < 2 || values.All(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // Marker characters send the text to the degree-minute-second parser first; if that fails,
        // the tokens are still tried as plain decimals.
        if (value.Contains('°') || value.Contains('�'))
        {
            // Minute or second marks are required before ParseCoordinate is tried, so '37.48°,
            // -122.14°' falls through to ParseDoubles.
            if (value.Contains("'") || value.Contains("\""))
            {
                var latitude = GnssPosition.ParseCoordinate(values[0]);
                if (latitude != null)
                {
                    var longitude = GnssPosition.ParseCoordinate(values[1]);
                    if (longitude != null)
                    {
                        if (values.Length > 2)
                        {
                            // A failed parse leaves altitude at 0, so an unreadable third token
                            // gives Z = 0 instead of a 2D point.
                            double.TryParse(values[2], out var altitude);
                            return TransformAndReturn(new Point(new CoordinateZ(longitude.Value, latitude.Value, altitude)));
                        }

                        return TransformAndReturn(new Point(new Coordinate(longitude.Value, latitude.Value)));
                    }
                }
            }

            point = ParseDoubles();
        }
        else if (FallsWithinLatitudeLongitudeRange(values))
        {
            // Could be dd.dddddddd° format
            point = ParseDoubles();
        }
        else
        {
            // Could be 37.4845588, -122.148439 format
            if (values.Length >= 2 && double.TryParse(values[1], out var longitude) && double.TryParse(values[0], out var latitude))
            {
                // Values outside ±90/±180 take the same decimal parse. For example, '500000
                // 4100000' splits on the space into latitude 500000 and longitude 4100000, giving
                // X = 4100000 and Y = 500000 before the transform.
                if (values.Length >= 3)
                {
                    if (!double.TryParse(values[2], out var altitude))
                    {
                        altitude = 0;
                    }

                    point = new Point(new CoordinateZ(longitude, latitude, altitude));
                }
                else
                {
                    point = new Point(new Coordinate(longitude, latitude));
                }
            }
        }

        return TransformAndReturn(point);

        // Shared by the marker fallback and the in-range branch. It reads token 0 as latitude and
        // token 1 as longitude, and returns null if either fails to parse.
        Point ParseDoubles()
        {
            if (values.Length >= 2 && double.TryParse(values[1], out var longitude) && double.TryParse(values[0], out var latitude))
            {
                if (values.Length >= 3)
                {
                    if (!double.TryParse(values[2], out var altitude))
                    {
                        altitude = 0;
                    }

                    return new(new CoordinateZ(longitude, latitude, altitude));
                }

                return new(new Coordinate(longitude, latitude));
            }

            return null;
        }

        // Transforms X and Y only and rebuilds the point as a CoordinateZ that keeps the old Z.
        // For a 2D input, NetTopologySuite reports Z as NaN, so the rebuilt coordinate carries
        // NaN.
        Point TransformAndReturn(Point transformPoint)
        {
            if (spatialServices != null && transformPoint != null)
            {
                var coordinate = transformPoint.Coordinate;
                var (x, y) = spatialServices.Transform(coordinate.X, coordinate.Y);
                return new(new CoordinateZ(x, y, coordinate.Z));
            }

            return transformPoint;
        }
    }

    /// <summary>
    /// Latitude must be the first token and lie in [-90, 90], and longitude the second in [-180,
    /// 180]; e.g. '95, 10' fails because 95 exceeds 90.
    /// </summary>
    private static bool FallsWithinLatitudeLongitudeRange(IReadOnlyList<string> values)
    {
        return values.Count > 1 && double.TryParse(values[0], out var latitude) && double.TryParse(values[1], out var longitude) && latitude <= 90 && latitude >= -90 && longitude <= 180 && longitude >= -180;
    }

    /// <summary>
    /// Braced text containing 'Accuracy' and 'EstimatedHorizontalError' is read as a GnssPosition,
    /// and braced text containing 'type' and 'coordinates' is read as GeoJSON. Other braced text
    /// yields null. Only unbraced text reaches ParseFullLocation and therefore the spatial service.
    /// </summary>
    private static ImportableGeometry ParsePoint(string value, ISpatialReferenceServices spatialServices)
    {
        value = value.Trim();

        Point pt = null;
        if (value.StartsWith("{") && value.EndsWith("}"))
        {
            if (value.Contains("Accuracy") && value.Contains("EstimatedHorizontalError"))
            {
                var geoPos = JsonConvert.DeserializeObject<GnssPosition>(value);
                pt = geoPos.ToPoint();
            }
            else if (value.Contains("type") && value.Contains("coordinates"))
            {
                pt = GeoJson.FromGeoJson<Point>(value);
            }
        }
        else
        {
            pt = ParseFullLocation(value, spatialServices);
        }

        if (pt != null)
        {
            // The trimmed input is kept as the source text beside the GeoJSON and bounds.
            return new ImportablePartialGeometry(GeoSpatialValueTypes.Point, GeoJson.ToGeoJson(pt), pt.GetBounds(), value);
        }

        return null;
    }

    /// <summary>
    /// Yields at most one geometry. The single-field path silently yields nothing for empty or
    /// unreadable values, while the multi-field path throws ImportException.
    /// </summary>
    public override async IAsyncEnumerable<ImportableGeometry> GetGeometry(IParsedFieldImportableRecord record)
    {
        if (SourceFields.Count == 1)
        {
            // Single field
            ImportableGeometry result = null;
            // Only the field's first string value is used.
            var value = await record.GetString(SourceFields[0]).FirstOrDefaultAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(value?.Value))
            {
                yield break;
            }

            result = ParsePoint(value.Value, SpatialServices());
            if (result != null)
            {
                yield return result;
                yield break;
            }
        }
        else
        {
            // Multiple fields
            var points = await ParseMultiple(record, SpatialServices()).ConfigureAwait(false);
            if (points != null)
            {
                yield return points;
                yield break;
            }
        }
    }

    private async Task<ImportableGeometry> ParseMultiple(IParsedFieldImportableRecord record, ISpatialReferenceServices spatialReferenceServices)
    {
        // Each axis takes the first field, in SourceFields order, whose name matches its pattern.
        var latitudeField = SourceFields.FirstOrDefault(s => LatitudeRegex.IsMatch(s.Name));
        var longitudeField = SourceFields.FirstOrDefault(s => LongitudeRegex.IsMatch(s.Name));
        var altitudeField = SourceFields.FirstOrDefault(s => AltitudeRegex.IsMatch(s.Name));

        // The looser substring tests run only when neither axis matched a pattern, and they are
        // tried in the listed order; e.g. 'PosY' ends with 'y' and becomes latitude.
        if (latitudeField == null && longitudeField == null)
        {
            latitudeField = SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("lat"))
                            ?? SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().EndsWith("y"))
                            ?? SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().StartsWith("y"));

            longitudeField = SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("lng"))
                             ?? SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("long"))
                             ?? SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().EndsWith("x"))
                             ?? SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().StartsWith("x"));

            if (latitudeField == null && longitudeField == null)
            {
                throw new ImportException("Could not find the latitude and longitude values. Ensure they are named correctly.");
            }
        }

        // if we still couldn't find the field mapped properly, but there are only 2 fields,
        // we can just assume that they're the lat/lon.
        if (latitudeField == null)
        {
            // With exactly two fields, the other field fills the missing axis; with more fields,
            // there is no safe guess and the import fails.
            if (SourceFields.Count == 2)
            {
                latitudeField = SourceFields.First(f => f != longitudeField);
            }
            else
            {
                throw new ImportException("Could not determine the latitude value");
            }
        }

        if (longitudeField == null)
        {
            // For example, fields 'PosY' and 'Value' make 'Value' the longitude.
            if (SourceFields.Count == 2)
            {
                longitudeField = SourceFields.First(f => f != latitudeField);
            }
            else
            {
                throw new ImportException("Could not determine the longitude value");
            }
        }
        
        // Latitude and longitude warnings are held back and reach Warn only after both values
        // parse, while altitude warnings go to Warn directly.
        var warnings = new List<string>();
        var latitude = await record.GetDecimal(latitudeField, warn => warnings.Add(warn)).FirstOrDefaultAsync().ConfigureAwait(false);
        var longitude = await record.GetDecimal(longitudeField, warn => warnings.Add(warn)).FirstOrDefaultAsync().ConfigureAwait(false);

        ParsedFieldValue<double> altitude = altitudeField != null ? await record.GetDecimal(altitudeField, warn => Warn(warn)).FirstOrDefaultAsync().ConfigureAwait(false) : null;

        // if they both are null, let's check if they're a single combined value
        if (latitude == null && longitude == null)
        {
            // check for a combined field
            var latitudeString = await record.GetString(latitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
            var longitudeString = await record.GetString(longitudeField).FirstOrDefaultAsync().ConfigureAwait(false);

            // combine any existing strings
            var combined = ($"{latitudeString?.SimpleTextValue}, {longitudeString?.SimpleTextValue}").Trim();
            // When neither field parses as a number, the raw texts are joined as 'lat, lon' and
            // reparsed by ParseFullLocation, which can read degree-minute-second text. If both
            // texts are missing, the join trims to ',' (length 1) and the import fails here.
            if (combined.Length < 2)
            {
                throw new ImportException($@"The latitude/longitude could not be interpreted from the values ""({latitudeString?.SimpleTextValue}, {longitudeString?.SimpleTextValue})""");
            }

            var point = ParseFullLocation(combined, spatialReferenceServices);
            if (point == null)
            {
                throw new ImportException($@"The latitude/longitude could not be interpreted from the values ""({latitudeString?.SimpleTextValue}, {longitudeString?.SimpleTextValue})""");
            }

            var geoJson = GeoJson.ToGeoJson(point);
            // This path returns a plain ImportableGeometry without the source text that the other
            // results carry.
            return new ImportableGeometry(GeoSpatialValueTypes.Point, geoJson, point.GetBounds());
        }

        // If only one of the two values parses, the import fails with the text that could not be
        // read.
        if (latitude == null)
        {
            var latitudeString = await record.GetString(latitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
            throw new ImportException(@"The latitude could not be interpreted from the value """ + latitudeString?.SimpleTextValue + @"""");
        }

        if (longitude == null)
        {
            var longitudeString = await record.GetString(longitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
            throw new ImportException(@"The longitude could not be interpreted from the value """ + longitudeString?.SimpleTextValue + @"""");
        }

        foreach (var warn in warnings)
        {
            Warn(warn);
        }

        // A missing or unreadable altitude only produces a warning, and the point is then built in
        // 2D.
        if (altitudeField != null && altitude == null)
        {
            var altitudeString = await record.GetString(altitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
            Warn(@"The altitude could not be interpreted from the value """ + altitudeString?.SimpleTextValue + @"""");
        }

        // Transform receives longitude as x and latitude as y, matching the point's axis order.
        var latitudeValue = latitude.Value;
        var longitudeValue = longitude.Value;

        // transform the coordinates, if requested
        if (spatialReferenceServices != null)
        {
            (longitudeValue, latitudeValue) = spatialReferenceServices.Transform(longitudeValue, latitudeValue);
        }

        // convert feet if we need to
        if (altitudeField != null && altitude != null && FeetRegex.IsMatch(altitudeField.Name))
        {
            // Conversion happens after the horizontal transform and depends only on the field
            // name; e.g. 'Height ft' with value 100 becomes about 30.48 metres via Unit.Feet.
            if (UsFeetRegex.IsMatch(altitudeField.Name))
            {
                altitude = altitude with { Value = UnitConverter.ConvertValue(altitude.Value, Unit.UsFeet, Unit.Meter) };
            }
            else
            {
                altitude = altitude with { Value = UnitConverter.ConvertValue(altitude.Value, Unit.Feet, Unit.Meter) };
            }
        }

        // The point has a Z value only when an altitude value exists.
        var coordinate = altitude != null ? new CoordinateZ(longitudeValue, latitudeValue, altitude.Value) : new Coordinate(longitudeValue, latitudeValue);
        var pt = new Point(coordinate);

        // The final transformed and converted values are serialized as the source text, with
        // altitude null for 2D points.
        var coordinateText = new
        {
            longitudeValue,
            latitudeValue,
            altitude = altitude?.Value
        };

        return new ImportablePartialGeometry(GeoSpatialValueTypes.Point, GeoJson.ToGeoJson(pt), pt.GetBounds(), JsonConvert.SerializeObject(coordinateText));
    }
}
