/*
 * Picks an importer for a file by its extension and returns a provider of importable sources; it
 * also supplies an orchestrator built from the shared data-object importer factory. GetImporter
 * first resets the shared spatial services' source SRID to their target system, or to WGS 84 when
 * no target is set. It then delegates to CreateImporter, which tests extensions in a fixed order
 * and throws NotSupportedException when none match. Zip archives receive this factory itself, and
 * subclasses supply the shapefile source and the coordinate system resolver.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.IO.Import.Dxf;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO;

public abstract class ImportFactory : IImportFactory
{
    private readonly IDataObjectImporterFactory _dataObjectImporterFactory;
    private readonly ILoggerFactory _loggerFactory;

    public ISpatialReferenceServices SpatialReferenceServices { get; }

    protected ImportFactory(IDataObjectImporterFactory dataObjectImporterFactory,
        ISpatialReferenceServices spatialReferenceServices,
        ILoggerFactory loggerFactory)
    {
        SpatialReferenceServices = spatialReferenceServices ?? throw new ArgumentNullException(nameof(spatialReferenceServices));


        _dataObjectImporterFactory = dataObjectImporterFactory ?? throw new ArgumentNullException(nameof(dataObjectImporterFactory));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public Task<IImportableSourceProvider> GetImporter(FilePath filePath, bool isAutoImport)
    {
        // SpatialReferenceServices is one instance held for the factory's lifetime. Resetting its
        // source SRID here stops a source CRS set by an earlier import from carrying into this
        // one.
        SpatialReferenceServices.UpdateSourceSrid(SpatialReferenceServices.ToSystem ?? SpatialReferenceDirectory.Wgs84);
        
        return CreateImporter(filePath, isAutoImport);
    }

    internal async Task<IImportableSourceProvider> CreateImporter(FilePath filePath, bool isAutoImport)
    {
        // Clears the static reserved-field state on ImportableField before each importer is built.
        ImportableField.ResetReservedImportableFields();

        if (FilePickerFilter.Kmz.MatchesExtension(filePath))
        {
            return await KmzFileImportableSourceProvider.Extract(filePath, _loggerFactory).ConfigureAwait(false);
        }

        if (FilePickerFilter.Zip.MatchesExtension(filePath))
        {
            return await ZipFileImportableSourceProvider.Extract(filePath, this, isAutoImport).ConfigureAwait(false);
        }

        if (FilePickerFilter.Csv.MatchesExtension(filePath))
        {
            var source = new CsvImportableSource(filePath, SpatialReferenceServices, isAutoImport, _loggerFactory.CreateLogger(typeof(CsvImportableSource)));
           // CSV and shapefile imports yield a single source, so it is wrapped to give callers the
           // same provider shape as the other formats.
           return new ImportableSourceProviderWrapper(source);
        }

        // A .json file counts as GeoJSON only when its contents pass LooksLikeGeoJson. Otherwise
        // it goes on to the remaining extension checks and, unless one matches, ends in
        // NotSupportedException.
        if (FilePickerFilter.GeoJson.MatchesExtension(filePath) ||
            (FilePickerFilter.Json.MatchesExtension(filePath) && GeoJsonImportableSourceProvider.LooksLikeGeoJson(filePath)))
        {
            return await GeoJsonImportableSourceProvider.Create(filePath, isAutoImport, _loggerFactory.CreateLogger<GeoJsonImportableSourceProvider>())
             .ConfigureAwait(false);
        }

        if (FilePickerFilter.Kml.MatchesExtension(filePath))
        {
            return await KmlImportableSourceProvider.Create(filePath, _loggerFactory.CreateLogger<KmlImportableSourceProvider>()).ConfigureAwait(false);
        }

        if (FilePickerFilter.Shp.MatchesExtension(filePath))
        {
            var source = await CreateShapefileImportableSource(filePath, _loggerFactory).ConfigureAwait(false);
            return new ImportableSourceProviderWrapper(source);
        }

        if (FilePickerFilter.Dxf.MatchesExtension(filePath))
        {
            return await DxfImportableSourceProvider.Create(filePath, SpatialReferenceServices, _loggerFactory).ConfigureAwait(false);
        }
        
        if (FilePickerFilter.ProjectFile.MatchesExtension(filePath) ||
            FilePickerFilter.GeoPackage.MatchesExtension(filePath))
        {
            return await DataStorageImportableSourceProvider.Create(filePath, _loggerFactory, SpatialReferenceServices).ConfigureAwait(false);
        }

        throw new NotSupportedException("The file type does not have an associated importer");
    }

    /// <summary>
    /// Subclasses decide how a shapefile source is built; this class only wraps the result.
    /// </summary>
    protected abstract Task<ShapeFileImportableSource> CreateShapefileImportableSource(FilePath filePath, ILoggerFactory loggerFactory);

    public Task<ImportOrchestrator> GetOrchestrator() 
    => Task.FromResult(new ImportOrchestrator(_dataObjectImporterFactory, _loggerFactory.CreateLogger<ImportOrchestrator>()));

    protected abstract ICoordinateSystemResolver CreateCoordinateSystemResolver(ILoggerFactory loggerFactory);
}

public sealed class DataObjectImporterFactory : IDataObjectImporterFactory
{
    public IDataObjectImporter CreateDataObjectImporter(IDataStorage storage, ILogger logger)
    => new DataObjectImporter(storage, logger);
}
