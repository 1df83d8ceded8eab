using NetTopologySuite.Features;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.ShapeFile.Extended.Entities;

/// <summary>
/// An interface representing a feature within a shapefile.
/// </summary>
public interface IShapefileFeature: IFeature
{
    /// <summary>
    /// The feature identifier.
    /// </summary>
    long FeatureId { get; }
}
