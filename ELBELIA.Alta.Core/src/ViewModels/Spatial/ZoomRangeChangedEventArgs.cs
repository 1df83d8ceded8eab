namespace ELBELIA.Alta.ViewModels.Spatial;

/// <summary>
/// Event argument for when the range that the map can zoom to has changed
/// </summary>
public class ZoomRangeChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ZoomRangeChangedEventArgs"/> class.
    /// </summary>
    /// <param name="oldMin">
    /// The previous minimum zoom.
    /// </param>
    /// <param name="newMin">
    /// The new minimum zoom.
    /// </param>
    /// <param name="oldMax">
    /// The previous maximim zoom.
    /// </param>
    /// <param name="newMax">
    /// The new maximum zoom.
    /// </param>
    public ZoomRangeChangedEventArgs(double oldMin, double newMin, double oldMax, double newMax)
    {
        // Values are stored as given; nothing checks that the minimum is at or below the maximum.
        OldMin = oldMin;
        NewMin = newMin;
        OldMax = oldMax;
        NewMax = newMax;
    }

    /// <summary>
    /// Gets or sets the new maximum zoom scale
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double NewMax { get; set; }

    /// <summary>
    /// Gets or sets the new minimum zoom scale
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double NewMin { get; set; }

    /// <summary>
    /// Gets or sets the previous maximum zoom scale
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double OldMax { get; set; }

    /// <summary>
    /// Gets or sets the previous minimum zoom scale
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double OldMin { get; set; }
}
