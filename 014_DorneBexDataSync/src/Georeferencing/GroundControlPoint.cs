namespace DorneBex.DataSync.Georeferencing;

/// <summary>
/// Represents a ground control point (GCP) linking a pixel position to geographic coordinates.
/// GCPs are the foundation of image georeferencing.
/// </summary>
public record GroundControlPoint(
    double PixelX,
    double PixelY,
    double Longitude,
    double Latitude)
{
    /// <summary>
    /// Longitude residual after fitting a transformation.
    /// </summary>
    public double ResidualX { get; init; }

    /// <summary>
    /// Latitude residual after fitting a transformation.
    /// </summary>
    public double ResidualY { get; init; }

    /// <summary>
    /// Euclidean distance of the residual from the expected position (in degrees).
    /// </summary>
    public double ResidualDistance => Math.Sqrt(
        (this.ResidualX * this.ResidualX) + (this.ResidualY * this.ResidualY));
}
