/*
 * Checks that an affine transform fitted to four ground control points of a north-up grid is
 * written as a six-line world file beside the image, with the .tif extension swapped for .tfw. It
 * also checks that the same transform maps a ground point back to its pixel. A second test expects
 * two control points to be rejected with ArgumentException.
 */
using System.Globalization;
using DorneBex.DataSync.Georeferencing;

namespace DorneBex.DataSync.Tests;

public sealed class WorldFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder; xUnit builds a new instance per test and
    /// calls Dispose afterwards, which deletes the folder recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("worldfile").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task A_world_file_is_written_from_ground_control_points()
    {
        // A north-up image of 0.001 degree pixels whose top-left corner is at 10 E, 50 N.
        var transform = AffineTransformCalculator.Calculate(
        [
            new GroundControlPoint(0, 0, 10, 50, "NW"),
            new GroundControlPoint(100, 0, 10.1, 50, "NE"),
            new GroundControlPoint(0, 100, 10, 49.9, "SW"),
            new GroundControlPoint(100, 100, 10.1, 49.9, "SE"),
        ]);

        var worldFile = await WorldFileGenerator.GenerateWorldFileAsync(Path.Combine(_folder, "map.tif"), transform);

        Assert.Equal(Path.Combine(_folder, "map.tfw"), worldFile);
        var lines = (await File.ReadAllLinesAsync(worldFile)).Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
        // Pixel width, two rotation terms, pixel height, then the ground position of pixel (0,0):
        // 0.1 degree over 100 pixels gives 0.001, and latitude falls as rows grow, hence -0.001.
        double[] expected = [0.001, 0, 0, -0.001, 10, 50];
        Assert.Equal(expected.Length, lines.Length);
        Assert.All(expected.Zip(lines), pair => Assert.Equal(pair.First, pair.Second, 9));
        // 10.05 E, 49.95 N lies halfway along both axes: (10.05 - 10) / 0.001 = 50 columns and (50
        // - 49.95) / 0.001 = 50 rows.
        Assert.Equal((50.0, 50.0), transform.InverseTransform(10.05, 49.95), new PointComparer());
    }

    [Fact]
    public void Two_control_points_are_not_enough()
    {
        Assert.Throws<ArgumentException>(() => AffineTransformCalculator.Calculate(
            [new GroundControlPoint(0, 0, 10, 50, "A"), new GroundControlPoint(1, 1, 11, 51, "B")]));
    }

    private sealed class PointComparer : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        /// <summary>
        /// A constant hash puts every pair in one bucket so that Equals, with its 1e-6 tolerance,
        /// decides; a real hash could separate values that lie within tolerance.
        /// </summary>
        public int GetHashCode((double, double) obj) => 0;
    }
}
