namespace DorneBex.Gis.Geometry;

/// <summary>
/// Describes the origin point of a grid display.
/// </summary>
public enum GridOriginType
{
    /// <summary>
    /// The origin is the upper-left corner. This matches many desktop applications
    /// and is what we will use.
    /// </summary>
    TopLeft = 0,

    /// <summary>
    /// The origin is the bottom-left corner. The images in the Geode show this paradigm,
    /// though right-handed systems are actually in use on the Geode.
    /// </summary>
    BottomLeft = 1,
    
    /// <summary>
    /// The origin is the bottom-right corner.
    /// </summary>
    BottomRight = 2,

    /// <summary>
    /// The origin is the top-right corner.
    /// </summary>
    TopRight = 3
}
