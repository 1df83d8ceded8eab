/*
 * Opens a KML file and walks its feature tree once for each concern, collecting containers, schema
 * declarations, placemark groups and styles. Each placemark group is then offered as a named
 * import source. Create parses the file off the calling thread and falls back to a lower-level
 * parser when the normal load fails, then builds the provider from the four collections. GetSource
 * maps a requested name to either the folder source or a placemark group, creating a
 * KmlPlacemarksImportableSource on first request and caching it. KmlStyleTree picks one
 * representative style per group and per-placemark overrides, caching results and rewriting
 * placemark style URLs as it goes.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync.Model.MetaData;
using static DorneBex.DataSync.Model.ReservedTraits;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.IO;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using SharpKml;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using SharpKml.Dom.GX;

namespace DorneBex.DataSync.IO.Import;

public class KmlImportableSourceProvider : IImportableSourceProvider
{
    /// <summary>
    /// Every container in the tree paired with its parent container, in depth-first order; handed
    /// to the folder source.
    /// </summary>
    private readonly IReadOnlyList<KmlContainer> _containers;
    private readonly ILogger _logger;
    private readonly IReadOnlyList<RecordSet> _recordSets;
    private readonly IReadOnlyList<Schema> _schemas;
    private readonly KmlStyleTree _styles;
    /// <summary>
    /// Shared across all instances; read through DefaultTraits, which creates it on first access.
    /// </summary>
    private static DefaultGisTraits? _defaultTraits;

    /// <summary>
    /// Keyed by the exact name passed to GetSource, so "roads" and "Roads" resolving to the same
    /// group still produce two source objects.
    /// </summary>
    private readonly Dictionary<string, KmlPlacemarksImportableSource> _sourceCache = [];
    public ImportOptions Options { get; } = new() { Nesting = ImportNesting.TopLevelOnly };

    private KmlImportableSourceProvider(FilePath filePath, IReadOnlyList<KmlContainer> containers, IReadOnlyList<RecordSet> recordSets, IReadOnlyList<Schema> schemas, KmlStyleTree styles, ILogger logger)
    {
        _containers = containers;
        _recordSets = recordSets;
        _schemas = schemas;
        _styles = styles;
        _logger = logger;
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        // The hidden folder entry comes first, followed by each group's display name; display
        // names can repeat, which is why GetSource also tries Ids and schema names.
        Sources = [HiddenImportableSourceDescriptor.Folder.Name, .. recordSets.Select(r => r.Name)];
        Name = filePath.Name;
        // Clears the shared default-trait instance so the next DefaultTraits access builds a fresh
        // one.
        _defaultTraits = default;
    }

    public FilePath FilePath { get; }
    public string Name { get; }
    public IReadOnlyList<string> Sources { get; }

    public Task<IImportableSource> GetSource(string name)
    {
        // The folder name is compared ignoring case, and the folder source is built anew on every
        // call rather than cached.
        if (HiddenImportableSourceDescriptor.Folder.Name.EqualsIgnoreCase(name))
        {
            return Task.FromResult((IImportableSource)new KmlFoldersImportableSource(_containers, _logger));
        }

        if (_sourceCache.TryGetValue(name, out var sourceCache))
        {
            return Task.FromResult<IImportableSource>(sourceCache);
        }

        // Lookup order: Id ignoring case, then FindRecordSet's schema-aware match, then exact
        // Name, then Name ignoring case. The first non-null result wins, so a group whose Id
        // equals the name beats one that only shares its display name.
        var matchingSource = _recordSets.FirstOrDefault(s => s.Id.EqualsIgnoreCase(name)) ??
            FindRecordSet(name, _recordSets) ??
            _recordSets.FirstOrDefault(c => c.Name.Equals(name)) ??
            _recordSets.FirstOrDefault(s => s.Name.EqualsIgnoreCase(name));

        if (matchingSource == null)
        {
            _logger.LogWarning("Failed to find a KML import source named {name}", name);

            throw new ArgumentException("The source was not found");
        }

        Schema? schema = null;
        // Schema-less groups get a null schema; a SchemaId naming no collected schema also leaves
        // it null.
        if (!string.IsNullOrEmpty(matchingSource.SchemaId))
        {
            schema = _schemas.FirstOrDefault(s => matchingSource.SchemaId.EqualsIgnoreCase(s.Id));
        }

        var source = new KmlPlacemarksImportableSource(matchingSource, schema, _styles, _logger);
        // Stored under the requested name, so repeat requests with the same spelling return the
        // same instance.
        _sourceCache[name] = source;

        return Task.FromResult((IImportableSource)source);
    }

    /// <summary>
    /// Returns null when nothing qualifies, letting GetSource fall through to plain name matching.
    /// </summary>
    private RecordSet? FindRecordSet(string name, IReadOnlyList<RecordSet> recordSets)
    {
        // Exactly one schema-less group with this exact name is a hit; two or more fall through to
        // the schema search.
        var matchingRecordSets = recordSets.Where(rs => rs.SchemaId == null && rs.Name == name).ToArray();

        if (matchingRecordSets.Length == 1)
        {
            return matchingRecordSets.Single();
        }

        // Otherwise matches groups whose Parent is a Document declaring a schema with this name
        // and with the group's SchemaId. Parent is the container of the group's first placemark,
        // so only groups that began directly inside the declaring Document qualify.
        var matchingSchemaRecordSets = recordSets.Where(rs => rs.Parent is Document document && rs.SchemaId != null &&
            document.Schemas?.FirstOrDefault(s => s.Name == name && rs.SchemaId == s.Id) != null).ToArray();

        if (matchingSchemaRecordSets.Length == 0)
        {
            return default;
        }

        if (matchingSchemaRecordSets.Length == 1)
        {
            return matchingSchemaRecordSets.Single();
        }

        // With several schema matches, prefers one whose display name equals the requested name,
        // else the first in group order.
        return matchingSchemaRecordSets.FirstOrDefault(m => m.Name.Equals(name)) ?? matchingSchemaRecordSets.First(); ;
    }

    /// <summary>
    /// kmzParent, when given, supplies the Source name recorded on every group in place of the KML
    /// file's own name.
    /// </summary>
    public static async Task<KmlImportableSourceProvider> Create(FilePath filePath, ILogger logger, FilePath? kmzParent = null)
    {
        if (filePath == null)
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        if (!filePath.Exists)
        {
            throw new FileNotFoundException("The kml file does not seem to exist", filePath.FullPath);
        }

        // Parsing and all tree walks run on the thread pool; the file stream is opened and
        // disposed inside that work item.
        return await Task.Run(() =>
        {
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            Kml? kml;
            try
            {
                var file = KmlFile.Load(fileStream);
                // A root that is a bare Feature rather than a Kml element is wrapped in a new Kml,
                // so the walks can always start from kml.Feature.
                if (file.Root is Feature root)
                {
                    logger.LogWarning("KML file started with unexpected root feature: " + file.Root?.ToString());

                    kml = new Kml() { Feature = root };
                }
                else
                {
                    kml = (Kml?)file.Root ?? OpenKml();
                }
            }
            catch
            {
                // Any failure in the first attempt, including an InvalidCastException when the
                // root is some other element type, retries with the fallback parser; an exception
                // from that second attempt propagates out of Create.
                kml = OpenKml();
            }

            if (kml == null)
            {
                throw new InvalidOperationException("The kml file could not be opened");
            }

            // The walks are independent except that FindRecordSets needs the collected schemas to
            // key and name groups.
            var containers = FindContainers(kml);

            var schemas = FindSchemas(kml);

            var recordSets = FindRecordSets(filePath, kmzParent, kml, logger, schemas);

            var styles = FindStyles(kml, logger);

            return new KmlImportableSourceProvider(filePath, containers, recordSets, schemas, styles, logger);

            // Reopens the file on its own stream and uses SharpKml's Parser directly, applying the
            // same Feature-wrapping rule.
            Kml OpenKml()
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                var parser = new Parser();
                parser.Parse(stream, false);

                return parser.Root is Feature feature
                  ? new Kml { Feature = feature }
                  : (Kml)parser.Root;
            }
        });
    }

    /// <summary>
    /// Collects every Container reachable from the root through Container children, each paired
    /// with the Container above it; a non-container root yields an empty list.
    /// </summary>
    private static IReadOnlyList<KmlContainer> FindContainers(Kml kml)
    {
        if (kml == null)
        {
            throw new ArgumentNullException(nameof(kml));
        }

        var foundContainers = new List<KmlContainer>();

        RecurseElement(null, kml.Feature, foundContainers);

        return foundContainers;

        static void RecurseElement(Container? parent, Element element, ICollection<KmlContainer> foundContainers)
        {
            if (element is not Container container)
            {
                // not supporting leaf features at the moment
                // leaf features would be contained within a single placemark
                // since we need all placemarks as part of a source provider
                // we wouldn't be able to support importing the leaf features.
                return;
            }

            foundContainers.Add(new(container, parent));

            foreach (var child in container.Features.OfType<Container>())
            {
                RecurseElement(container, child, foundContainers);
            }
        }
    }

    /// <summary>
    /// Groups every placemark in the tree into record sets. The key combines schema and geometry
    /// when the placemark's ExtendedData names a known schema, and uses geometry alone otherwise.
    /// Each placemark also receives a generated display name numbered within its group.
    /// </summary>
    private static IReadOnlyList<RecordSet> FindRecordSets(FilePath filePath, FilePath? kmzParent, Kml kml, ILogger logger, IReadOnlyList<Schema> schemas)
    {
        if (kml == null)
        {
            throw new ArgumentNullException(nameof(kml));
        }

        var recordSets = new Dictionary<string, RecordSet>();

        RecurseElement(default, kml.Feature, recordSets);

        // The dictionary can hold one RecordSet under two keys through the alias added in
        // CreateRecordSet, so duplicates are removed by Id ignoring case, keeping the first
        // occurrence.
        return [.. recordSets.Values.Distinct(EqualityComparer.Create<RecordSet>((a, b) => a?.Id.EqualsIgnoreCase(b?.Id) ?? false))];

        static string GetGeometryName((GeoSpatialValueTypes geometryType, bool isMultiGeometry) details)
        {
            return details.geometryType.ToString();
        }

        RecordSet CreateRecordSet(Placemark placemark, Container? parent, IDictionary<string, RecordSet> recordSets)
        {
            // Takes the first SchemaData's schema URL with every '#' removed, e.g. "#trails"
            // becomes "trails", to match a Schema Id exactly.
            var schemaId = placemark.ExtendedData?.SchemaData?.FirstOrDefault()?.SchemaUrl?.OriginalString.Replace("#", string.Empty);
            var geometryDetails = placemark.Geometry.GetGeometryDetails();
            // A placemark whose geometry yields no details is named "Placemark".
            var geometryName = geometryDetails.HasValue ? GetGeometryName(geometryDetails.Value) : "Placemark";

            var schema = string.IsNullOrEmpty(schemaId) ? null : schemas.FirstOrDefault(s => s.Id == schemaId);

            string recordSetKey;
            string recordSetName;
            if (schema != null)
            {
                // Example: schema "trails" with a line geometry gives key "trails_Line".
                recordSetKey = $"{schema.Id}_{geometryName}";
                // A schema whose parent has its own parent uses the key as its display name, which
                // keeps identically named schemas from different nested documents distinct.
                if (schema.Parent?.Parent != null)
                {
                    recordSetName = recordSetKey;
                }
                else
                {
                    // With geometry details the name is just the schema name; without them it gets
                    // a " Placemark" suffix. Markup is then stripped.
                    recordSetName = geometryDetails.HasValue ? $"{schema.Name}" : $"{schema.Name} {geometryName}";
                    recordSetName = recordSetName.StripHtml();
                }
            }
            else
            {
                // Without a schema, point, line and polygon groups are keyed by the reserved trait
                // names, while multi-geometry and unknown geometry use fixed strings.
                var defaultTraits = DefaultTraits;
                switch (geometryDetails?.geometryType)
                {
                    case GeoSpatialValueTypes.Point:
                        recordSetKey = defaultTraits.PointGeometry.ReservedName;
                        recordSetName = "Point";
                        break;
                    case GeoSpatialValueTypes.Line:
                        recordSetKey = defaultTraits.LineGeometry.ReservedName;
                        recordSetName = "Line";
                        break;
                    case GeoSpatialValueTypes.Polygon:
                        recordSetKey = defaultTraits.PolygonGeometry.ReservedName;
                        recordSetName = "Polygon";
                        break;
                    case GeoSpatialValueTypes.MultiGeometry:
                        recordSetKey = "MultiGeometry";
                        recordSetName = "MultiGeometry";
                        break;
                    default:
                        recordSetKey = "Placemark";
                        recordSetName = recordSetKey;
                        break;
                }
            }

            // Later placemarks with the same key join the existing group, whose Parent stays the
            // container of its first placemark.
            if (recordSets.TryGetValue(recordSetKey, out var recordSet))
            {
                return recordSet;
            }

            // A schema-less placemark whose display name ("Point", "Line" and so on) matches any
            // existing group ignoring case joins that group, including a schema group with that
            // name. The group is also registered under the new key so later placemarks hit it
            // directly.
            if (schema == null)
            {
                // attempt to find convert to new schema style key
                var schemaSet = recordSets.Values.FirstOrDefault(r => r.Name.EqualsIgnoreCase(recordSetName));
                if (schemaSet != null)
                {
                    recordSets.Add(recordSetKey, schemaSet);

                    return schemaSet;
                }
            }

            // The group's geometry type is MultiGeometry whenever the details flag multi-geometry,
            // otherwise the reported type, and null when there are no details.
            var geometryType = geometryDetails is null ? (GeoSpatialValueTypes?)null : (geometryDetails.Value.isMultiGeometry ? GeoSpatialValueTypes.MultiGeometry : geometryDetails.Value.geometryType);

            recordSet = new(recordSetKey, recordSetName, kmzParent?.Name ?? filePath.Name, schemaId, parent, geometryType, []);

            recordSets.Add(recordSetKey, recordSet);

            return recordSet;
        }

        // Depth-first walk; a placemark's parent is its nearest enclosing container, or null if
        // the root itself is a placemark.
        void RecurseElement(Container? parent, Element element, IDictionary<string, RecordSet> recordSets)
        {
            if (element is Placemark placemark)
            {
                var recordSet = CreateRecordSet(placemark, parent, recordSets);

                // Mutates the parsed placemark: ExtendedData is created if absent and the
                // generated-name entry is appended before the placemark is added. For example, the
                // third placemark in group "Point" is named "Point 3".
                placemark.ExtendedData ??= new();
                placemark.ExtendedData.AddData(new SharpKml.Dom.Data { Name = ImportableField.GeneratedName.Name, Value = $"{recordSet.Name} {recordSet.Placemarks.Count + 1}" });

                recordSet.Placemarks.Add(placemark);
            }
            else if (element is Container container)
            {
                foreach (var feature in container.Features)
                {
                    RecurseElement(container, feature, recordSets);
                }
            }
            else
            {
                // Features that are neither placemarks nor containers are logged and left out of
                // every group.
                logger.LogWarning($"{element} was ignored");
            }
        }
    }

    /// <summary>
    /// Built lazily and shared by all instances until a constructor clears it.
    /// </summary>
    private static DefaultGisTraits DefaultTraits => _defaultTraits ??= new();

    /// <summary>
    /// Gathers the Schemas of every Document reached through containers, depth-first; a schema
    /// declared in several documents is collected each time.
    /// </summary>
    private static IReadOnlyList<Schema> FindSchemas(Kml kml)
    {
        if (kml == null)
        {
            throw new ArgumentNullException(nameof(kml));
        }

        var foundSchemas = new List<Schema>();

        RecurseElement(kml.Feature, foundSchemas);

        return foundSchemas;

        static void RecurseElement(Element element, List<Schema> foundSchemas)
        {
            if (element is not Container container)
            {
                return;
            }

            if (container is Document document && document.Schemas != null)
            {
                foundSchemas.AddRange(document.Schemas);
            }

            foreach (var feature in container.Features)
            {
                RecurseElement(feature, foundSchemas);
            }
        }
    }

    /// <summary>
    /// Builds a map from lower-cased ids to the Style elements found on containers, then adds
    /// copies for StyleMaps. The first style seen for an id wins, because every insert uses TryAdd.
    /// </summary>
    private static KmlStyleTree FindStyles(Kml kml, ILogger logger)
    {
        if (kml == null)
        {
            throw new ArgumentNullException(nameof(kml));
        }

        var foundStyles = new Dictionary<string, Style>();

        RecurseElement(kml.Feature, foundStyles);

        return new([.. foundStyles.Values]);

        void RecurseElement(Element element, Dictionary<string, Style> foundStyles)
        {
            // Styles declared on non-container features are not collected, and a container whose
            // Styles is null also ends the descent into its children.
            if (element is not Container container || container.Styles == null)
            {
                return;
            }

            container
                .Styles
                .OfType<Style>()
                .ForEach(s =>
                {
                    if (s.Id != null)
                    {
                        foundStyles.TryAdd(s.Id.ToLowerInvariant(), s);
                    }
                    else
                    {
                        logger.LogWarning("KML style missing ID");
                    }
                });

            // taking the normal approach of trying to resolve parent style maps down to the
            // actual styles causes it to produce bad results. With our current implementation
            // we're only concerned about the style used, while not enough by itself will lead
            // to the style id being removed from the collection of styles. Because of this
            // Sharpkml shows it's not able to consistently resolve multiple parents. So instead
            // we're going to replace any style maps with a copy of the actual style.
            container
                .Styles
                .OfType<StyleMapCollection>()
                .ForEach(map =>
                {
                    // Maps without pairs or without an Id contribute nothing.
                    if (map.Children == null || map.Id == null)
                    {
                        return;
                    }

                    foreach (var style in map)
                    {
                        // Only the normal-state pair is used; other states are ignored.
                        if (style.StyleUrl != null && style.State == StyleState.Normal)
                        {
                            var styleId = style.StyleUrl.OriginalString.Replace("#", string.Empty).ToLowerInvariant();
                            // The referenced style must already be in the map, meaning it was
                            // declared in this container or one visited earlier in the walk;
                            // otherwise the map is skipped.
                            if (foundStyles.TryGetValue(styleId, out var foundStyle))
                            {
                                // Example: map "pin" whose normal pair references "#pinNormal"
                                // stores a copy of pinNormal renamed "pin" under key "pin", so
                                // placemarks pointing at the map resolve to the normal look.
                                var copyStyle = foundStyle.Clone();
                                copyStyle.Id = map.Id;
                                foundStyles.TryAdd(map.Id.ToLowerInvariant(), copyStyle);
                            }
                        }
                    }
                });

            foreach (var feature in container.Features)
            {
                RecurseElement(feature, foundStyles);
            }
        }
    }

    /// <summary>
    /// Converts KML styles into StyleMetaData for a record set as a whole and for single
    /// placemarks. Results are cached in one dictionary keyed by record set Id, style URL or
    /// metadata hash.
    /// </summary>
    internal class KmlStyleTree
    {
        private readonly IReadOnlyList<Style> _styles;
        private readonly Dictionary<string, StyleMetaData> _styleCache = [];

        public KmlStyleTree(IReadOnlyList<Style> styles)
        {
            _styles = styles ?? throw new ArgumentNullException(nameof(styles));
        }

        /// <summary>
        /// Gives a placemark that has no StyleUrl but has an inline Style a synthetic StyleUrl: the
        /// hash code of its metadata, with tracks getting the vehicle icon first. The metadata is
        /// cached under that key, so identical inline styles fall into one group and GetStyleByUri
        /// can resolve them.
        /// </summary>
        private void VerifyStyle(Placemark placemark, GeoSpatialValueTypes? geometryType = null)
        {
            if (placemark.StyleUrl != null)
            {
                return;
            }

            var style = placemark.Styles.OfType<Style>().FirstOrDefault();

            if (style == null)
            {
                return;
            }

            var metaData = style.GetStyleMetaData(geometryType);
            if (placemark.Geometry is Track)
            {
                metaData = metaData with { Icon = (int)AppIcon.Vehicle };
            }

            var styleId = metaData.GetHashCode().ToString();
            _styleCache[styleId] = metaData;

            placemark.StyleUrl = new Uri(styleId, UriKind.Relative);
        }

        /// <summary>
        /// Returns the placemark's own style only when it differs from the group's common style;
        /// null means the placemark uses the group style.
        /// </summary>
        public StyleMetaData GetStyleMetaData(Placemark placemark, RecordSet recordSet, GeoSpatialValueTypes? geometryType = null)
        {
            var recordStyle = GetStyleMetaData(recordSet, geometryType);

            StyleMetaData CopyRecordStyle()
            {
                return recordStyle with { Icon = (int)AppIcon.Vehicle };
            }

            // Without a StyleUrl the first inline Style is used; otherwise the URL is resolved
            // through the cache or the collected styles.
            var pmStyle = string.IsNullOrEmpty(placemark.StyleUrl?.OriginalString) ? placemark.Styles.OfType<Style>().FirstOrDefault()?.GetStyleMetaData(geometryType) : GetStyleByUri(placemark.StyleUrl?.OriginalString);

            // A track with no style of its own, or with its group's style, gets the group style
            // with the vehicle icon, unless the group already uses that icon.
            if (placemark.Geometry is Track)
            {
                if (pmStyle == null || recordStyle == pmStyle)
                {
                    if (recordStyle.Icon != (int)AppIcon.Vehicle)
                    {
                        pmStyle = CopyRecordStyle();
                    }
                }
            }

            if (recordStyle == pmStyle)
            {
                return null;
            }

            return pmStyle;
        }

        /// <summary>
        /// The cache key is the URL text as given, while matching against style Ids ignores a
        /// leading '#' on both sides. The geometry type of the first call for a URL fixes the
        /// cached result for later callers.
        /// </summary>
        private StyleMetaData GetStyleByUri(string? styleUri, GeoSpatialValueTypes? geometryType = null)
        {
            // The styleUri is getting stored as a hash of the metadata. It's not the most brilliant thing, but seems to work for the smallest of risks
            if (_styleCache.TryGetValue(styleUri, out var style))
            {
                return style;
            }

            var foundStyle = _styles.FirstOrDefault(s => s.Id?.TrimStart('#') == styleUri.TrimStart('#'));
            // A URL matching no collected style gets a generated random style, cached so the same
            // URL keeps the same color.
            style = foundStyle != null
                ? foundStyle.GetStyleMetaData(geometryType)
                : GenerateStyle(geometryType);

            _styleCache.Add(styleUri, style);

            return style;
        }

        /// <summary>
        /// Picks a random color used for both fill and stroke, and an icon by geometry; a null
        /// geometry type gives no icon.
        /// </summary>
        private static StyleMetaData GenerateStyle(GeoSpatialValueTypes? geometryType = null)
        {
            var selectedColor = SelectableColors.GetRandomColor(false).HexColor;
            var icon = geometryType == null ? AppIcon.None : geometryType switch
            {
                GeoSpatialValueTypes.Default => AppIcon.Placemark,
                GeoSpatialValueTypes.Point => AppIcon.Placemark,
                GeoSpatialValueTypes.Line => AppIcon.Line,
                GeoSpatialValueTypes.Polygon => AppIcon.Polygon,
                GeoSpatialValueTypes.MultiGeometry => AppIcon.None,
                _ => AppIcon.None
            };

            return new((int)icon, selectedColor) { Stroke = selectedColor };
        }

        /// <summary>
        /// Cached per record set Id ignoring case, so only the first call verifies placemark styles
        /// and picks the group style.
        /// </summary>
        public StyleMetaData GetStyleMetaData(RecordSet recordSet, GeoSpatialValueTypes? geometryType = null)
        {
            if (_styleCache.TryGetValue(recordSet.Id.ToLowerInvariant(), out var style))
            {
                return style;
            }

            recordSet.Placemarks.ForEach(p => VerifyStyle(p, geometryType));

            // Placemarks still without a StyleUrl are grouped under this random key, which is
            // non-empty and so can win the vote below.
            var tempStyleId = Guid.NewGuid().ToString();

            // Picks the most frequent StyleUrl; ties keep the first-seen group because
            // OrderByDescending is stable. Example: three placemarks on "#a" and two unstyled give
            // "#a"; two on "#a" and three unstyled give the random key, which resolves to a
            // generated style.
            var commonStyleId = recordSet.Placemarks
                .GroupBy(x => x.StyleUrl?.OriginalString ?? tempStyleId)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault(g => !string.IsNullOrEmpty(g.Key))?.Key;

            // Null only when the set has no placemarks or every key is empty.
            if (commonStyleId != null)
            {
                style = GetStyleByUri(commonStyleId, geometryType);
                _styleCache[recordSet.Id.ToLowerInvariant()] = style;
            }
            else
            {
                style = GenerateStyle(geometryType);
                _styleCache.Add(recordSet.Id.ToLowerInvariant(), style);
            }

            return style;
        }
    }

    /// <summary>
    /// A container and the container directly above it, null at the root.
    /// </summary>
    internal record KmlContainer(Container Container, Container? Parent);

    /// <summary>
    /// Placemarks is filled while the tree is walked. Parent is the container of the group's first
    /// placemark, and Source is kmzParent's name or the KML file's name.
    /// </summary>
    internal record RecordSet(
        string Id,
        string Name,
        string Source,
        string? SchemaId,
        Container? Parent,
        GeoSpatialValueTypes? GeometryType,
        List<Placemark> Placemarks);
}
