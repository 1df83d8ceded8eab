/*
 * Builds a zero-size bounding box for one point by passing its Y then X twice.
 */
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO;

public static class GisExtensions
{
    public static GeographicBoundingBox GetBounds(this NetTopologySuite.Geometries.Point point)
    => new GeographicBoundingBox(point.Coordinate.Y, point.Coordinate.X, point.Coordinate.Y, point.Coordinate.X);
}
