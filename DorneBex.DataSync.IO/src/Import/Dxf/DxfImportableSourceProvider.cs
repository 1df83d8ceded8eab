/*
 * Loads a DXF file, sorts its entities into layer and geometry groups, detects its coordinate
 * reference system and exposes named sources from them. Create reads the bytes once and uses them
 * twice: as UTF-8 text for CRS detection and as a stream for IxMilia's DxfFile.Load. It throws for
 * a missing file, a failed load, no supported geometry, or a local coordinate system. The
 * constructor fixes the strategy from the layer count. With more than 12 layers the sources are
 * geometry-type names, and GetSource merges every matching group into one source. Otherwise the
 * sources are layer names, and a layer with several geometry types comes back as a
 * DxfLayerSourceProvider.
 */
using TraitValueTypes = DorneBex.DataSync.Model.TraitValueTypes;
using System.Text;
using DorneBex.DataSync.Model;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Provides importable sources from a DXF file, grouped by layer or by geometry type.
/// </summary>
public class DxfImportableSourceProvider : IImportableSourceProvider
{
    /// <summary>
    /// Layer count threshold above which geometry-based grouping is used instead of per-layer.
    /// </summary>
    private const int LayerThreshold = 12;

    /// <summary>
    /// All groups from Classify. They are used for geometry-type merging and for the name fallback
    /// in GetSourceByLayer.
    /// </summary>
    private readonly IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup> _groups;
    /// <summary>
    /// Groups keyed by layer. The key count picks the strategy, and the keys become source names or
    /// Layer dropdown items.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup>> _groupsByLayer;
    private readonly IxMilia.Dxf.DxfFile _dxfFile;
    private readonly ISpatialReferenceServices _spatialReferenceServices;
    private readonly ILogger _logger;
    /// <summary>
    /// True only when Create detected a CRS. It is passed to every source created here.
    /// </summary>
    private readonly bool _crsDetermined;
    private readonly int _skippedSplineCount;
    /// <summary>
    /// Sources and GetSource both depend on this flag, so they always agree on what a name means.
    /// </summary>
    private readonly bool _useManyLayersStrategy;

    private DxfImportableSourceProvider(
        string fileName,
        IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<DxfEntityTypeClassifier.LayerGeometryGroup>> groupsByLayer,
        IxMilia.Dxf.DxfFile dxfFile,
        bool crsDetermined,
        int skippedSplineCount,
        ISpatialReferenceServices spatialReferenceServices,
        ILogger logger)
    {
        _groups = groups;
        _groupsByLayer = groupsByLayer;
        _dxfFile = dxfFile;
        _crsDetermined = crsDetermined;
        _skippedSplineCount = skippedSplineCount;
        _spatialReferenceServices = spatialReferenceServices;
        _logger = logger;
        // The comparison is strict: 12 layers still group by layer, while 13 switch to geometry
        // types.
        _useManyLayersStrategy = groupsByLayer.Count > LayerThreshold;

        Name = fileName;

        if (_useManyLayersStrategy)
        {
            // Group by geometry type — source names represent geometry types
            var geometryTypeNames = new List<string>();
            // Keeps first-appearance order without duplicates. Groups Line, text, Point, Line give
            // "Line", "Text", "Point".
            foreach (var g in groups)
            {
                // These strings must parse back in GetSourceByGeometryType: either "Text" or an
                // enum member name.
                var typeName = g.IsText ? "Text" : g.GeometryType.ToString();
                if (!geometryTypeNames.Contains(typeName))
                {
                    geometryTypeNames.Add(typeName);
                }
            }

            Sources = geometryTypeNames;
            Options = new ImportOptions
            {
                Nesting = ImportNesting.None,
            };

            logger.LogInformation(
                "DXF import using geometry-type grouping ({LayerCount} layers exceeds threshold of {Threshold})",
                groupsByLayer.Count,
                LayerThreshold);
        }
        else
        {
            // One source per layer
            foreach (var (layerName, layerGroups) in groupsByLayer)
            {
                // Sets the display name on the shared group objects so a single-type layer's
                // source shows just the layer name.
                if (layerGroups.Count == 1)
                {
                    // Single geometry type layer → source named just the layer name
                    layerGroups[0].DisplayNameOverride = layerGroups[0].LayerName;
                }
            }

            // The order follows the dictionary's key enumeration.
            Sources = groupsByLayer.Keys.ToList();
            Options = new ImportOptions
            {
                Nesting = ImportNesting.None,
            };

            logger.LogInformation(
                "DXF import using layer-based grouping ({LayerCount} layers)",
                groupsByLayer.Count);
        }
    }

    public string Name { get; }

    public IReadOnlyList<string> Sources { get; }

    public ImportOptions Options { get; }

    /// <summary>
    /// Gets the number of SPLINE entities that were skipped during classification.
    /// </summary>
    public int SkippedSplineCount => _skippedSplineCount;

    /// <summary>
    /// Creates an instance by parsing the DXF file and detecting the CRS.
    /// </summary>
    /// <param name="filePath">The path to the DXF file.</param>
    /// <param name="spatialReferenceServices">The spatial reference services.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A configured source provider.</returns>
    public static async Task<DxfImportableSourceProvider> Create(
        Core.IO.FilePath filePath,
        ISpatialReferenceServices spatialReferenceServices,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken = default)
    {
        var logger = loggerFactory.CreateLogger<DxfImportableSourceProvider>();

        if (!filePath.Exists)
        {
            // Checked before reading, so a missing file raises FileNotFoundException, not
            // ImportException.
            throw new FileNotFoundException("The DXF file does not exist", filePath.FullPath);
        }

        // Parse the DXF file
        string dxfText;
        IxMilia.Dxf.DxfFile dxfFile;
        try
        {
            // Read once, so the parser and the CRS text see the same bytes.
            var bytes = await File.ReadAllBytesAsync(filePath.FullPath, cancellationToken).ConfigureAwait(false);
            // This UTF-8 text goes only to the CRS resolver. The library parses the raw bytes
            // separately.
            dxfText = Encoding.UTF8.GetString(bytes);
            using var stream = new MemoryStream(bytes);
            dxfFile = IxMilia.Dxf.DxfFile.Load(stream);
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing, including cancellation, is logged and
            // rethrown as ImportException with the original as its inner exception.
            logger.LogError(ex, "Failed to load DXF file");
            throw new ImportException("Failed to load DXF file: " + ex.Message, ex);
        }

        // Classify entities by layer and geometry type
        var classifier = new DxfEntityTypeClassifier(dxfFile);
        var groups = classifier.Classify();

        // A file with no classifiable geometry cannot produce any source.
        if (groups.Count == 0)
        {
            throw new ImportException("No supported geometry found in the DXF file");
        }

        // Detect CRS
        var bounds = DxfCrsResolver.GetBoundsFromHeader(dxfText);
        // The header bounds and the full text feed detection. The result is either a CRS or a flag
        // marking local coordinates.
        var (detectedCrs, isLocalCoordinateSystem) = await DxfCrsResolver.DetectAsync(
            dxfText,
            bounds,
            spatialReferenceServices,
            logger).ConfigureAwait(false);

        // Local coordinates are rejected outright, before any provider is built.
        if (isLocalCoordinateSystem)
        {
            throw new ImportException(
                "This DXF file appears to use a local coordinate system without georeferencing. "
                + "Files with a known coordinate reference system (like UTM or State Plane) are required. "
                + "Please re-export the file with proper georeferencing from your CAD software.");
        }

        var crsDetermined = false;
        // With no CRS and no local flag, import continues with crsDetermined false, so sources let
        // the user choose the CRS.
        if (detectedCrs is not null)
        {
            // The detected CRS goes into the shared spatial services before any source exists.
            spatialReferenceServices.UpdateSourceSrid(detectedCrs);
            crsDetermined = true;
            logger.LogInformation("DXF source CRS determined from file: {Crs}", detectedCrs.Name);
        }

        // Report skipped splines
        var skippedSplines = classifier.SkippedSplineCount;
        if (skippedSplines > 0)
        {
            logger.LogWarning("Skipped {Count} SPLINE entities (not supported)", skippedSplines);
        }

        // A second grouping of the same classified data, keyed by layer name.
        var groupsByLayer = classifier.ClassifyByLayer();

        logger.LogInformation(
            "DXF import: {GroupCount} sources across {LayerCount} layers, {SkippedSplines} skipped splines",
            groups.Count,
            groupsByLayer.Count,
            skippedSplines);

        // The file name becomes the provider Name.
        return new DxfImportableSourceProvider(
            filePath.Name,
            groups,
            groupsByLayer,
            dxfFile,
            crsDetermined,
            skippedSplines,
            spatialReferenceServices,
            logger);
    }

    /// <inheritdoc/>
    public Task<IImportableSource> GetSource(string name)
    {
        // Names are read under the same strategy that produced Sources.
        if (_useManyLayersStrategy)
        {
            return Task.FromResult(GetSourceByGeometryType(name));
        }

        return Task.FromResult(GetSourceByLayer(name));
    }

    /// <summary>
    /// Gets a source by geometry type name (used when many-layers strategy is active).
    /// </summary>
    private IImportableSource GetSourceByGeometryType(string geometryTypeName)
    {
        TraitValueTypes.GeoSpatialValueTypes geometryType;
        bool isText = false;
        List<DxfEntityTypeClassifier.LayerGeometryGroup> matchingGroups;

        // "Text" gathers every text group whatever its geometry type, and the merged group is
        // typed as Point.
        if (geometryTypeName == "Text")
        {
            matchingGroups = _groups.Where(g => g.IsText).ToList();
            geometryType = TraitValueTypes.GeoSpatialValueTypes.Point;
            isText = true;
        }
        else if (Enum.TryParse<TraitValueTypes.GeoSpatialValueTypes>(geometryTypeName, out geometryType))
        {
            // Text groups are excluded, so they appear only under "Text".
            matchingGroups = _groups.Where(g => g.GeometryType == geometryType && !g.IsText).ToList();
        }
        else
        {
            // Any name that is neither "Text" nor a parsable enum name throws.
            throw new ArgumentException("Unknown geometry type '" + geometryTypeName + "'");
        }

        // A valid type name can still match no group, for example a type absent from this file.
        if (matchingGroups.Count == 0)
        {
            throw new ArgumentException("No entities with geometry type '" + geometryTypeName + "'");
        }

        // The merged group is named after the geometry type and collects entities from every
        // matching layer, in group order.
        var combinedGroup = new DxfEntityTypeClassifier.LayerGeometryGroup(geometryTypeName, geometryType, isText)
        {
            DisplayNameOverride = geometryTypeName,
        };

        foreach (var g in matchingGroups)
        {
            combinedGroup.Entities.AddRange(g.Entities);
        }

        // Provide all raw DXF layer names for the render layer dropdown
        var allDxfLayerNames = _groupsByLayer.Keys.OrderBy(n => n).ToList();
        // Sorted names of all layers in the file, so the Layer select list covers layers that hold
        // no entities of this type.
        return new DxfImportableSource(combinedGroup, _dxfFile, _spatialReferenceServices, _crsDetermined, _logger, allDxfLayerNames);
    }

    /// <summary>
    /// Gets a source by layer name (used when per-layer strategy is active).
    /// </summary>
    private IImportableSource GetSourceByLayer(string name)
    {
        // An exact key match is tried first, then a case-insensitive scan where the first matching
        // key wins.
        if (!_groupsByLayer.TryGetValue(name, out var layerGroups))
        {
            var match = _groupsByLayer.Keys.FirstOrDefault(
                k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                _groupsByLayer.TryGetValue(match, out layerGroups);
            }
        }

        // As a last resort, the name is matched case-insensitively against a group's SourceName or
        // SourceId, and only that group is returned.
        if (layerGroups is null)
        {
            var nameMatch = _groups.FirstOrDefault(
                g => g.SourceName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                     g.SourceId.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (nameMatch is not null)
            {
                return new DxfImportableSource(nameMatch, _dxfFile, _spatialReferenceServices, _crsDetermined, _logger);
            }

            throw new ArgumentException("Layer '" + name + "' not found in DXF file");
        }

        // Single-type layers get a plain source, already renamed to the layer in the constructor.
        if (layerGroups.Count == 1)
        {
            return new DxfImportableSource(layerGroups[0], _dxfFile, _spatialReferenceServices, _crsDetermined, _logger);
        }

        // Multiple geometry types in one layer — use the provider wrapper
        return new DxfLayerSourceProvider(
            layerGroups[0].LayerName,
            layerGroups,
            _dxfFile,
            _spatialReferenceServices,
            _crsDetermined,
            _logger);
    }

    /// <summary>
    /// Gets the skipped entities warning message, or null if none were skipped.
    /// </summary>
    public string? GetSkippedEntitiesWarning()
    {
        // Null means there is no warning to show.
        if (_skippedSplineCount == 0)
        {
            return null;
        }

        // A count of 1 gives "1 SPLINE entity was skipped…" and a count of 3 gives "3 SPLINE
        // entities were skipped…".
        return $"{_skippedSplineCount} SPLINE {(_skippedSplineCount == 1 ? "entity was" : "entities were")} skipped because splines are not supported.";
    }
}
