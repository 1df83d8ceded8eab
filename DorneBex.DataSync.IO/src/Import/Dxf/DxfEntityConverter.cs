using System.Text.RegularExpressions;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;
using DorneBex.DataSync.Model.TraitValueTypes;
using Newtonsoft.Json;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Converts DXF entities to GeoJSON geometries for DataSync import.
/// </summary>
public static class DxfEntityConverter
{
    private const int CircleSegments = 36; // Number of segments for circle approximation
    private const int ArcSegments = 18; // Number of segments for arc approximation
    private const int EllipseSegments = 36; // Number of segments for ellipse approximation
    /// <summary>
    /// Three dimensions let Z be written whenever a coordinate carries it. 2D coordinates stay
    /// two-valued.
    /// </summary>
    private const int GeoJsonDimensions = 3; // GeoJSON output dimensions (3D when Z present)
    private static readonly Regex MTextBraceFormatting = new(@"\{\\[^;]*;([^}]*)}", RegexOptions.Compiled);
    private static readonly Regex MTextInlineFormatting = new(@"\\(?![PNX])[A-Za-z][^;]*;", RegexOptions.Compiled);
    private static readonly Regex MTextWhitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Shared GeoJSON serializer configured for 3D geometry to preserve Z coordinates.
    /// </summary>
    public static readonly JsonSerializer GeoJsonSerializer = NetTopologySuite.IO.GeoJsonSerializer.Create(
        new GeometryFactory(new PrecisionModel()), GeoJsonDimensions);

    /// <summary>
    /// Converts a DXF entity to a GeoJSON geometry.
    /// </summary>
    /// <param name="entity">The DXF entity to convert.</param>
    /// <returns>An <see cref="ImportableGeometry"/> or null if unsupported.</returns>
    public static ImportableGeometry? ConvertToGeometry(DxfEntity entity)
    {
        // Each case returns null or one geometry. Inserts give only their insertion point here;
        // ConvertInsertBlockGeometry expands the block contents.
        return entity switch
        {
            DxfModelPoint point => ConvertPoint(point),
            DxfLine line => ConvertLine(line),
            DxfLwPolyline lwPolyline => ConvertLwPolyline(lwPolyline),
            DxfPolyline polyline => ConvertPolyline(polyline),
            DxfArc arc => ConvertArc(arc),
            DxfEllipse ellipse => ConvertEllipse(ellipse),
            DxfCircle circle => ConvertCircle(circle),
            DxfHatch hatch => ConvertHatch(hatch),
            DxfMPolygon mpolygon => ConvertMPolygon(mpolygon),
            DxfInsert insert => ConvertInsert(insert),
            DxfMText mtext => ConvertMText(mtext),
            DxfText text => ConvertText(text),
            _ => null // Spline, Dimension, etc. - unsupported
        };
    }

    /// <summary>
    /// Gets the geometry type for a DXF entity without converting the full geometry.
    /// </summary>
    /// <param name="entity">The DXF entity.</param>
    /// <returns>The geometry type, or null if unsupported.</returns>
    public static GeoSpatialValueTypes? GetGeometryType(DxfEntity entity)
    {
        return entity switch
        {
            DxfModelPoint => GeoSpatialValueTypes.Point,
            DxfLine => GeoSpatialValueTypes.Line,
            DxfLwPolyline lwPolyline => IsLwPolylineClosed(lwPolyline) 
                ? GeoSpatialValueTypes.Polygon 
                : GeoSpatialValueTypes.Line,
            DxfPolyline polyline => IsPolylineClosed(polyline)
                ? GeoSpatialValueTypes.Polygon
                : GeoSpatialValueTypes.Line,
            DxfArc => GeoSpatialValueTypes.Line,
            DxfEllipse ellipse => IsEllipseClosed(ellipse)
                ? GeoSpatialValueTypes.Polygon
                : GeoSpatialValueTypes.Line,
            DxfCircle => GeoSpatialValueTypes.Polygon,
            DxfHatch => GeoSpatialValueTypes.Polygon,
            DxfMPolygon => GeoSpatialValueTypes.MultiGeometry,
            DxfInsert insert => GetInsertGeometryType(insert),
            DxfSpline => null, // Unsupported
            DxfMText => GeoSpatialValueTypes.Point,
            DxfText => GeoSpatialValueTypes.Point,
            _ => null
        };
    }

    /// <summary>
    /// Checks if a DXF entity type is supported for conversion.
    /// </summary>
    /// <param name="entity">The DXF entity.</param>
    /// <returns>True if supported.</returns>
    public static bool IsSupported(DxfEntity entity)
    {
        // Support is decided by the type mapping. An entity that is supported here can still
        // convert to null when it has too few points.
        return GetGeometryType(entity) != null;
    }

    /// <summary>
    /// Checks if a DXF entity is a spline (unsupported type).
    /// </summary>
    /// <param name="entity">The DXF entity.</param>
    /// <returns>True if the entity is a spline.</returns>
    public static bool IsSpline(DxfEntity entity) => entity is DxfSpline;

    /// <summary>
    /// Checks if a DXF entity is a hatch whose boundary refers to external entities.
    /// </summary>
    /// <param name="entity">The DXF entity.</param>
    /// <returns>True if the hatch has an associated or external boundary path.</returns>
    public static bool IsHatchWithExternalBoundary(DxfEntity entity)
    {
        if (entity is not DxfHatch hatch)
            return false;

        foreach (var boundaryPath in hatch.BoundaryPaths)
        {
            // Boundary handles point at other entities in the drawing, so the hatch depends on
            // geometry outside itself.
            if (boundaryPath.BoundaryHandles.Count > 0)
                return true;

            if (boundaryPath is DxfHatch.NonPolylineBoundaryPath nonPolylinePath &&
                nonPolylinePath.PathType.HasFlag(DxfHatch.BoundaryPathType.External))
                return true;
        }

        return false;
    }

    private static ImportableGeometry ConvertPoint(DxfModelPoint point)
    {
        var coordinate = CreateCoordinate(point.Location.X, point.Location.Y, point.Location.Z);
        var geometry = new Point(coordinate);
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Point);
    }

    private static ImportableGeometry ConvertLine(DxfLine line)
    {
        var coordinates = new[]
        {
            CreateCoordinate(line.P1.X, line.P1.Y, line.P1.Z),
            CreateCoordinate(line.P2.X, line.P2.Y, line.P2.Z)
        };
        var geometry = new LineString(coordinates);
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Line);
    }

    private static ImportableGeometry? ConvertLwPolyline(DxfLwPolyline lwPolyline)
    {
        // Lightweight polyline vertices are read as 2D only. Bulges are not applied, so arc
        // segments become straight chords.
        var coordinates = lwPolyline.Vertices.Select(v => new Coordinate(v.X, v.Y)).ToList();
        
        // A single vertex or none cannot form a line or ring, so it yields no geometry.
        if (coordinates.Count < 2)
            return null;

        if (IsLwPolylineClosed(lwPolyline))
        {
            // Ensure ring is closed
            if (!coordinates[0].Equals2D(coordinates[^1]))
                coordinates.Add(new Coordinate(coordinates[0].X, coordinates[0].Y));
            
            // A ring needs at least four coordinates including the closing one. For example, a
            // closed polyline with two distinct vertices reaches only three and is dropped.
            if (coordinates.Count < 4)
                return null;

            var ring = new LinearRing(coordinates.ToArray());
            var polygon = new Polygon(ring);
            return CreateImportableGeometry(polygon, GeoSpatialValueTypes.Polygon);
        }
        else
        {
            var geometry = new LineString(coordinates.ToArray());
            return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Line);
        }
    }

    private static ImportableGeometry? ConvertPolyline(DxfPolyline polyline)
    {
        var coordinates = polyline.Vertices.Select(v => 
            CreateCoordinate(v.Location.X, v.Location.Y, v.Location.Z)).ToList();
        
        if (coordinates.Count < 2)
            return null;

        if (IsPolylineClosed(polyline))
        {
            // Ensure ring is closed
            if (!coordinates[0].Equals2D(coordinates[^1]))
                coordinates.Add(CreateCoordinate(coordinates[0].X, coordinates[0].Y, coordinates[0].Z));
            
            // Same rule as for the lightweight polyline: fewer than four ring coordinates yields
            // null, not a broken polygon.
            if (coordinates.Count < 4)
                return null;

            var ring = new LinearRing(coordinates.ToArray());
            var polygon = new Polygon(ring);
            return CreateImportableGeometry(polygon, GeoSpatialValueTypes.Polygon);
        }
        else
        {
            var geometry = new LineString(coordinates.ToArray());
            return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Line);
        }
    }

    private static ImportableGeometry? ConvertCircle(DxfCircle circle)
    {
        // Approximate circle with polygon
        var coordinates = new List<Coordinate>();
        
        for (var i = 0; i <= CircleSegments; i++)
        {
            var angle = 2 * Math.PI * i / CircleSegments;
            var x = circle.Center.X + circle.Radius * Math.Cos(angle);
            var y = circle.Center.Y + circle.Radius * Math.Sin(angle);
            coordinates.Add(CreateCoordinate(x, y, circle.Center.Z)); // Include Z
        }

        // Ensure ring is closed - use X,Y from first coordinate
        coordinates[^1] = new Coordinate(coordinates[0].X, coordinates[0].Y);

        var ring = new LinearRing(coordinates.ToArray());
        var polygon = new Polygon(ring);
        return CreateImportableGeometry(polygon, GeoSpatialValueTypes.Polygon);
    }

    private static ImportableGeometry ConvertArc(DxfArc arc)
    {
        // Approximate arc as line
        var coordinates = new List<Coordinate>();
        var startAngle = arc.StartAngle * Math.PI / 180.0;
        var endAngle = arc.EndAngle * Math.PI / 180.0;
        
        // An end angle at or below the start wraps by a full turn, so the sweep always runs
        // counterclockwise. For example, 350° to 10° becomes 350° to 370°, a 20° sweep, giving
        // about 1.11° per step. Equal angles give a full circle.
        if (endAngle <= startAngle)
            endAngle += 2 * Math.PI;
        
        // The arc always gets 18 segments whatever its sweep, so 19 points for both a 5° arc and a
        // 350° arc.
        var angleStep = (endAngle - startAngle) / ArcSegments;
        
        for (var i = 0; i <= ArcSegments; i++)
        {
            var angle = startAngle + i * angleStep;
            var x = arc.Center.X + arc.Radius * Math.Cos(angle);
            var y = arc.Center.Y + arc.Radius * Math.Sin(angle);
            coordinates.Add(CreateCoordinate(x, y, arc.Center.Z)); // Include Z
        }

        var geometry = new LineString(coordinates.ToArray());
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Line);
    }

    private static bool IsLwPolylineClosed(DxfLwPolyline lwPolyline)
    {
        if (lwPolyline.IsClosed)
            return true;
        
        var coords = lwPolyline.Vertices.ToList();
        // At least three vertices are needed for this check. With two identical vertices the
        // polyline stays a line.
        if (coords.Count >= 3)
        {
            var first = coords[0];
            var last = coords[^1];
            
            // An open polyline whose first and last vertices meet within 1e-9 in X and Y is
            // treated as closed. Z is not compared.
            const double tolerance = 1e-9; // Very small epsilon for floating-point comparison
            if (Math.Abs(first.X - last.X) < tolerance && Math.Abs(first.Y - last.Y) < tolerance)
                return true;
        }
        
        return false;
    }

    private static bool IsPolylineClosed(DxfPolyline polyline)
    {
        if (polyline.IsClosed)
            return true;
        
        var coords = polyline.Vertices.ToList();
        if (coords.Count >= 3)
        {
            var first = coords[0].Location;
            var last = coords[^1].Location;
            
            const double tolerance = 1e-9; // Very small epsilon for floating-point comparison
            if (Math.Abs(first.X - last.X) < tolerance && Math.Abs(first.Y - last.Y) < tolerance)
                return true;
        }
        
        return false;
    }

    private static bool IsEllipseClosed(DxfEllipse ellipse)
    {
        const double epsilon = 0.001;
        // The ellipse is closed only when the parameter sweep is 2π within 0.001. A sweep written
        // as 0 to 2π counts; a wrapped range such as 3 to 3+2π must also match this directly.
        return Math.Abs(ellipse.EndParameter - ellipse.StartParameter - 2.0 * Math.PI) < epsilon;
    }

    private static ImportableGeometry? ConvertEllipse(DxfEllipse ellipse)
    {
        var coordinates = new List<Coordinate>();
        
        // Compute semi-major and semi-minor axes
        var semiMajor = Math.Sqrt(ellipse.MajorAxis.X * ellipse.MajorAxis.X + ellipse.MajorAxis.Y * ellipse.MajorAxis.Y);
        var semiMinor = semiMajor * ellipse.MinorAxisRatio;
        // The rotation and the semi-major length use only the X and Y of the major axis, so any Z
        // part of the axis is ignored.
        var rotationAngle = Math.Atan2(ellipse.MajorAxis.Y, ellipse.MajorAxis.X);
        
        // Determine if this is a full ellipse (closed) or partial ellipse (arc)
        var isClosed = IsEllipseClosed(ellipse);
        // A full ellipse uses 36 segments (10° of parameter each), and a partial one uses 18
        // whatever its sweep.
        var segments = isClosed ? EllipseSegments : ArcSegments;
        
        var startParam = ellipse.StartParameter;
        var endParam = ellipse.EndParameter;
        
        // Normalize parameter range
        if (endParam <= startParam)
            endParam += 2.0 * Math.PI;
        
        var paramStep = (endParam - startParam) / segments;
        
        // Generate points along the ellipse arc
        for (var i = 0; i <= segments; i++)
        {
            var param = startParam + i * paramStep;
            
            // Parametric equation for ellipse
            var x = semiMajor * Math.Cos(param);
            var y = semiMinor * Math.Sin(param);
            
            // Rotate by the ellipse's rotation angle
            var rotatedX = x * Math.Cos(rotationAngle) - y * Math.Sin(rotationAngle);
            var rotatedY = x * Math.Sin(rotationAngle) + y * Math.Cos(rotationAngle);
            
            // Translate to center
            var finalX = ellipse.Center.X + rotatedX;
            var finalY = ellipse.Center.Y + rotatedY;
            
            coordinates.Add(CreateCoordinate(finalX, finalY, ellipse.Center.Z));
        }
        
        if (isClosed)
        {
            // Ensure ring is closed
            if (!coordinates[0].Equals2D(coordinates[^1]))
                coordinates.Add(CreateCoordinate(coordinates[0].X, coordinates[0].Y, coordinates[0].Z));
            
            var ring = new LinearRing(coordinates.ToArray());
            var polygon = new Polygon(ring);
            return CreateImportableGeometry(polygon, GeoSpatialValueTypes.Polygon);
        }
        else
        {
            var geometry = new LineString(coordinates.ToArray());
            return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Line);
        }
    }

    private static ImportableGeometry? ConvertHatch(DxfHatch hatch)
    {
        // For hatch entities, use the first boundary path
        var perimeter = hatch.BoundaryPaths.FirstOrDefault();
        
        if (perimeter == null)
            return null;

        var coordinates = ExtractBoundaryPathCoordinates(perimeter);
        
        if (coordinates.Count < 3)
            return null;

        // Ensure ring is closed
        if (!coordinates[0].Equals2D(coordinates[^1]))
            coordinates.Add(new Coordinate(coordinates[0].X, coordinates[0].Y));
        
        // After closing, fewer than four coordinates would make an invalid ring, so the hatch
        // yields null.
        if (coordinates.Count < 4)
            return null;

        var ring = new LinearRing(coordinates.ToArray());
        var polygon = new Polygon(ring);
        return CreateImportableGeometry(polygon, GeoSpatialValueTypes.Polygon);
    }

    /// <summary>
    /// Converts a DxfMPolygon into one ImportableGeometry per boundary path (each path as a Polygon).
    /// </summary>
    public static IReadOnlyList<ImportableGeometry> ConvertMPolygonToList(DxfMPolygon mpolygon)
    {
        var results = new List<ImportableGeometry>();
        
        foreach (var boundaryPath in mpolygon.BoundaryPaths)
        {
            var coordinates = ExtractBoundaryPathCoordinates(boundaryPath);
            
            if (coordinates.Count < 3)
                continue;

            // Ensure ring is closed
            if (!coordinates[0].Equals2D(coordinates[^1]))
                coordinates.Add(new Coordinate(coordinates[0].X, coordinates[0].Y));
            
            if (coordinates.Count < 4)
                continue;

            var ring = new LinearRing(coordinates.ToArray());
            var polygon = new Polygon(ring);
            // Each path becomes its own Polygon result but is tagged MultiGeometry, matching
            // GetGeometryType.
            results.Add(CreateImportableGeometry(polygon, GeoSpatialValueTypes.MultiGeometry));
        }
        
        return results;
    }

    /// <summary>
    /// Converts a DxfMPolygon to a single ImportableGeometry (uses first boundary path).
    /// </summary>
    private static ImportableGeometry? ConvertMPolygon(DxfMPolygon mpolygon)
    {
        var list = ConvertMPolygonToList(mpolygon);
        // Only the first usable path is returned here. ConvertMPolygonToList gives all of them.
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Extracts boundary path coordinates from a DxfHatch.BoundaryPathBase.
    /// </summary>
    private static List<Coordinate> ExtractBoundaryPathCoordinates(DxfHatch.BoundaryPathBase boundaryPath)
    {
        var coordinates = new List<Coordinate>();
        
        switch (boundaryPath)
        {
            case DxfHatch.PolylineBoundaryPath polylinePath:
                coordinates = polylinePath.Vertices.Select(v => 
                    new Coordinate(v.Location.X, v.Location.Y)).ToList();
                break;
                
            case DxfHatch.NonPolylineBoundaryPath nonPolylinePath:
                // Extract coordinates from edges
                foreach (var edge in nonPolylinePath.Edges)
                {
                    switch (edge)
                    {
                        case DxfHatch.LineBoundaryPathEdge line:
                            // Each line edge adds both of its endpoints, so connected edges give
                            // repeated coordinates at the shared corners. Edge types other than
                            // lines add nothing.
                            coordinates.Add(new Coordinate(line.StartPoint.X, line.StartPoint.Y));
                            coordinates.Add(new Coordinate(line.EndPoint.X, line.EndPoint.Y));
                            break;
                    }
                }
                break;
        }
        
        return coordinates;
    }

    private static ImportableGeometry ConvertInsert(DxfInsert insert)
    {
        var coordinate = CreateCoordinate(insert.Location.X, insert.Location.Y, insert.Location.Z);
        var geometry = new Point(coordinate);
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Point);
    }

    /// <summary>
    /// Determines the geometry type of an Insert based on its internal entities.
    /// </summary>
    private static GeoSpatialValueTypes GetInsertGeometryType(DxfInsert insert)
    {
        // Text and attribute definitions are attribute placeholders, not shape content, so they do
        // not count toward the block's type.
        var blockEntities = insert.Entities?
            .Where(e => e is not DxfMText && e is not DxfText && e is not DxfAttributeDefinition)
            .ToList();

        if (blockEntities == null || blockEntities.Count == 0)
            return GeoSpatialValueTypes.Point;

        // A single shape entity gives the type of that entity, falling back to Point when the
        // entity itself is unsupported.
        if (blockEntities.Count == 1)
            return GetGeometryType(blockEntities[0]) ?? GeoSpatialValueTypes.Point;

        // Multi-entity block
        return GeoSpatialValueTypes.MultiGeometry;
    }

    /// <summary>
    /// Checks whether an Insert entity has internal block geometry to expand.
    /// </summary>
    public static bool InsertHasBlockGeometry(DxfInsert insert)
    {
        var blockEntities = insert.Entities?
            .Where(e => e is not DxfMText && e is not DxfText && e is not DxfAttributeDefinition)
            .ToList();
        return blockEntities != null && blockEntities.Any();
    }

    /// <summary>
    /// Converts the inner block geometry of a DxfInsert by applying its 
    /// translation, rotation, and scale factors.
    /// </summary>
    public static IReadOnlyList<ImportableGeometry> ConvertInsertBlockGeometry(DxfInsert insert)
    {
        var results = new List<ImportableGeometry>();
        var blockEntities = insert.Entities;
        
        if (blockEntities == null)
            return results;

        var angleRad = insert.Rotation * Math.PI / 180.0;
        var cosR = Math.Cos(angleRad);
        var sinR = Math.Sin(angleRad);

        // The type is worked out once for the whole insert and put on every result. With several
        // non-text entities, each line or point from the block is tagged MultiGeometry.
        var geometryType = GetInsertGeometryType(insert);

        foreach (var entity in blockEntities)
        {
            // Skip text placeholder entities (attribute placeholders)
            if (entity is DxfMText or DxfText or DxfAttributeDefinition)
                continue;

            var converted = ConvertToGeometry(entity);
            if (converted == null)
                continue;

            // Parse the GeoJSON back to an NTS geometry for coordinate transformation
            using var stringReader = new StringReader(converted.GeoJson);
            using var jsonReader = new JsonTextReader(stringReader);
            var nodaGeometry = GeoJsonSerializer.Deserialize<NetTopologySuite.Geometries.Geometry>(jsonReader);

            if (nodaGeometry == null)
                continue;

            // Apply translation, rotation, and scale to each coordinate
            var transformedGeometry = TransformBlockGeometry(
                nodaGeometry, insert.Location,
                insert.XScaleFactor, insert.YScaleFactor, insert.ZScaleFactor,
                cosR, sinR);

            results.Add(CreateImportableGeometry(transformedGeometry, geometryType));
        }

        return results;
    }

    /// <summary>
    /// Applies translation, rotation, and scale transformations to a NTS geometry.
    /// </summary>
    private static Geometry TransformBlockGeometry(
        Geometry geometry,
        DxfPoint insertLocation,
        double scaleX, double scaleY, double scaleZ,
        double cosR, double sinR)
    {
        // The factory from the parsed geometry is reused when present, so the precision model
        // stays the same.
        var factory = geometry.Factory ?? new GeometryFactory();

        switch (geometry)
        {
            case Point point:
                var transformedCoord = TransformBlockCoordinate(point.Coordinate, insertLocation, scaleX, scaleY, scaleZ, cosR, sinR);
                return factory.CreatePoint(transformedCoord);

            case LineString lineString:
                var transformedCoords = TransformBlockCoordinates(lineString.Coordinates, insertLocation, scaleX, scaleY, scaleZ, cosR, sinR);
                return factory.CreateLineString(transformedCoords);

            case Polygon polygon:
                var ringCoords = TransformBlockCoordinates(polygon.Shell.Coordinates, insertLocation, scaleX, scaleY, scaleZ, cosR, sinR);
                // The last coordinate is overwritten with the first one's X and Y. The ring then
                // closes exactly after rounding in the transform, but the closing point carries no
                // Z.
                var shell = factory.CreateLinearRing(EnsureClosed(ringCoords));
                var holes = polygon.Holes.Select(h =>
                {
                    var holeCoords = TransformBlockCoordinates(h.Coordinates, insertLocation, scaleX, scaleY, scaleZ, cosR, sinR);
                    return factory.CreateLinearRing(EnsureClosed(holeCoords));
                }).ToArray();
                return factory.CreatePolygon(shell, holes);

            // Geometry types other than these three, such as multi-geometries, are returned
            // without any transform.
            default:
                return geometry;
        }
    }

    private static Coordinate[] TransformBlockCoordinates(
        Coordinate[] coords,
        DxfPoint insertLocation,
        double scaleX, double scaleY, double scaleZ,
        double cosR, double sinR)
    {
        return coords.Select(c => TransformBlockCoordinate(c, insertLocation, scaleX, scaleY, scaleZ, cosR, sinR)).ToArray();
    }

    private static Coordinate[] EnsureClosed(Coordinate[] coords)
    {
        // With fewer than two coordinates there is no closing point to set.
        if (coords.Length < 2)
            return coords;
        var result = coords.ToArray();
        result[^1] = new Coordinate(result[0].X, result[0].Y);
        return result;
    }

    /// <summary>
    /// Applies scale and rotate transformations followed by translation to a single coordinate.
    /// </summary>
    private static Coordinate TransformBlockCoordinate(
        Coordinate coord,
        DxfPoint insertLocation,
        double scaleX, double scaleY, double scaleZ,
        double cosR, double sinR)
    {
        // Apply scale
        var scaledX = coord.X * scaleX;
        var scaledY = coord.Y * scaleY;

        // Apply rotation (about the DXF-style CCW angle from +X axis)
        var rotatedX = scaledX * cosR - scaledY * sinR;
        var rotatedY = scaledX * sinR + scaledY * cosR;

        // Apply translation
        var finalX = rotatedX + insertLocation.X;
        var finalY = rotatedY + insertLocation.Y;

        // Handle Z: scale block Z offset, add Insert elevation
        var scaledZ = double.IsFinite(coord.Z) ? coord.Z * scaleZ : 0.0;
        var finalZ = scaledZ + insertLocation.Z;

        // A Z of exactly zero is emitted as a 2D coordinate, the same as a non-finite Z. An insert
        // at elevation 0 with flat block content therefore produces plain X,Y output.
        if (!double.IsFinite(finalZ) || finalZ == 0.0)
            return new Coordinate(finalX, finalY);

        return new CoordinateZ(finalX, finalY, finalZ);
    }

    private static ImportableGeometry ConvertMText(DxfMText mtext)
    {
        var coordinate = CreateCoordinate(mtext.InsertionPoint.X, mtext.InsertionPoint.Y, mtext.InsertionPoint.Z);
        var geometry = new Point(coordinate);
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Point);
    }

    private static ImportableGeometry ConvertText(DxfText text)
    {
        var coordinate = CreateCoordinate(text.Location.X, text.Location.Y, text.Location.Z);
        var geometry = new Point(coordinate);
        return CreateImportableGeometry(geometry, GeoSpatialValueTypes.Point);
    }

    /// <summary>
    /// Extracts plain text from MText formatting codes.
    /// </summary>
    public static string GetMTextPlainText(DxfMText mtext)
    {
        var text = mtext.Text ?? "";
        
        // Remove DXF formatting instructions: {\fFonts|i0|b0|c0|p34;Text} -> Text
        text = MTextBraceFormatting.Replace(text, "$1");
        
        // Handle special characters
        text = text.Replace("\\L", "").Replace("\\l", "").Replace("\\O", "").Replace("\\o", "").Replace("\\K", "").Replace("\\k", "");
        
        // Remove direct formatting instructions (e.g., \H2.5; or \fA;)
        // Pattern: Backslash, Command Chars, Semicolon
        text = MTextInlineFormatting.Replace(text, "");
        
        // Handle line breaks - replace with space or newline
        text = text.Replace("\\P", " ");  // Paragraph break
        text = text.Replace("\\N", " ");  // New line
        text = text.Replace("\\X", "");    // Column break
        text = text.Replace("\\~", " ");   // Non-breaking space
        
        // Handle escape sequences
        text = text.Replace("\\\\", "\\")  // Escaped backslash
                   .Replace("{", "")       // Opening brace
                   .Replace("}", "");      // Closing brace
        
        // Collapse multiple whitespace into single space
        text = MTextWhitespace.Replace(text, " ").Trim();
        
        return text;
    }

    private static ImportableGeometry CreateImportableGeometry(Geometry geometry, GeoSpatialValueTypes geometryType)
    {
        string geoJson;
        using (var stringWriter = new StringWriter())
        {
            using var jsonWriter = new JsonTextWriter(stringWriter);
            GeoJsonSerializer.Serialize(jsonWriter, geometry);
            geoJson = stringWriter.ToString();
        }
        var envelope = geometry.EnvelopeInternal;
        // GeographicBoundingBox receives Y values before X values (MinY, MinX, MaxY, MaxX). The
        // envelope's X and Y are swapped into that order here, so keep it if either side changes.
        var bbox = new GeographicBoundingBox(envelope.MinY, envelope.MinX, envelope.MaxY, envelope.MaxX);
        
        return new ImportableGeometry(geometryType, geoJson, bbox);
    }

    /// <summary>
    /// Creates a coordinate, using CoordinateZ when Z is finite; otherwise falls back to 2D.
    /// </summary>
    private static Coordinate CreateCoordinate(double x, double y, double z)
    {
        // A NaN or infinite Z is dropped to a 2D coordinate, so the GeoJSON never contains a
        // non-finite number.
        if (!double.IsFinite(z))
            return new Coordinate(x, y);
        
        return new CoordinateZ(x, y, z);
    }

    /// <summary>
    /// Gets all attributes from an Insert entity.
    /// </summary>
    public static IReadOnlyList<(string Tag, string Value)> GetInsertAttributes(DxfInsert insert)
    {
        var attributes = new List<(string Tag, string Value)>();
        
        foreach (var attribute in insert.Attributes)
        {
            // Attributes with an empty tag or an empty value are left out entirely.
            if (!string.IsNullOrEmpty(attribute.AttributeTag) && !string.IsNullOrEmpty(attribute.Value))
            {
                attributes.Add((attribute.AttributeTag, attribute.Value));
            }
        }
        
        return attributes;
    }
}
