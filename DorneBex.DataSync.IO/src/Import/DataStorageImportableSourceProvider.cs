/*
 * Opens an existing project database file as an import source and exposes each leaf record type in
 * it as a named importable source. Create checks that the file exists, then Initialize detects the
 * database type, opens the matching storage, and DiscoverImportableSources walks every root record
 * type to collect its leaf types, caching each source together with its fields. The nested Graph
 * orders the source names so that record types referenced by another type's fields come first. The
 * opened storage is kept in SourceStorage and released by Dispose or DisposeAsync.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync.GeoPackage;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

public class DataStorageImportableSourceProvider : IImportableSourceProvider
{
    private readonly ISpatialReferenceServices _spatialServices;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Private so that instances come only from Create, which runs Initialize before returning;
    /// Sources and the source lookup are unset until then.
    /// </summary>
    private DataStorageImportableSourceProvider(FilePath filePath, ILoggerFactory loggerFactory,
        ISpatialReferenceServices spatialServices)
    {
        _spatialServices = spatialServices;
        _loggerFactory = loggerFactory;
        FilePath = filePath;
        Logger = _loggerFactory.CreateLogger<DataStorageImportableSourceProvider>();
    }

    public FilePath FilePath { get; }

    public ILogger Logger { get; }

    public IDataStorage? SourceStorage { get; private set; }

    #region IImportableSourceProvider

    public void Dispose()
    {
        // Only the three concrete storage types listed are disposed; a null SourceStorage or any
        // other IDataStorage implementation is left as is.
        switch (SourceStorage)
        {
            case DataStorage dataStorage:
                dataStorage.Dispose();
                break;
            case GeoPackageDataStorage geoPackageDataStorage:
                geoPackageDataStorage.Dispose();
                break;
            case GenericSqliteDataStorage sqliteDataStorage:
                sqliteDataStorage.Dispose();
                break;
        }
    }

    public async ValueTask DisposeAsync()
    {
        switch (SourceStorage)
        {
            case DataStorage dataStorage:
                await dataStorage.DisposeAsync().ConfigureAwait(false);
                break;
            case GeoPackageDataStorage geoPackageDataStorage:
                await geoPackageDataStorage.DisposeAsync().ConfigureAwait(false);
                break;
            case GenericSqliteDataStorage sqliteDataStorage:
                await sqliteDataStorage.DisposeAsync().ConfigureAwait(false);
                break;
        }
    }

    public string? Name => FilePath.Name;

    public IReadOnlyList<string> Sources { get; private set; }

    /// <summary>
    /// The name must be a key added during discovery; an unknown name makes the dictionary indexer
    /// throw KeyNotFoundException.
    /// </summary>
    public Task<IImportableSource> GetSource(string name)
    {
        var (source, _) = ImportableRecordTypes[name];

        return Task.FromResult<IImportableSource>(source);
    }

    public ImportOptions Options => ImportOptions.Default;

    #endregion

    #region statics and logic

    /// <summary>
    /// Fails early with ArgumentNullException or FileNotFoundException, so Initialize only runs
    /// against an existing file.
    /// </summary>
    public static async Task<DataStorageImportableSourceProvider> Create(FilePath filePath,
        ILoggerFactory loggerFactory,
        ISpatialReferenceServices spatialServices)
    {
        if (filePath == null)
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        if (!filePath.Exists)
        {
            throw new FileNotFoundException("The database file does not seem to exist",
                filePath.FullPath);
        }

        var importSource = new DataStorageImportableSourceProvider(filePath, loggerFactory, spatialServices);
        await importSource.Initialize();

        return importSource;
    }

    private async Task Initialize()
    {
        var path = new FileInfo(FilePath);
        var info = await DataStorageInspector.GetProjectDatabaseInfo(path);
        // Storage info carries the detected project id and the local user, and takes its SRID from
        // the spatial services' target SRID, which GetCoordinateSystem later reads.
        var storageInfo = new LocalStorageInfo(path.Name, string.Empty, info.DetectedProjectId, true, FilePath,
            ProjectUser.LocalUser.Id, null, null, path.DirectoryName)
        {
            Srid = _spatialServices.TargetSrid
        };

        // GeoPackage and generic SQLite files are opened with Mode "ro"; DataStorage files keep
        // the mode from the record's construction.
        if (info.DatabaseType is StorageType.GeoPackage or StorageType.GenericSqlite)
        {
            storageInfo = storageInfo with { Mode = "ro" };
        }

        IDataStorage storage;
        switch (info.DatabaseType)
        {
            case StorageType.DataStorage:
                var dataStorage = new DataStorage(Logger);
                await dataStorage.Open(storageInfo, ProjectUser.LocalUser);
                storage = dataStorage;
                break;
            case StorageType.UintaV1:
                // The old Uinta format is detected but rejected, so Create fails for such files.
                throw new NotImplementedException("Cannot import from old Uinta project format");
            case StorageType.GeoPackage:
                // Foreign formats need a converter bound to the coordinate system resolved from
                // storageInfo.Srid, looked up before the storage is built.
                var geoPackage = new GeoPackageDataStorage(Logger, new GeospatialDataConverter(_spatialServices.Directory,
                    _loggerFactory, await GetCoordinateSystem(storageInfo)));
                await geoPackage.Open(storageInfo, ProjectUser.LocalUser);
                storage = geoPackage;
                break;
            case StorageType.GenericSqlite:
                var sql = new GenericSqliteDataStorage(Logger, new GeospatialDataConverter(_spatialServices.Directory,
                    _loggerFactory, await GetCoordinateSystem(storageInfo)));
                await sql.Open(storageInfo, ProjectUser.LocalUser);
                storage = sql;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Discovery runs before SourceStorage is assigned, so SourceStorage is only set once every
        // source and its fields have been read.
        await DiscoverImportableSources(storage);

        SourceStorage = storage;
    }

    private async Task DiscoverImportableSources(IDataStorage storage)
    {
        var roots = await storage.GetRootRecordTypes();

        var sources = new Dictionary<string, (ImportableRecordTypeSource, IReadOnlyList<ImportableField>)>();

        foreach (var root in roots)
        {
            var leafRecordTypes = await storage.GetLeafRecordTypes(root);

            foreach (var child in leafRecordTypes)
            {
                var name = child.Name;
                // When two leaf types share a name, the later one is keyed by its record type id
                // instead. If that id also matches an existing key, the assignment below
                // overwrites the earlier entry.
                if (sources.ContainsKey(name))
                {
                    Logger.LogWarning(storage.ActiveDatabasePath + " already has a record type name " + child.Name);
                    Logger.LogError("Import provider contains multiple source with the same record type name");
                    name = child.Id;
                }

                // Every source shares the provider's single identifier map.
                var source = new ImportableRecordTypeSource(storage, child, _idMap, name);

                // Fields are read once here and reused by Graph to find dependencies between
                // record types.
                var fields = await source.GetFields();

                sources[name] = (source, fields);
            }
        }

        ImportableRecordTypes = sources;
        // Sources is the dependency-ordered list of descriptor names produced by the graph, not
        // the dictionary's key order.
        Sources = new Graph(sources.Values.ToList()).TopologicalSort();
    }

    internal class Graph
    {
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        public Graph(List<(ImportableRecordTypeSource, IReadOnlyList<ImportableField>)> list)
        {
            // note that one must make sure all nodes are in the graph before attempting to sort nodes
            // make sure all nodes are in the graphs by adding them before using them
            // otherwise you will miss child nodes that have no children
            foreach (var (source, fields) in list)
            {
                AddNode((source, fields));
            }
        }

        public void AddNode((ImportableRecordTypeSource, IReadOnlyList<ImportableField>) source)
        {
            var node = new Node(source);
            // Nodes are keyed by record type id; TryAdd keeps the first node when an id repeats.
            _nodes.TryAdd(node.Id, node);
        }

        /// <summary>
        /// Depth-first post-order: if type A has a field whose trait relates to type B, B is
        /// appended before A, so referenced types are listed first.
        /// </summary>
        public List<string> TopologicalSort()
        {
            var result = new List<string>();
            var visited = new HashSet<string>();

            foreach (var node in _nodes.Values)
            {
                TopologicalSortUtil(node, visited, result);
            }

            // Sorted record type ids are mapped back to each source's descriptor name.
            return result.Select(id => _nodes[id].Source.Item1.Descriptor.Name).ToList();
        }

        private void TopologicalSortUtil(Node node, HashSet<string> visited, List<string> result)
        {
            if (visited.Contains(node.Id))
            {
                return;
            }

            // Marking the node before visiting its dependencies stops the recursion on cycles;
            // nodes in a cycle end up in visit order.
            visited.Add(node.Id);

            foreach (var dependencyId in node.Dependencies)
            {
                // Related record types outside this file are ignored.
                if (!_nodes.ContainsKey(dependencyId))
                {
                    continue;
                }

                if (!visited.Contains(dependencyId))
                {
                    var dependency = _nodes[dependencyId];
                    TopologicalSortUtil(dependency, visited, result);
                }
            }

            // Added only after all of its dependencies, which gives the dependency-first order.
            result.Add(node.Id);
        }

        internal record Node
        {
            public Node((ImportableRecordTypeSource, IReadOnlyList<ImportableField>) source)
            {
                Source = source;
                // Dependencies are the related record type ids of fields whose trait has one;
                // repeats are harmless because of the visited set.
                Dependencies = source.Item2.Where(f => f.AsTrait().RelatedRecordTypeId != null)
                    .Select(f => f.AsTrait().RelatedRecordTypeId).ToList();
            }

            public (ImportableRecordTypeSource, IReadOnlyList<ImportableField>) Source { get; }

            public string Id => Source.Item1.RecordType.Id;

            public IReadOnlyList<string> Dependencies { get; }
        }
    }

    private Task<CoordinateSystem> GetCoordinateSystem(LocalStorageInfo info)
    {
        // Falls back to EPSG 4326 when no SRID is set.
        var crsCode = info.Srid ?? 4326;
        return _spatialServices.Directory.LookupCoordinateSystem(crsCode, SpatialReferenceAuthority.Epsg);
    }

    /// <summary>
    /// One map shared by all sources created in DiscoverImportableSources.
    /// </summary>
    private readonly ImportableDataStorageIdentifierMap _idMap = new ImportableDataStorageIdentifierMap();

    private Dictionary<string, (ImportableRecordTypeSource, IReadOnlyList<ImportableField>)>?
        ImportableRecordTypes { get; set; }

    #endregion
}
