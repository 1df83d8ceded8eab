namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;

/// <summary>
/// An enumeration representing the different shapefile geometry types.
/// </summary>
public enum ShapeGeometryType
{
    /// <summary>
    /// An empty geometry object containing no points.
    /// </summary>
    NullShape = 0,
    /// <summary>
    /// A single point
    /// </summary>
    Point = 1,
    /// <summary>
    /// A connected series of vertices
    /// </summary>
    LineString = 3,
    /// <summary>
    /// A 2D polygon
    /// </summary>
    Polygon = 5,
    /// <summary>
    /// A series of unconnected 2D points.
    /// </summary>
    MultiPoint = 8,
    /// <summary>
    /// A point including X, Y, Z, and measure (Z&lt;-&gt;M) coordinates.
    /// </summary>
    PointZM = 11,
    /// <summary>
    /// A series of connected vertices including X, Y, Z, and measure (Z&lt;-&gt;M) coordinates.
    /// </summary>
    LineStringZM = 13,
    /// <summary>
    /// A 2D polygon including X, Y, Z, and measure (Z&lt;-&gt;M) coordinates.
    /// </summary>
    PolygonZM = 15,
    /// <summary>
    /// A series of unconnected 2D points including X, Y, Z, and measure (Z&lt;-&gt;M) coordinates.
    /// </summary>
    MultiPointZM = 18,
    /// <summary>
    /// A single 2D point with a measure.
    /// </summary>
    PointM = 21,
    /// <summary>
    /// A connected series of vertices with measures.
    /// </summary>
    LineStringM = 23,
    /// <summary>
    /// A 2D polygon with measures.
    /// </summary>
    PolygonM = 25,
    /// <summary>
    /// A series of unconnected 2D points with measures.
    /// </summary>
    MultiPointM = 28,
    /// <summary>
    /// A 3D surface consisting of triangles or triangle mesh.
    /// </summary>
    MultiPatch = 31,
    /// <summary>
    /// A single point including X, Y, and Z coordinates.
    /// </summary>
    PointZ = 9,
    /// <summary>
    /// A series of connected vertices including X, Y, and Z coordinates.
    /// </summary>
    LineStringZ = 10,
    /// <summary>
    /// A 2D polygon including X, Y, and Z coordinates.
    /// </summary>
    PolygonZ = 19,
    /// <summary>
    /// A series of unconnected 2D points including X, Y, and Z coordinates.
    /// </summary>
    MultiPointZ = 20
}
