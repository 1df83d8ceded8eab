using System;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Streams;

/// <summary>
/// The stream types used within the library. These are defined as strings
/// since there can be multiple instances of each stream type.
/// To ensure uniqueness, these names should be prefixed with the 
/// originating type.
/// </summary>
public static class StreamTypes
{
    /// <summary>
    /// The stream type for the raw shape data within the shapefile.
    /// </summary>
    public const string Shape = "SHAPESTREAM";

    /// <summary>
    /// The stream type for the index file of a shapefile.
    /// </summary>
    public const string Index = "INDEXSTREAM";

    /// <summary>
    /// The stream type for the projection file of a shapefile.
    /// </summary>
    public const string Projection = "PROJECTIONSTREAM";

    /// <summary>
    /// The stream type for the data (dbf) file of a shapefile.
    /// </summary>
    public const string Data = "DATASTREAM";

    /// <summary>
    /// The stream type for a single component of a shapeifle's dbf file.
    /// </summary>
    public const string DataEncoding = "DATAENCODINGSTREAM";

    /// <summary>
    /// The stream type for a shapeifle's spatial index file.
    /// </summary>
    public const string SpatialIndex = "SPATIALINDEXSTREAM";

    /// <summary>
    /// The stream type for a shapeifile's spatial index file.
    /// </summary>
    public const string SpatialIndexIndex = "SPATIALINDEXINDEXSTREAM";
}
