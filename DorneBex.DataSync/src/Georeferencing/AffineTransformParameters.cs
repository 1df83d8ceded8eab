namespace DorneBex.DataSync.Georeferencing;

/// <summary>
/// Represents a 6-parameter affine transformation that maps pixel coordinates to geographic coordinates.
/// The transformation equations are:
///   Longitude = A + B * pixelX + C * pixelY
///   Latitude  = D + E * pixelX + F * pixelY
/// A to F are the coefficients Georeferencing.cs names X0, CrowLon, XwidthLon, Y0, Ycolumn and
/// YwidthLat; the fit, transforms and control points stand there.
/// </summary>
public partial record AffineTransformParameters
{
    public double A => X0;
    public double B => CrowLon;
    public double C => XwidthLon;
    public double D => Y0;
    public double E => Ycolumn;
    public double F => YwidthLat;

    /// <summary>
    /// Approximate rotation angle (degrees) derived from the linear coefficients.
    /// </summary>
    public double RotationDegrees
    {
        get
        {
            // Angle of the column axis; for a north-up image with no rotation E is 0, so this is 0
            // when B is positive.
            double angleA = Math.Atan2(this.E, this.B) * (180 / Math.PI);
            // Angle of the row axis, with C and F negated so a negative F (rows growing downward)
            // also gives 0 for an unrotated image.
            double angleB = Math.Atan2(-this.C, -this.F) * (180 / Math.PI);
            // Takes the larger of the two magnitudes, so a skewed fit reports its worst axis and
            // the sign of the rotation is lost.
            return Math.Max(Math.Abs(angleA), Math.Abs(angleB));
        }
    }

    /// <summary>
    /// Transforms a pixel coordinate to a geographic coordinate using this affine transformation.
    /// </summary>
    /// <param name="pixelX">X pixel coordinate (column).</param>
    /// <param name="pixelY">Y pixel coordinate (row, descending downward).</param>
    /// <returns>A tuple of (longitude, latitude).</returns>
    public (double Longitude, double Latitude) Transform(double pixelX, double pixelY)
    {
        double longitude = this.A + (this.B * pixelX) + (this.C * pixelY);
        double latitude = this.D + (this.E * pixelX) + (this.F * pixelY);
        return (longitude, latitude);
    }

    /// <summary>
    /// Inverse-transforms a geographic coordinate back to pixel coordinates.
    /// </summary>
    /// <param name="longitude">Geographic longitude in degrees.</param>
    /// <param name="latitude">Geographic latitude in degrees.</param>
    /// <returns>A tuple of (pixelX, pixelY).</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the transformation is singular (determinant near zero).
    /// </exception>
    public (double PixelX, double PixelY) InverseTransform(double longitude, double latitude)
    {
        // Determinant of the 2x2 linear part [B C; E F]; zero means pixel axes collapse onto one
        // line.
        double determinant = (this.B * this.F) - (this.C * this.E);
        // Sum of squared coefficients, used to make the singularity test relative: degree-sized
        // pixels near 1e-5 have a determinant near 1e-10, which an absolute epsilon would
        // misjudge.
        double scale = (this.B * this.B) + (this.C * this.C) + (this.E * this.E) + (this.F * this.F);

        // An all-zero matrix has scale 0, and 1e-12 * 0 would let the relative test pass, so it is
        // rejected explicitly.
        if (scale == 0 || Math.Abs(determinant) < 1e-12 * scale)
        {
            throw new InvalidOperationException(
                "Affine transformation is singular and cannot be inverted.");
        }

        double deltaLongitude = longitude - this.A;
        double deltaLatitude = latitude - this.D;

        // Cramer's rule on the offset from the origin (A, D); for B=0.001, F=-0.001, C=E=0,
        // longitude A+0.5 gives pixelX 500.
        double pixelX = ((this.F * deltaLongitude) - (this.C * deltaLatitude)) / determinant;
        double pixelY = ((-this.E * deltaLongitude) + (this.B * deltaLatitude)) / determinant;

        return (pixelX, pixelY);
    }
}
