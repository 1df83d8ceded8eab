namespace DorneBex.Gis.Geometry;

/// <summary>
/// Xy is zero and is the default; the order is not the order of the coordinate count.
/// </summary>
public enum GeometryDimension
{
    /// <summary>
    /// 2-dimensional X, Y geometry
    /// </summary>
    Xy,
    
    /// <summary>
    /// 3-dimensional X, Y, Z geometry
    /// </summary>
    Xyz,
    
    /// <summary>
    /// 3-dimensional X, Y, M geometry (M = measurement)
    /// </summary>
    Xym,
    
    /// <summary>
    /// 4-dimensional X, Y, Z, M geometry
    /// </summary>
    Xyzm
}
