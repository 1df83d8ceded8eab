using System.Globalization;

namespace DorneBex.DataSync.Georeferencing;

/// <summary>
/// Generates world files (.tfw, .jgw, etc.) and projection files (.prj) alongside georeferenced images.
/// </summary>
public static class WorldFileGenerator
{
    // WGS 84 geographic coordinate system (EPSG:4326).
    private const string Wgs84Wkt =
        "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563," +
        "AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0," +
        "AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433," +
        "AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]";

    /// <summary>
    /// Writes a world file for the specified image. The world file extension is derived from
    /// the image's file extension (e.g. .tif → .tfw, .jpg → .jgw).
    /// This does NOT modify the image file itself.
    /// </summary>
    /// <param name="imageFilePath">Path to the image file.</param>
    /// <param name="transform">Affine transformation parameters to write.</param>
    /// <returns>The path of the written world file.</returns>
    public static async Task<string> GenerateWorldFileAsync(string imageFilePath, AffineTransformParameters transform)
    {
        // Only the image extension selects the world-file suffix; unknown extensions fall back to
        // .wld.
        string worldFileExtension = GetWorldFileExtension(Path.GetExtension(imageFilePath));
        // The world file sits next to the image with the same base name, and an existing file is
        // overwritten.
        string worldFilePath = Path.ChangeExtension(imageFilePath, worldFileExtension);

        // World file format (6 lines):
        //   Line 1: A (pixel size in X)
        //   Line 2: D (rotation about Y axis)
        //   Line 3: B (rotation about X axis)
        //   Line 4: E (pixel size in Y, negative for north-up)
        //   Line 5: X-coordinate of the center of the upper-left pixel (C)
        //   Line 6: Y-coordinate of the center of the upper-left pixel (F)
        string[] lines =
        [
            FormatDouble(transform.B),           // A: width of pixel (x-scale)
            FormatDouble(transform.E),           // D: rotation about y-axis
            FormatDouble(transform.C),           // B: rotation about x-axis
            FormatDouble(transform.F),           // E: height of pixel (y-scale, negative)
            FormatDouble(transform.A),           // C: x coordinate of upper-left pixel center
            FormatDouble(transform.D),           // F: y coordinate of upper-left pixel center
        ];

        // Line order differs from the record's parameter names: the world-file convention is
        // x-scale, y-skew, x-skew, y-scale, then the origin, hence B, E, C, F, A, D.
        await File.WriteAllLinesAsync(worldFilePath, lines).ConfigureAwait(false);
        return worldFilePath;
    }

    /// <summary>
    /// Writes a .prj projection file adjacent to the image in WGS 84 (EPSG:4326).
    /// </summary>
    /// <param name="imageFilePath">Path to the image file.</param>
    /// <returns>The path of the written .prj file.</returns>
    public static async Task<string> GeneratePrjFileAsync(string imageFilePath)
    {
        string prjFilePath = Path.ChangeExtension(imageFilePath, ".prj");
        // The projection is always WGS 84, so the transform coefficients must be in degrees of
        // longitude and latitude.
        await File.WriteAllTextAsync(prjFilePath, Wgs84Wkt).ConfigureAwait(false);
        return prjFilePath;
    }

    /// <summary>
    /// Writes both a world file and a .prj file adjacent to the image.
    /// </summary>
    /// <param name="imageFilePath">Path to the image file.</param>
    /// <param name="transform">Affine transformation parameters to write.</param>
    /// <returns>A tuple of the (worldFilePath, prjFilePath) pair that was written.</returns>
    public static async Task<(string WorldFilePath, string ProjectionFilePath)> GenerateGeoreferencingFilesAsync(
        string imageFilePath,
        AffineTransformParameters transform)
    {
        // Files are written one after the other; if the .prj write fails, the world file already
        // exists on disk.
        string worldFile = await GenerateWorldFileAsync(imageFilePath, transform).ConfigureAwait(false);
        string prjFile = await GeneratePrjFileAsync(imageFilePath).ConfigureAwait(false);
        return (worldFile, prjFile);
    }

    /// <summary>
    /// Returns the standard world-file extension for a given image extension.
    /// </summary>
    public static string GetWorldFileExtension(string imageExtension)
    {
        // Case and a leading dot are ignored, so ".TIF", "tif" and ".tiff" all map to .tfw.
        string extension = imageExtension.TrimStart('.').ToLowerInvariant();
        return extension switch
        {
            "tif" or "tiff" => ".tfw",
            "jpg" or "jpeg" => ".jgw",
            "png" => ".pgw",
            "bmp" => ".bpw",
            "gif" => ".gfw",
            "jp2" => ".j2w",
            "sid" => ".sdw",
            "ecw" => ".eww",
            _ => ".wld",
        };
    }

    /// <summary>
    /// Detects if a file has a world-file extension (.tfw, .jgw, .pgw, etc.).
    /// </summary>
    public static bool IsWorldFileExtension(string extension) =>
        extension.TrimStart('.').ToLowerInvariant() is
            "tfw" or "jgw" or "j2w" or "pgw" or "bpw" or "gfw" or "sdw" or "eww" or "wld";

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', and G15 keeps enough digits for sub-metre
    /// pixel sizes in degrees.
    /// </summary>
    private static string FormatDouble(double value) =>
        value.ToString("G15", CultureInfo.InvariantCulture);
}
