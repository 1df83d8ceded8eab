/*
 * Builds a throwaway import environment for tests. It makes a temp folder, a spatial reference
 * directory with UTM zone 33N registered over an empty cache, services targeting WGS 84, and a
 * local project created from a template of the given record types and traits. Tests write or zip
 * input files into the folder, run Import, and read the result back through Records or
 * RecordNamed. TestImportFactory replaces the interactive coordinate-system resolver with one that
 * parses .prj WKT directly. DisposeAsync closes the storage and then removes the folder.
 */
using System.IO.Compression;
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using ProjNet.CoordinateSystems;
using Record = DorneBex.DataSync.Model.Record;

namespace DorneBex.DataSync.IO.Tests;

/// <summary>
/// A temporary folder, an empty local project to import into, and the spatial services of the
/// app (target WGS 84), with the UTM zone the tests use registered so no lookup leaves the machine.
/// </summary>
public sealed class ImportHarness : IAsyncDisposable
{
    /// <summary>
    /// Its final AUTHORITY code, 32633, matches the SRID that Create registers this definition
    /// under.
    /// </summary>
    public const string Utm33NorthWkt = "PROJCS[\"WGS 84 / UTM zone 33N\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",15],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH],AUTHORITY[\"EPSG\",\"32633\"]]";

    /// <summary>
    /// Created empty here, and filled by the Create call in the static Create method before the
    /// harness is returned.
    /// </summary>
    private readonly SynchronizableDataStorage _storage = new(NullLogger.Instance);

    private ImportHarness(string folder, SpatialReferenceServices spatialServices)
    {
        Folder = folder;
        SpatialServices = spatialServices;
        Factory = new TestImportFactory(spatialServices);
    }

    public string Folder { get; }

    public SpatialReferenceServices SpatialServices { get; }

    public TestImportFactory Factory { get; }

    public IDataStorage Storage => _storage;

    /// <summary>
    /// Null arguments give a project with no record types or traits.
    /// </summary>
    public static async Task<ImportHarness> Create(RecordType[]? recordTypes = null, Trait[]? traits = null)
    {
        var folder = Directory.CreateTempSubdirectory("dataimport").FullName;
        var directory = new SpatialReferenceDirectory(new NoCoordinateSystemsCache(), NullLogger<SpatialReferenceDirectory>.Instance);
        // Registering 32633 here lets that SRID resolve from the directory even though the cache
        // behind it always returns nothing.
        directory.RegisterCoordinateSystem(32633, new CoordinateSystemFactory().CreateFromWkt(Utm33NorthWkt));
        var services = new SpatialReferenceServices(directory, NullLogger.Instance);
        // Sets WGS 84 as the target before any import, so imported geometry is expressed in
        // longitude and latitude.
        await services.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84Srid);

        var harness = new ImportHarness(folder, services);
        var user = new ProjectUser("user1", "User", "user@example.org", Role.Owner);
        var info = new LocalStorageInfo("Imports", "", "p1", true, Path.Combine(folder, "imports.db"), user.Id, "#ffffff", 1, folder);
        recordTypes ??= [];
        traits ??= [];
        // Links every record type with every trait. For example, two record types and three traits
        // give six RecordTypeTrait entries.
        var template = new ProjectTemplate(new TemplateInfo("Imports", 1, "#ffffff"), [.. recordTypes], [.. traits],
            [.. recordTypes.SelectMany(r => traits.Select(t => new RecordTypeTrait(r, t)))]);
        await harness._storage.Create(info, user, template);
        return harness;
    }

    public string WriteFile(string name, string content)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Picks the importer for the file and runs a new-form import into the project.
    /// </summary>
    public async Task<ImportOperation> Import(string path)
    {
        // The true argument and the ImportMode.Create option are passed as they stand. The
        // returned operation has already been completed.
        var provider = await Factory.GetImporter(new FilePath(path), true);
        var orchestrator = await Factory.GetOrchestrator();
        var operation = await orchestrator.CreateOperation(provider, Storage, new ImportOperationOptions(ImportMode.Create));
        // Awaiting Complete before returning means records are in storage when the test reads
        // them.
        await operation.Complete();
        return operation;
    }

    /// <summary>
    /// Writes files into the folder and zips them into <paramref name="zipName"/>.
    /// </summary>
    public string Zip(string zipName, params (string Name, string Content)[] files)
    {
        var path = Path.Combine(Folder, zipName);
        // Disposing the archive when the method returns finishes writing the zip file.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            // Each writer is disposed before the next entry is created. In create mode, an archive
            // allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    /// <summary>
    /// Every record in the project with its trait values by trait name.
    /// </summary>
    public async Task<IReadOnlyList<(Record Record, IReadOnlyDictionary<string, TraitDataBase> Data)>> Records()
    {
        var records = await Storage.SearchRecords(new RecordQuery());
        var result = new List<(Record, IReadOnlyDictionary<string, TraitDataBase>)>();
        foreach (var record in records)
        {
            var data = await record.FetchTraitData();
            // Keys on trait name. ToDictionary throws if two traits of one record share a name.
            result.Add((record, data.ToDictionary(d => d.Key.Trait.Name!, d => d.Value)));
        }

        return result;
    }

    /// <summary>
    /// The record of that name, failing the test when it is missing.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, TraitDataBase>> RecordNamed(string name) =>
        (await Records()).Single(r => r.Record.Name == name).Data;

    /// <summary>
    /// The first coordinate (x = longitude, y = latitude) of a geospatial value.
    /// </summary>
    public static Coordinate FirstCoordinate(TraitDataBase data) =>
        new GeoJsonReader().Read<Geometry>(((GeoSpatialTraitData)data).GeoValue.GeoJson).Coordinates[0];

    public async ValueTask DisposeAsync()
    {
        // Storage is disposed first, so the project database inside the folder is closed before
        // the recursive delete.
        await _storage.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}

public sealed class TestImportFactory(ISpatialReferenceServices spatialServices)
    : ImportFactory(new DataObjectImporterFactory(), spatialServices, NullLoggerFactory.Instance)
{
    /// <summary>
    /// Passes the resolver from CreateCoordinateSystemResolver, so shapefile imports use
    /// WktResolver.
    /// </summary>
    protected override Task<ShapeFileImportableSource> CreateShapefileImportableSource(FilePath filePath, ILoggerFactory loggerFactory) =>
        ShapeFileImportableSource.Create(filePath, CreateCoordinateSystemResolver(loggerFactory), SpatialReferenceServices, loggerFactory.CreateLogger<ShapeFileImportableSource>());

    protected override ICoordinateSystemResolver CreateCoordinateSystemResolver(ILoggerFactory loggerFactory) => new WktResolver();

    /// <summary>
    /// Takes the .prj text as it stands; there is no user to ask.
    /// </summary>
    private sealed class WktResolver : ICoordinateSystemResolver
    {
        /// <summary>
        /// No WKT gives no coordinate system. Otherwise the text is parsed as given.
        /// </summary>
        public Task<CoordinateSystem?> GetCoordinateSystem(string? projectionWkt = null) =>
            Task.FromResult(projectionWkt is null ? null : (CoordinateSystem?)new CoordinateSystemFactory().CreateFromWkt(projectionWkt));
    }
}

/// <summary>
/// A local coordinate system store with nothing in it.
/// </summary>
internal sealed class NoCoordinateSystemsCache : ICoordinateSystemsCache
{
    /// <summary>
    /// Every member stores nothing and finds nothing, so any SRID must come from what the directory
    /// registered.
    /// </summary>
    public Task Add(IInfo coordinateSystem, int srid) => Task.CompletedTask;
    public Task Close() => Task.CompletedTask;
    public Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit = 10) => Task.FromResult(Enumerable.Empty<IRecentSridInfo>());
    public Task<CoordinateSystem?> Lookup(long srid, bool markAsRecent = false) => Task.FromResult<CoordinateSystem?>(null);
    public Task<IEnumerable<CoordinateSystem>?> Search(string text) => Task.FromResult<IEnumerable<CoordinateSystem>?>([]);
    public Task<IEnumerable<CoordinateSystem>?> Search(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false) => Search(text);
    public Task<IReadOnlyList<CoordinateSystemMatch>?> SearchMatches(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<CoordinateSystemMatch>?>([]);
    public Task UpdateRecent(IRecentSridInfo recentlyUsed) => Task.CompletedTask;
    public Task<CrsAreaOfUse?> GetAreaOfUse(long srid) => Task.FromResult<CrsAreaOfUse?>(null);
    public CrsDatumShiftParameters? GetDatumShift(long srid) => null;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
