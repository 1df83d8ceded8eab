namespace DorneBex.Gis.Geometry;

public static class DoubleExtensions
{
    /// <summary>
    /// Degrees to radians.
    /// </summary>
    public static double ToRadians(this double degrees) => degrees * Math.PI / 180.0;
}
