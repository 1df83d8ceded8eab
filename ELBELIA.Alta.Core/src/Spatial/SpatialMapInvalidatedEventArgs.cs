namespace ELBELIA.Alta.Spatial;

/// <summary>
/// Raised when map markers need redrawing.
/// </summary>
public class SpatialMapInvalidatedEventArgs : EventArgs
{
  /// <summary>
  /// If the change only the text of markers and not the location.
  /// </summary>
  public bool TextChangeOnly { get; set; }
}
