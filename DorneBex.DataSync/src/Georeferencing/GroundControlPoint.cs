namespace DorneBex.DataSync.Georeferencing;

/// <summary>
/// Represents a ground control point (GCP) linking a pixel position to geographic coordinates.
/// GCPs are the foundation of image georeferencing. The position, id and residuals stand in
/// Georeferencing.cs.
/// </summary>
public partial record GroundControlPoint
{
    /// <summary>
    /// Euclidean distance of the residual from the expected position (in degrees).
    /// </summary>
    public double ResidualDistance => Math.Sqrt(
        (this.ResidualX * this.ResidualX) + (this.ResidualY * this.ResidualY));
}
