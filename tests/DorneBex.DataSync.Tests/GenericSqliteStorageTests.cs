/*
 * Runs plain SQLite files, built with raw SQL statements, through GenericSqliteDataStorage. One
 * test checks that large integer date values are read as milliseconds since the Unix epoch. The
 * other checks that writes made after a rolled-back transaction still reach the file. NoGeometry
 * stands in for the spatial converter and yields no geometry. Open wraps a file path in a
 * LocalStorageInfo for the test user.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// Plain SQLite files opened as projects, read and written through GenericSqliteDataStorage.
/// </summary>
public sealed class GenericSqliteStorageTests : IDisposable
{
    /// <summary>
    /// Returns no geometry values, produces no WKB, and accepts every SRID.
    /// </summary>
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

    private async Task<GenericSqliteDataStorage> Open(string path)
    {
        var storage = new GenericSqliteDataStorage(NullLogger.Instance, new NoGeometry());
        await storage.Open(new LocalStorageInfo("visits", "", "", true, path, _user.Id, "#fff", 0, _folder), _user);
        return storage;
    }

    /// <summary>
    /// Always writes to visits.sqlite, so each test calls this once. The connection is disposed
    /// before the storage opens the file.
    /// </summary>
    private string MakeFile(params string[] sql)
    {
        var path = Path.Combine(_folder, "visits.sqlite");
        using var db = new SQLite.SQLiteConnection(path);
        foreach (var statement in sql)
            db.Execute(statement);
        return path;
    }

    [Fact]
    public async Task Millisecond_dates_of_twelve_digits_are_read_as_milliseconds()
    {
        var path = MakeFile(
            "create table visits (name TEXT, seen DATETIME)",
            "insert into visits values ('a', 946684800000), ('b', 157766400000)");
        await using var storage = await Open(path);

        var seen = new List<DateTimeOffset>();
        await foreach (var record in storage.GetRecords((await storage.GetRecordTypes()).Single()))
            seen.AddRange((await record.FetchTraitData(false)).Values.OfType<DateTimeTraitData>().Select(t => t.Value));

        // Expected in row insert order.
        Assert.Equal([new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(1975, 1, 1, 0, 0, 0, TimeSpan.Zero)], seen);
    }

    [Fact]
    public async Task Writes_after_a_rolled_back_transaction_are_saved_to_the_file()
    {
        var path = MakeFile("create table visits (name TEXT)");
        await using var storage = await Open(path);
        await storage.SaveSettingAsync("unit", null, "metric");

        // The colour setting is written inside a transaction that returns Rollback, so it must not
        // persist.
        await storage.DoInTransaction(async _ =>
        {
            await storage.SaveSettingAsync("colour", null, "red");
            return TransactionCompletionBehavior.Rollback;
        }, CancellationToken.None);
        await storage.SaveSettingAsync("size", null, "large");

        using var reader = new SQLite.SQLiteConnection(path);
        // A separate connection counts rows in the entity table. The expected 2 are "unit" and
        // "size", without the rolled-back "colour".
        Assert.Equal(2, reader.ExecuteScalar<int>("select count(*) from uinta__entity"));
    }
}
