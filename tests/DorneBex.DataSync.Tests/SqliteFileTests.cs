/*
 * Opens plain SQLite and GeoPackage files, built with raw SQL, as projects through
 * GenericSqliteDataStorage and GeoPackageDataStorage. ReadRows walks every record type and record
 * and flattens each row into a "type: trait=value" string, so a whole file can be compared as one
 * list. The tests check the tables found, the values read, the spatial reference of a GeoPackage
 * feature table, and a search that combines text with a trait filter. NoGeometry returns no
 * geometry values.
 */
using DorneBex.DataSync.GeoPackage;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// Plain SQLite and GeoPackage files opened as projects: each table is a record type, each row a record.
/// </summary>
public sealed class SqliteFileTests : IDisposable
{
    private sealed class NoGeometry : IGeospatialDataConverter
    {
        public Task<GeospatialValue[]> Convert(byte[] rawValue, GeoSpatialValueTypes? valueType) => Task.FromResult(Array.Empty<GeospatialValue>());
        public bool TryConvertToWkb(GeoSpatialTraitData traitData, out byte[]? wkb) { wkb = null; return false; }
        public Task<bool> IsCoordinateSystemSupported(int srid) => Task.FromResult(true);
        public int? TargetSrid => 4326;
        public Task<CrsInfo?> GetTargetSridWkt() => Task.FromResult<CrsInfo?>(null);
    }

    private readonly string _folder = Directory.CreateTempSubdirectory("datasync").FullName;
    private readonly ProjectUser _user = new("user1", "User", "user@example.org", Role.Owner);

    public void Dispose() => Directory.Delete(_folder, true);

    private string MakeFile(string name, params string[] sql)
    {
        var path = Path.Combine(_folder, name);
        using var db = new SQLite.SQLiteConnection(path);
        foreach (var statement in sql)
            db.Execute(statement);
        return path;
    }

    /// <summary>
    /// Traits are sorted by name and multiple values are joined with "|". For example, the oak row
    /// gives "trees: height=12.5, name=oak".
    /// </summary>
    private static async Task<List<string>> ReadRows(GenericSqliteDataStorage storage)
    {
        var rows = new List<string>();
        foreach (var recordType in await storage.GetRecordTypes())
        {
            await foreach (var record in storage.GetRecords(recordType))
            {
                var values = (await record.FetchTraitData(false)).Values
                    .Select(t => $"{t.Trait.Name}={string.Join("|", ((ITraitData)t).GetValues())}");
                rows.Add($"{recordType.Name}: {string.Join(", ", values.Order())}");
            }
        }

        return rows;
    }

    [Fact]
    public async Task A_sqlite_file_opens_with_its_tables_as_record_types()
    {
        var path = MakeFile("trees.sqlite",
            "create table trees (name TEXT, height REAL)",
            "insert into trees values ('oak', 12.5), ('ash', 8)");
        await using var storage = new GenericSqliteDataStorage(NullLogger.Instance, new NoGeometry());

        await storage.Open(new LocalStorageInfo("trees", "", "", true, path, _user.Id, "#fff", 0, _folder), _user);

        // The REAL value 8 is printed as "8".
        Assert.Equal(["trees: height=12.5, name=oak", "trees: height=8, name=ash"], await ReadRows(storage));
    }

    [Fact]
    public async Task A_geopackage_opens_with_its_feature_tables_as_record_types()
    {
        // A minimal GeoPackage: the three gpkg metadata tables, and one feature table registered
        // in gpkg_contents as 'features' with SRS 4326 and a point column named geom.
        var path = MakeFile("wells.gpkg",
            "CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)",
            "INSERT INTO gpkg_spatial_ref_sys VALUES ('WGS 84', 4326, 'EPSG', 4326, 'GEOGCS[\"WGS 84\"]', '')",
            "CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME, min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER)",
            "CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL)",
            "CREATE TABLE wells (fid INTEGER PRIMARY KEY AUTOINCREMENT, geom POINT, name TEXT, depth REAL)",
            "INSERT INTO gpkg_contents (table_name, data_type, identifier, srs_id) VALUES ('wells', 'features', 'Wells', 4326)",
            "INSERT INTO gpkg_geometry_columns VALUES ('wells', 'geom', 'POINT', 4326, 0, 0)",
            "INSERT INTO wells (name, depth) VALUES ('W1', 30)");
        await using var storage = new GeoPackageDataStorage(NullLogger.Instance, new NoGeometry());

        await storage.Open(new LocalStorageInfo("wells", "", "", true, path, _user.Id, "#fff", 0, _folder), _user);

        // Contents lists the feature tables registered in gpkg_contents.
        Assert.Equal(["wells"], storage.Contents.Select(c => c.TableName));
        Assert.Equal(["wells: depth=30, fid=1, name=W1"], await ReadRows(storage));
        Assert.Equal(4326, (await storage.GetRecordTypes()).Single().MetaData?.Srid);
    }

    [Fact]
    public async Task A_search_with_text_and_a_trait_filter_finds_the_rows_matching_both()
    {
        var path = MakeFile("trees.sqlite",
            "create table trees (name TEXT, height REAL)",
            "insert into trees values ('oak', 12.5), ('ash', 8), ('elm', 20)");
        await using var storage = new GenericSqliteDataStorage(NullLogger.Instance, new NoGeometry());
        await storage.Open(new LocalStorageInfo("trees", "", "", true, path, _user.Id, "#fff", 0, _folder), _user);
        // The trait id for the filter is taken from what the storage derived from the height
        // column.
        var height = (await storage.GetRecordTypeTraits((await storage.GetRecordTypes()).Single())).Single(t => t.Trait.Name == "height");

        var found = await storage.SearchRecords(new RecordQuery
        {
            SearchString = "a",
            TraitFilters = [new TraitFilter(height.Trait.Id, 10) { Comparison = Comparison.GreaterThan, ChainLogic = LogicOperator.And }],
        });

        // "a" matches oak and ash, and height > 10 matches oak and elm. With And, only oak meets
        // both conditions.
        Assert.Equal(["oak"], found.Select(r => r.Name));
    }
}
