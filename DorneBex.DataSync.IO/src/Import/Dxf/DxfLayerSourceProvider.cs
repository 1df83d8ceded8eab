/*
 * Exposes one DXF layer to the importer in two roles. As an ImportableSource it describes the
 * layer itself but yields no records. As a provider it lists the layer's geometry groups by name.
 * GetSource resolves one of those names to a new DxfImportableSource for that group, sharing the
 * same DXF file, spatial reference services, CRS flag and logger. Records are therefore read
 * through the group sources, not through this object.
 */
using System.Runtime.CompilerServices;
using IxMilia.Dxf;
using DorneBex.DataSync.IO.Import;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import.Dxf;

public class DxfLayerSourceProvider : ImportableSource, IImportableSourceProvider
{
    private readonly string _layerName;
    private readonly IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup> _groups;
    private readonly DxfFile _dxfFile;
    private readonly ISpatialReferenceServices _spatialReferenceServices;
    private readonly bool _crsDetermined;
    private readonly ILogger _logger;

    /// <summary>
    /// Nesting All lets the importer descend into the per-group sources.
    /// </summary>
    public ImportOptions Options { get; } = new ImportOptions
    {
        Nesting = ImportNesting.All
    };

    public DxfLayerSourceProvider(
        string layerName,
        IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup> groups,
        DxfFile dxfFile,
        ISpatialReferenceServices spatialReferenceServices,
        bool crsDetermined,
        ILogger logger)
        : base(spatialReferenceServices, logger)
    {
        _layerName = layerName;
        _groups = groups;
        _dxfFile = dxfFile;
        _spatialReferenceServices = spatialReferenceServices;
        _crsDetermined = crsDetermined;
        _logger = logger;

        // Set up descriptor
        Descriptor = new ImportableSourceDescriptor(
            $"dxf_layer_{layerName.Replace(" ", "_").ToLowerInvariant()}",
            layerName,
            $"DXF layer '{layerName}'"
            );

        // Sources are the individual geometry groups
        Sources = groups.Select(g => g.SourceName).ToList();
    }

    public override ImportableSourceDescriptor Descriptor { get; }
    /// <summary>
    /// A CRS read from the file is fixed; otherwise the user must choose one.
    /// </summary>
    public override SpatialReferenceConfigurability SpatialReferenceConfigurability =>
        _crsDetermined ? SpatialReferenceConfigurability.Fixed : SpatialReferenceConfigurability.UserDefined;

    public override Task<IReadOnlyList<ImportableField>> GetFields()
    {
        // Only the name field is offered at the layer level.
        var fields = new List<ImportableField> { ImportableField.NameField};
        return Task.FromResult<IReadOnlyList<ImportableField>>(fields);
    }

    public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
    {
        return Task.FromResult<IReadOnlyDictionary<string, object>>(
            new Dictionary<string, object>());
    }

    public override async IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        // The await lets this compile as an async iterator; the layer itself yields no records.
        await Task.CompletedTask;
        yield break;
    }

    public override Task<int> GetRecordCount()
    {
       // Zero matches the empty GetRecords.
       return Task.FromResult(0);
    }

    public override Task<Model.MetaData.StyleMetaData?> GetStyle()
    {
        // The colour is drawn at random on each call, so repeated calls can return different
        // styles.
        var style = new Model.MetaData.StyleMetaData(74, SelectableColors.GetRandomColor().HexColor);
        return Task.FromResult<Model.MetaData.StyleMetaData?>(style);
    }


    public override Task<ImportableSourceValidationError?> ValidateSource()
    {
        // The layer level always reports no validation error.
        return Task.FromResult<ImportableSourceValidationError?>(null);
    }

    public string Name => _layerName;
    public IReadOnlyList<string> Sources { get; }


    public Task<IImportableSource> GetSource(string name)
    {
        // Find the geometry group with this name
        var group = _groups.FirstOrDefault(g =>
            g.SourceName.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
            _groups.FirstOrDefault(g =>
            g.SourceId.Equals(name, StringComparison.OrdinalIgnoreCase));

        // An unknown name throws instead of returning null.
        if (group == null)
        {
            throw new ArgumentException($"Source '{name}' not found in layer '{_layerName}'");
        }

        // Return a file source specifically for this group
        var source = new DxfImportableSource(
            group,
            _dxfFile,
            _spatialReferenceServices,
            _crsDetermined,
            _logger
            );

        return Task.FromResult<IImportableSource>(source);
    }
}
