/*
 * Tests ShpMapImporter against shapefiles written on the fly with NetTopologySuite. WritePlots
 * builds four rectangular plot polygons with range, row and entry attributes plus any extra
 * columns. CreateMap makes an empty local map to import into. The tests check size extraction and
 * identifier import, lower-casing of field names under a Turkish culture, and rejection of an
 * unknown unit.
 */
using System.Globalization;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;

namespace ELBELIA.Alta.Storage.DataSync.Tests;

/// <summary>
/// A shapefile of plots imported into a DataSync map.
/// </summary>
public sealed class ShpMapImporterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("shp").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes two ranges of two rows of plots, 1.5 m wide and 3 m long in WGS84, each with an entry
    /// number.
    /// </summary>
    private FilePath WritePlots(params (string Name, object Value)[] extra)
    {
        // Sizes are in degrees. The alley is a gap only between ranges.
        const double width = 0.00002, length = 0.00003, alley = 0.00001;
        var factory = new GeometryFactory();
        var features = new List<IFeature>();
        for (var range = 1; range <= 2; range++)
        for (var row = 1; row <= 2; row++)
        {
            // Rows step along x by the plot width with no gap; ranges step along y by length plus
            // alley. Range 2, row 2 therefore starts at x = −92.99998, y = 42.00004.
            double x = -93 + (row - 1) * width, y = 42 + (range - 1) * (length + alley);
            // The ring closes by repeating its first point.
            var plot = factory.CreatePolygon([new(x, y), new(x, y + length), new(x + width, y + length), new(x + width, y), new(x, y)]);
            // The entry joins range and row, so range 2, row 1 gives "E21", which a later test
            // checks.
            var attributes = new AttributesTable { { "range", range }, { "row", row }, { "entry", $"E{range}{row}" } };
            // Each extra column is added to every plot.
            foreach (var (name, value) in extra) attributes.Add(name, value);
            features.Add(new Feature(plot, attributes));
        }

        var path = Path.Combine(_folder, "plots.shp");
        // The shapefile is written with the WGS84 WKT as its coordinate system.
        NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(features, path, GeographicCoordinateSystem.WGS84.WKT);
        return new FilePath(path);
    }

    private async Task<GeoMapStorage> CreateMap()
    {
        var user = ProjectUser.LocalUser;
        // Unlike CloudMap, this storage info passes no backend URI and uses the local user.
        var info = new LocalStorageInfo("Field", string.Empty, "p-field", true, Path.Combine(_folder, "Field.hmdb"), user.Id, "#888B8D", 249, "/");
        return await GeoMapStorage.CreateLocal(info, user, Tokens.Instance, NullLoggerFactory.Instance);
    }

    [Fact]
    public async Task A_shapefile_of_plots_becomes_a_field_region_with_identifier_data()
    {
        var shapefile = WritePlots();
        var importer = new ShpMapImporter(NullLogger<ShpMapImporter>.Instance);
        using var map = await CreateMap();

        // ExtractMapInfo only reads the file; Import fills the map. Two ranges of two rows give
        // MapSize(2, 2).
        var mapInfo = await importer.ExtractMapInfo(shapefile, string.Empty, "Field", CancellationToken.None);
        await importer.Import(shapefile, string.Empty, map, new NoOpProgressNotifier(), CancellationToken.None);

        Assert.Equal(new MapSize(2, 2), mapInfo.MapSize);
        var region = Assert.Single(await map.GetFieldRegions());
        Assert.True(region.ContainsPlot(2, 2));
        Assert.Contains(await map.GetAllIdentifiers(), identifier => identifier.Name == "entry");
        Assert.Equal("E21", (await map.GetIdentifierData(new IdentifierDataKey("entry", new PlotKey(2, 1))))?.Value);
    }

    [Fact]
    public async Task Upper_case_field_names_keep_their_letters_under_a_turkish_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under tr-TR, culture-sensitive lower-casing turns "I" into a dotless ı. So "LINE_ID" can
        // only become "line_id" if the importer maps case independently of culture.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            var shapefile = WritePlots(("LINE_ID", "L1"));
            using var map = await CreateMap();
            await new ShpMapImporter(NullLogger<ShpMapImporter>.Instance).Import(shapefile, string.Empty, map, new NoOpProgressNotifier(), CancellationToken.None);

            Assert.Contains(await map.GetAllIdentifiers(), identifier => identifier.Name == "line_id");
        }
        finally
        {
            // Restoring the culture in finally keeps it from leaking into later tests even when an
            // assertion fails.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task An_unknown_unit_of_measure_stops_the_import()
    {
        // Gives plot length, width and a unit that is not recognised. The import must fail with a
        // message naming that unit.
        var shapefile = WritePlots(("plot_len", 3.0), ("plot_wid", 1.5), ("uom", "furlong"));
        var importer = new ShpMapImporter(NullLogger<ShpMapImporter>.Instance);
        using var map = await CreateMap();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => importer.Import(shapefile, string.Empty, map, new NoOpProgressNotifier(), CancellationToken.None));
        Assert.Contains("furlong", error.Message);
    }
}
