/*
 * Runs each file importer end to end through ImportHarness: a file is written into the harness
 * folder, imported, and the resulting records are read back, mostly by name. The projected sources
 * (CSV with a .prj, zipped shapefile, DXF with GEODATA, GeoPackage) carry UTM zone 33N metres, and
 * AssertAt checks that they arrive at the expected longitude and latitude. GeoJSON and KML are
 * given in plain degrees. The mapped-CSV tests go through MappedImportableSourceProvider to bind
 * chosen source fields to given traits instead of importing every column.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using SQLite;

namespace DorneBex.DataSync.IO.Tests;

/// <summary>
/// Each importer as the app runs it: ImportFactory picks it from the extension and ImportOrchestrator
/// writes what it reads into a local project.
/// </summary>
public class FileImportTests
{
    // UTM zone 33N easting/northing and the longitude/latitude they project from.
    private const double East = 500000, North = 5000000, Longitude = 15, Latitude = 45.15348;

    /// <summary>
    /// Compares the first coordinate of the stored geometry with a tolerance of 1e-4 degrees on
    /// each axis.
    /// </summary>
    private static void AssertAt(TraitDataBase geometry, double longitude, double latitude)
    {
        var coordinate = ImportHarness.FirstCoordinate(geometry);
        Assert.Equal(longitude, coordinate.X, 1e-4);
        Assert.Equal(latitude, coordinate.Y, 1e-4);
    }

    /// <summary>
    /// The callback writes the source file into the harness and returns its path. Any import error
    /// fails the test, with all error messages joined as the reason.
    /// </summary>
    private static async Task<ImportHarness> Imported(Func<ImportHarness, string> writeFile)
    {
        var harness = await ImportHarness.Create();
        var operation = await harness.Import(writeFile(harness));
        Assert.False(operation.HasErrors, string.Join("; ", operation.Messages.Errors.Select(e => e.Message)));
        return harness;
    }

    [Fact]
    public async Task Csv_with_wkt_and_a_prj_lands_reprojected_with_its_columns()
    {
        await using var harness = await Imported(h =>
        {
            // The .prj sits beside the CSV under the same base name; the Shape column's WKT points
            // are in UTM metres, and only this file states that projection.
            h.WriteFile("wells.prj", ImportHarness.Utm33NorthWkt);
            return h.WriteFile("wells.csv", $"Name,Depth,Shape\nNorth,12,POINT ({East} {North})\nSouth,30,POINT (510000 5010000)\n");
        });

        var north = await harness.RecordNamed("North");
        // Depth arrives as a number trait holding a long (12L), not as text.
        Assert.Equal(12L, ((NumberTraitData)north["Depth"]).Value);
        AssertAt(north["Shape"], Longitude, Latitude);
        Assert.Equal(2, (await harness.Records()).Count);
    }

    [Fact]
    public async Task Csv_coordinate_fields_mapped_to_a_location_become_points_and_a_bad_coordinate_is_reported()
    {
        var wells = new RecordType("Wells", 4, "#e53935");
        var name = new Trait("Name", DataType.String);
        var location = new Trait("Location", DataType.GeoSpatial) { ValueType = (int)GeoSpatialValueTypes.Point };
        // Create receives the record type and traits up front so that source fields can be mapped
        // to them.
        await using var harness = await ImportHarness.Create([wells], [name, location]);
        var path = harness.WriteFile("wells.csv", "Name,Latitude,Longitude\nNorth,45.25,10.5\nSouth,45.5,10.75\nBroken,north,10.9\n");

        var provider = await harness.Factory.GetImporter(new FilePath(path), false);
        var mapped = new MappedImportableSourceProvider(provider, harness.Storage, NullLogger.Instance);
        var source = await mapped.GetSourceMap(provider.Sources[0], wells);
        var fields = await source.GetSourceFields();
        source.MapFieldToTrait(name, fields.Single(f => f.Name == "Name"));
        // Both coordinate fields go to one Location trait, latitude first here, while the X/Y test
        // passes longitude first. Both land correctly, so the pairing is decided by the field
        // names, not by argument order.
        source.MapFieldToTrait(location, fields.Single(f => f.Name == "Latitude"), fields.Single(f => f.Name == "Longitude"));
        var operation = await (await harness.Factory.GetOrchestrator()).CreateOperation(mapped, harness.Storage, new ImportOperationOptions(ImportMode.Mapped));
        await operation.Complete();

        AssertAt((await harness.RecordNamed("South"))["Location"], 10.75, 45.5);
        // "north" is not a number, so the Broken row yields exactly one error that names its
        // record and quotes the bad text. The record is still imported, but without a Location.
        var error = Assert.Single(operation.Messages.Errors);
        Assert.Equal("Broken", error.Identifier.Record?.Name);
        Assert.Contains("\"north\"", error.Message);
        Assert.False((await harness.RecordNamed("Broken")).ContainsKey("Location"));
    }

    [Fact]
    public async Task Csv_x_and_y_suffixed_fields_mapped_to_a_location_take_x_as_longitude()
    {
        var wells = new RecordType("Wells", 4, "#e53935");
        var location = new Trait("Location", DataType.GeoSpatial) { ValueType = (int)GeoSpatialValueTypes.Point };
        await using var harness = await ImportHarness.Create([wells], [location]);
        var path = harness.WriteFile("wells.csv", "Name,PosX,PosY\nNorth,10.5,45.25\n");

        var provider = await harness.Factory.GetImporter(new FilePath(path), false);
        var mapped = new MappedImportableSourceProvider(provider, harness.Storage, NullLogger.Instance);
        var source = await mapped.GetSourceMap(provider.Sources[0], wells);
        var fields = await source.GetSourceFields();
        source.MapFieldToTrait(location, fields.Single(f => f.Name == "PosX"), fields.Single(f => f.Name == "PosY"));
        await (await (await harness.Factory.GetOrchestrator()).CreateOperation(mapped, harness.Storage, new ImportOperationOptions(ImportMode.Mapped))).Complete();

        // PosX supplies longitude 10.5 and PosY supplies latitude 45.25.
        AssertAt((await harness.Records()).Single().Data["Location"], 10.5, 45.25);
    }

    [Fact]
    public async Task GeoJson_features_land_with_their_properties_and_points()
    {
        await using var harness = await Imported(h => h.WriteFile("wells.geojson", """
            {"type":"FeatureCollection","features":[
              {"type":"Feature","properties":{"name":"North","depth":12},"geometry":{"type":"Point","coordinates":[10.5,45.25]}},
              {"type":"Feature","properties":{"name":"South","depth":30},"geometry":{"type":"Point","coordinates":[10.75,45.5]}}]}
            """));

        var south = await harness.RecordNamed("South");
        // GeoJSON property names become trait names as written, and a JSON number becomes a number
        // trait. The geometry goes into a trait named after its type, Point.
        Assert.Equal(30L, ((NumberTraitData)south["depth"]).Value);
        AssertAt(south["Point"], 10.75, 45.5);
    }

    /// <summary>
    /// One document with one folder holding two placemarks: North, with a style, ExtendedData and a
    /// point, and Fence, with a two-vertex line that starts at the same spot.
    /// </summary>
    private const string Kml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <kml xmlns="http://www.opengis.net/kml/2.2">
          <Document><name>Survey</name>
            <Style id="red"><IconStyle><color>ff0000ff</color></IconStyle></Style>
            <Folder><name>Wells</name>
              <Placemark><name>North</name><styleUrl>#red</styleUrl>
                <ExtendedData><Data name="depth"><value>12</value></Data></ExtendedData>
                <Point><coordinates>10.5,45.25</coordinates></Point></Placemark>
              <Placemark><name>Fence</name>
                <LineString><coordinates>10.5,45.25 10.75,45.5</coordinates></LineString></Placemark>
            </Folder>
          </Document>
        </kml>
        """;

    [Fact]
    public async Task Kml_placemarks_land_with_their_data_geometry_and_folder()
    {
        await using var harness = await Imported(h => h.WriteFile("survey.kml", Kml));

        // The KML folder becomes a record of its own, and each placemark links to it through a
        // Folder link trait holding its id.
        var folder = (await harness.Records()).Single(r => r.Record.Name == "Wells").Record;
        var north = await harness.RecordNamed("North");
        // Unlike the GeoJSON depth, ExtendedData values stay strings: "12".
        Assert.Equal("12", ((StringTraitData)north["depth"]).Value);
        Assert.Equal(folder.Id, ((LinkTraitData)north["Folder"]).Value);
        AssertAt(north["Point"], 10.5, 45.25);
        // The LineString goes into a Line trait; AssertAt checks only its first vertex.
        AssertAt((await harness.RecordNamed("Fence"))["Line"], 10.5, 45.25);
    }

    [Fact]
    public async Task A_kml_point_after_a_multi_point_placemark_lands_beside_it()
    {
        await using var harness = await Imported(h => h.WriteFile("pairs.kml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <kml xmlns="http://www.opengis.net/kml/2.2">
              <Document><name>Pairs</name>
                <Placemark><name>Pair</name><MultiGeometry>
                  <Point><coordinates>10.5,45.25</coordinates></Point>
                  <Point><coordinates>10.75,45.5</coordinates></Point></MultiGeometry></Placemark>
                <Placemark><name>Single</name><Point><coordinates>10.5,45.25</coordinates></Point></Placemark>
              </Document>
            </kml>
            """));

        // Single's plain point is expected under the MultiGeometry trait that the preceding Pair
        // placemark introduced.
        AssertAt((await harness.RecordNamed("Single"))["MultiGeometry"], 10.5, 45.25);
    }

    [Fact]
    public async Task Kmz_is_unpacked_and_its_kml_imported()
    {
        // The KMZ is a zip holding doc.kml.
        await using var harness = await Imported(h => h.Zip("survey.kmz", ("doc.kml", Kml)));

        // The document and its folder become records alongside the two placemarks; the names are
        // sorted for a stable comparison.
        Assert.Equal(["Fence", "North", "Survey", "Wells"], (await harness.Records()).Select(r => r.Record.Name).Order());
    }

    [Fact]
    public async Task Zipped_shapefile_set_lands_reprojected_from_its_prj()
    {
        await using var harness = await Imported(h =>
        {
            // The shapefile's files, including a projection written from the WKT, go into their
            // own folder, which is then zipped whole.
            var folder = Directory.CreateDirectory(Path.Combine(h.Folder, "shp")).FullName;
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(
            [
                new Feature(new Point(East, North), new AttributesTable { { "name", "North" }, { "depth", 12 } }),
                new Feature(new Point(510000, 5010000), new AttributesTable { { "name", "South" }, { "depth", 30 } }),
            ], Path.Combine(folder, "wells.shp"), ImportHarness.Utm33NorthWkt);
            var zip = Path.Combine(h.Folder, "wells.zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip);
            return zip;
        });

        // The record is found through its name attribute trait rather than through RecordNamed.
        var north = (await harness.Records()).Single(r => ((StringTraitData)r.Data["name"]).Value == "North").Data;
        Assert.Equal(12L, ((NumberTraitData)north["depth"]).Value);
        AssertAt(north["Point"], Longitude, Latitude);
    }

    [Fact]
    public async Task Reading_a_shapefile_style_first_leaves_its_files_closed()
    {
        await using var harness = await ImportHarness.Create();
        var path = Path.Combine(harness.Folder, "wells.shp");
        NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(
            [new Feature(new Point(East, North), new AttributesTable { { "name", "North" } })], path, ImportHarness.Utm33NorthWkt);
        var provider = await harness.Factory.GetImporter(new FilePath(path), false);

        Assert.NotNull(await (await provider.GetSource(provider.Sources[0])).GetStyle());

        // FileShare.None makes these opens throw IOException if the importer still holds either
        // file, so reaching the end of the test is itself the check.
        using var shp = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var dbf = new FileStream(Path.ChangeExtension(path, "dbf"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    [Fact]
    public async Task A_shapefile_without_a_name_column_names_its_records_by_row_number()
    {
        await using var harness = await ImportHarness.Create();
        var path = Path.Combine(harness.Folder, "wells.shp");
        NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(
            [new Feature(new Point(East, North), new AttributesTable { { "depth", 12 } })], path, ImportHarness.Utm33NorthWkt);
        var provider = await harness.Factory.GetImporter(new FilePath(path), false);
        var source = await provider.GetSource(provider.Sources[0]);

        // With no name column, each record's name field holds its row number, "1" for the only
        // feature.
        await foreach (IParsedFieldImportableRecord record in source.GetRecords())
        {
            Assert.Equal("1", Assert.Single(await record.GetString(ImportableField.NameField.Name).ToListAsync()).Value);
        }
    }

    [Fact]
    public async Task Dxf_lines_polyline_and_text_land_by_layer_reprojected_from_its_geodata()
    {
        // DXF consists of alternating group-code and value lines. HEADER gives the extents, TABLES
        // declares the Roads layer, and the GEODATA object carries the UTM 33N WKT. ENTITIES holds
        // two LINEs and an LWPOLYLINE on Roads, plus a TEXT "Bridge" on Labels.
        const string dxf = "0\nSECTION\n2\nHEADER\n9\n$EXTMIN\n10\n500000.0\n20\n5000000.0\n9\n$EXTMAX\n10\n510000.0\n20\n5010000.0\n0\nENDSEC\n"
            + "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n0\nLAYER\n2\nRoads\n62\n1\n0\nENDTAB\n0\nENDSEC\n"
            + "0\nSECTION\n2\nOBJECTS\n0\nGEODATA\n5\n1A\n301\n" + ImportHarness.Utm33NorthWkt + "\n0\nENDSEC\n"
            + "0\nSECTION\n2\nENTITIES\n"
            + "0\nLINE\n8\nRoads\n10\n500000.0\n20\n5000000.0\n11\n505000.0\n21\n5005000.0\n"
            + "0\nLINE\n8\nRoads\n10\n505000.0\n20\n5005000.0\n11\n510000.0\n21\n5010000.0\n"
            + "0\nLWPOLYLINE\n8\nRoads\n90\n3\n70\n0\n10\n500000.0\n20\n5010000.0\n10\n505000.0\n20\n5010000.0\n10\n510000.0\n20\n5005000.0\n"
            + "0\nTEXT\n8\nLabels\n10\n500000.0\n20\n5000000.0\n40\n2.5\n1\nBridge\n"
            + "0\nENDSEC\n0\nEOF\n";
        await using var harness = await Imported(h => h.WriteFile("site.dxf", dxf));

        var records = await harness.Records();
        // Shapes are named by their layer plus a running number; the text entity is named by its
        // text and keeps its layer in a Layer trait.
        Assert.Equal(["Bridge", "Roads 1", "Roads 2", "Roads 3"], records.Select(r => r.Record.Name).Order());
        Assert.Equal(3, records.Count(r => r.Record.RecordType?.Name == "Roads"));
        var bridge = await harness.RecordNamed("Bridge");
        Assert.Equal("Labels", ((StringTraitData)bridge["Layer"]).Value);
        // The text sits at 500000, 5000000 and the first line starts there, so both reproject to
        // the same longitude and latitude.
        AssertAt(bridge["Point"], Longitude, Latitude);
        AssertAt((await harness.RecordNamed("Roads 1"))["Line"], Longitude, Latitude);
    }

    [Fact]
    public async Task GeoPackage_features_land_reprojected_from_their_srs()
    {
        await using var harness = await Imported(h =>
        {
            var path = Path.Combine(h.Folder, "wells.gpkg");
            // Builds the minimal GeoPackage tables by hand. The spatial reference row carries the
            // UTM 33N WKT under id 32633, and gpkg_contents and gpkg_geometry_columns point the
            // wells table's geom column at that id.
            using var db = new SQLiteConnection(path);
            db.Execute("CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)");
            db.Execute("INSERT INTO gpkg_spatial_ref_sys VALUES ('WGS 84 / UTM zone 33N', 32633, 'EPSG', 32633, ?, '')", ImportHarness.Utm33NorthWkt);
            db.Execute("CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER)");
            db.Execute("INSERT INTO gpkg_contents (table_name, data_type, identifier, srs_id) VALUES ('wells', 'features', 'wells', 32633)");
            db.Execute("CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL)");
            db.Execute("INSERT INTO gpkg_geometry_columns VALUES ('wells', 'geom', 'POINT', 32633, 0, 0)");
            db.Execute("CREATE TABLE wells (fid INTEGER PRIMARY KEY AUTOINCREMENT, geom POINT, name TEXT, depth INTEGER)");
            foreach (var (name, x, y, depth) in new[] { ("North", East, North, 12), ("South", 510000.0, 5010000.0, 30) })
            {
                var point = new Point(x, y);
                // Each geometry is stored as GeoPackage binary: WKB wrapped in a header that
                // carries the point's envelope and srs id 32633.
                db.Execute("INSERT INTO wells (geom, name, depth) VALUES (?, ?, ?)",
                    GeoPackage.StandardGeoPackageBinary.Write(1, new WKBWriter().Write(point), point.EnvelopeInternal, 32633), name, depth);
            }

            return path;
        });

        var north = await harness.RecordNamed("North");
        Assert.Equal(12L, ((NumberTraitData)north["depth"]).Value);
        // Traits are named after the table's columns, so the geometry arrives under geom and the
        // depth column as a number.
        AssertAt(north["geom"], Longitude, Latitude);
    }

    [Fact]
    public async Task A_file_of_unknown_extension_has_no_importer()
    {
        await using var harness = await ImportHarness.Create();

        // A .txt file has no importer, and Import reports this by throwing NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => harness.Import(harness.WriteFile("notes.txt", "hello")));
    }
}
