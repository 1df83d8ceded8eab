namespace ELBELIA.Alta.ViewModels.Spatial;

/// <summary>
/// Event Argument for when the map zoom is changed
/// </summary>
public class ZoomChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the current zoom of the map.
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double CurrentZoom { get; set; }

    /// <summary>
    /// Was zoom changed from Extent
    /// </summary>
    public bool FromExtent { get; set; }

    /// <summary>
    /// Gets or sets the maximum zoom of the map.
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double MaxZoom { get; set; }

    /// <summary>
    /// Gets or sets the previous zoom of the map.
    /// </summary>
    /// <remarks>
    /// In grid mode the scale is the grid spacing in meters. In raster mode it is the actual map scale value.
    /// </remarks>
    public double PreviousZoom { get; set; }

    /// <summary>
    /// Was zoom changed to Extent
    /// </summary>
    public bool ToExtent { get; set; }

    /// <summary>
    /// Was zoom changed to in
    /// </summary>
    public bool ZoomingIn { get; set; }

    /// <summary>
    /// Was zoom changed to out
    /// </summary>
    public bool ZoomingOut { get; set; }
}
