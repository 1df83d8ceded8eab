/*
 * Exposes one group of DXF entities, sharing a layer or geometry type, as an importable source
 * whose fields, records, count, style and validation all come from the group's entity list.
 * GetFields and GetStyle build their results on the first call and cache them. The source color is
 * resolved once from the first entity through a layer lookup, or picked at random for an empty
 * group. That one color feeds both the style and every record. GetRecords and GetRecordCount
 * filter with the same support check, so the count matches what enumeration yields.
 */
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// An importable source for a single geometry type in a DXF file.
/// </summary>
public class DxfImportableSource : ImportableSource
{
    /// <summary>
    /// Supplies the entities, geometry type, layer name and the id and name used in the descriptor.
    /// </summary>
    private readonly DxfEntityTypeClassifier.LayerGeometryGroup _entityGroup;
    private readonly DxfFile _dxfFile;
    private readonly ILogger _logger;
    /// <summary>
    /// True when the provider detected the CRS from the file, which makes the spatial reference
    /// Fixed instead of UserDefined.
    /// </summary>
    private readonly bool _crsDetermined;
    /// <summary>
    /// Items for the Layer select list. Geometry-type sources pass every layer in the file.
    /// </summary>
    private readonly IReadOnlyList<string> _allLayerNames;

    /// <summary>
    /// Cached field list, null until GetFields first runs. Later calls return this same list
    /// instance.
    /// </summary>
    private List<ImportableField>? _fields;
    private StyleMetaData? _style;
    /// <summary>
    /// Set on the first GetSourceColor call and reused afterwards.
    /// </summary>
    private string? _sourceColor;

    public DxfImportableSource(
        DxfEntityTypeClassifier.LayerGeometryGroup entityGroup,
        DxfFile dxfFile,
        ISpatialReferenceServices spatialReferenceServices,
        bool crsDetermined,
        ILogger logger,
        IReadOnlyList<string>? allLayerNames = null)
        : base(spatialReferenceServices, logger)
    {
        _entityGroup = entityGroup;
        _dxfFile = dxfFile;
        _logger = logger;
        _crsDetermined = crsDetermined;
        // Without a list, the dropdown offers only this group's own layer.
        _allLayerNames = allLayerNames ?? [entityGroup.LayerName];

        Descriptor = new ImportableSourceDescriptor(
            Id: entityGroup.SourceId,
            Name: entityGroup.SourceName,
            "DXF layer '" + entityGroup.LayerName + "' with " + entityGroup.GeometryType + " geometry"
        );
    }

    public override ImportableSourceDescriptor Descriptor { get; }

    public override SpatialReferenceConfigurability SpatialReferenceConfigurability
        => _crsDetermined
            ? SpatialReferenceConfigurability.Fixed
            : SpatialReferenceConfigurability.UserDefined;

    public override async Task<IReadOnlyList<ImportableField>> GetFields()
    {
        // Attribute tags are scanned only on the first call.
        if (_fields is not null)
        {
            return _fields;
        }

        // No real asynchronous work happens here. The await only satisfies the async signature.
        await Task.CompletedTask;

        // "name" first, then geometry field
        _fields =
        [
            ImportableField.NameField,
            ImportableField.ForGeometry(_entityGroup.GeometryType),
        ];

        // Add INSERT block attribute fields
        if (_entityGroup.Entities.Any(e => e is DxfInsert))
        {
            // Case-insensitive, so "Tag" and "TAG" on different inserts produce one field that
            // keeps the casing seen first.
            var attrKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entity in _entityGroup.Entities)
            {
                if (entity is DxfInsert insert)
                {
                    foreach (var (tag, _) in DxfEntityConverter.GetInsertAttributes(insert))
                    {
                        attrKeys.Add(tag);
                    }
                }
            }

            // Sort alphabetically for stable ordering across runs
            foreach (var key in attrKeys.OrderBy(t => t))
            {
                // A tag matching the name field is skipped, since that field already heads the
                // list.
                if (!ImportableField.NameField.MatchesName(key))
                {
                    // Only spaces are replaced: tag "Part No" becomes reserved name
                    // "dxf_attr_part_no", and other characters pass through unchanged.
                    _fields.Add(new ImportableField(
                        Name: key,
                        ReservedName: "dxf_attr_" + key.ToLowerInvariant().Replace(" ", "_"),
                        DataType: DataType.String,
                        DataValueType: null,
                        Description: "DXF block attribute: " + key));
                }
            }
        }

        var allLayerNames = _allLayerNames;

        // A fixed select list: empty names are dropped and exact duplicates removed, so ["A", "",
        // "A", "B"] gives items A and B.
        var layerField = new ImportableField(
            Name: "Layer",
            ReservedName: "dxf_layer",
            DataType: DataType.String,
            DataValueType: (int)StringValueTypes.SelectList,
            Description: "DXF source layer")
        {
            MetaData = new ImportableFieldMetaData()
            {
                SelectListOptions = new Model.MetaData.SelectListOptions
                {
                    UserCanAdd = false,
                },
                SelectListItems = allLayerNames
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .Select(n => new Model.MetaData.SelectListItem(n))
                    .ToArray(),
            },
        };

        // The Layer field always comes last, after name, geometry and any attribute fields.
        _fields.Add(layerField);

        return _fields;
    }

    public override Task<IReadOnlyDictionary<string, object?>> GetMetadata()
    {
        // A new empty dictionary is returned on each call.
        return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>());
    }

    public override async IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        await Task.CompletedTask;

        // Built once per enumeration and reused for every entity's color.
        var layerLookup = DxfColorResolver.BuildLayerLookup(_dxfFile);
        // Every record shares this source color and also gets its own entity color.
        var sourceColor = GetSourceColor();
        // Numbers start at 1 and advance only for yielded records, so skipped entities leave no
        // gaps.
        var recordNumber = 1;

        foreach (var entity in _entityGroup.Entities)
        {
            // Unsupported entities are dropped here and in GetRecordCount alike.
            if (!DxfEntityConverter.IsSupported(entity))
            {
                continue;
            }

            var entityColor = DxfColorResolver.GetHexColor(entity, layerLookup);
            // The entity's own layer wins over the group's layer, which matters for a combined
            // group spanning many layers.
            yield return new DxfImportableRecord(
                entity,
                _entityGroup.GeometryType,
                entity.Layer ?? _entityGroup.LayerName,
                recordNumber,
                Descriptor,
                SpatialServices,
                sourceColor,
                entityColor);
            recordNumber++;
        }
    }

    public override Task<int> GetRecordCount()
    {
        // Uses the same predicate as GetRecords, so the two agree.
        return Task.FromResult(_entityGroup.Entities.Count(DxfEntityConverter.IsSupported));
    }

    public override Task<StyleMetaData?> GetStyle()
    {
        if (_style is not null)
        {
            return Task.FromResult<StyleMetaData?>(_style);
        }

        var color = GetSourceColor();
        // Only the first entity decides the icon. With an empty group it is null and the
        // geometry-type fallback applies.
        var firstEntity = _entityGroup.Entities.FirstOrDefault();
        var icon = ResolveIcon(firstEntity, _entityGroup);

        // Fill and stroke both use the source color.
        _style = new StyleMetaData((int)icon, color)
        {
            Stroke = color,
        };

        return Task.FromResult<StyleMetaData?>(_style);
    }

    /// <summary>
    /// Resolves an appropriate icon for the entity type or geometry group.
    /// </summary>
    private static AppIcon ResolveIcon(DxfEntity? entity, DxfEntityTypeClassifier.LayerGeometryGroup group)
    {
        // Text groups win before any entity type check.
        if (group.IsText)
        {
            return AppIcon.TextFile;
        }

        // Entity-type checks come before the geometry-type fallback, and an arc is shown as a
        // line.
        if (entity is DxfArc)
        {
            return AppIcon.Line;
        }

        if (entity is DxfCircle)
        {
            return AppIcon.CircleOutline;
        }

        if (entity is DxfHatch)
        {
            return AppIcon.Polygon;
        }

        if (entity is DxfInsert)
        {
            return AppIcon.CadFile;
        }

        // Any geometry type not listed falls back to Line.
        return group.GeometryType switch
        {
            DorneBex.DataSync.Model.TraitValueTypes.GeoSpatialValueTypes.Line => AppIcon.Line,
            DorneBex.DataSync.Model.TraitValueTypes.GeoSpatialValueTypes.MultiGeometry => AppIcon.Polygon,
            DorneBex.DataSync.Model.TraitValueTypes.GeoSpatialValueTypes.Point => AppIcon.Placemark,
            _ => AppIcon.Line,
        };
    }

    /// <summary>
    /// Gets the source color from the first entity's resolved hex color.
    /// </summary>
    internal string GetSourceColor()
    {
        // Caching keeps the color stable, so an empty group does not get a different random color
        // on each call.
        if (_sourceColor is not null)
        {
            return _sourceColor;
        }

        var firstEntity = _entityGroup.Entities.FirstOrDefault();
        if (firstEntity is not null)
        {
            // Builds its own lookup, separate from the one GetRecords builds.
            var layerLookup = DxfColorResolver.BuildLayerLookup(_dxfFile);
            _sourceColor = DxfColorResolver.GetHexColor(firstEntity, layerLookup);
        }
        else
        {
            _sourceColor = SelectableColors.GetRandomColor().HexColor;
        }

        return _sourceColor;
    }

    public override Task<ImportableSourceValidationError?> ValidateSource()
    {
        // An empty group is an error. A null result means the source is valid.
        if (_entityGroup.Entities.Count == 0)
        {
            return Task.FromResult<ImportableSourceValidationError?>(
                new ImportableSourceValidationError(
                    "No entities found in this layer/geometry combination"));
        }

        return Task.FromResult<ImportableSourceValidationError?>(null);
    }
}
