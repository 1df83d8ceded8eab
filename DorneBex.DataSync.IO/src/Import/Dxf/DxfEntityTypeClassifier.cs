using IxMilia.Dxf;
using IxMilia.Dxf.Entities;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Sorts the entities of a DXF file into groups of one layer and one geometry type; text entities
/// form groups of their own. Splines are counted and left out, as are hatches whose boundary is
/// taken from other entities of the drawing (those entities are imported themselves).
/// </summary>
public class DxfEntityTypeClassifier
{
    private readonly DxfFile _dxfFile;
    private IReadOnlyList<LayerGeometryGroup>? _groups;

    public DxfEntityTypeClassifier(DxfFile dxfFile)
    {
        _dxfFile = dxfFile ?? throw new ArgumentNullException(nameof(dxfFile));
    }

    /// <summary>
    /// Gets the number of SPLINE entities left out by <see cref="Classify"/>.
    /// </summary>
    public int SkippedSplineCount { get; private set; }

    /// <summary>
    /// Groups the supported entities, in the order their layer and type are first seen.
    /// </summary>
    public IReadOnlyList<LayerGeometryGroup> Classify()
    {
        if (_groups is not null)
        {
            return _groups;
        }

        SkippedSplineCount = 0;
        var groups = new Dictionary<(string Layer, GeoSpatialValueTypes Type, bool IsText), LayerGeometryGroup>();
        var ordered = new List<LayerGeometryGroup>();

        foreach (var entity in _dxfFile.Entities)
        {
            if (DxfEntityConverter.IsSpline(entity))
            {
                SkippedSplineCount++;
                continue;
            }

            if (DxfEntityConverter.IsHatchWithExternalBoundary(entity))
            {
                continue;
            }

            var geometryType = DxfEntityConverter.GetGeometryType(entity);
            if (geometryType is null)
            {
                continue;
            }

            var layerName = string.IsNullOrEmpty(entity.Layer) ? "0" : entity.Layer;
            var isText = entity is DxfText or DxfMText;
            var key = (layerName, geometryType.Value, isText);
            if (!groups.TryGetValue(key, out var group))
            {
                group = new LayerGeometryGroup(layerName, geometryType.Value, isText);
                groups.Add(key, group);
                ordered.Add(group);
            }

            group.Entities.Add(entity);
        }

        _groups = ordered;
        return _groups;
    }

    /// <summary>
    /// The groups of <see cref="Classify"/> keyed by layer name, in first-seen order.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<LayerGeometryGroup>> ClassifyByLayer()
    {
        var byLayer = new Dictionary<string, IReadOnlyList<LayerGeometryGroup>>();
        foreach (var group in Classify())
        {
            if (!byLayer.TryGetValue(group.LayerName, out var list))
            {
                list = new List<LayerGeometryGroup>();
                byLayer.Add(group.LayerName, list);
            }

            ((List<LayerGeometryGroup>)list).Add(group);
        }

        return byLayer;
    }

    /// <summary>
    /// The entities of one layer that share a geometry type (or are text).
    /// </summary>
    public class LayerGeometryGroup
    {
        public LayerGeometryGroup(string layerName, GeoSpatialValueTypes geometryType, bool isText)
        {
            LayerName = layerName;
            GeometryType = geometryType;
            IsText = isText;
        }

        public string LayerName { get; }

        public GeoSpatialValueTypes GeometryType { get; }

        public bool IsText { get; }

        public List<DxfEntity> Entities { get; } = [];

        /// <summary>
        /// Set when the group is offered under a name of its own, such as its plain layer name.
        /// </summary>
        public string? DisplayNameOverride { get; set; }

        private string KindName => IsText ? "Text" : GeometryType.ToString();

        /// <summary>
        /// For example "Walls (Line)", or the override when one is set.
        /// </summary>
        public string SourceName => DisplayNameOverride ?? $"{LayerName} ({KindName})";

        /// <summary>
        /// A stable id from the layer and kind, for example "dxf_walls_line".
        /// </summary>
        public string SourceId => $"dxf_{LayerName.Replace(" ", "_").ToLowerInvariant()}_{KindName.ToLowerInvariant()}";
    }
}
