using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.IO.Import
{
    public sealed class GeoJsonImportableSourceProvider : IImportableSourceProvider
    {
        // Cap on distinct schemas produced by the geometry+schema fallback grouping. Past this, we
        // collapse to one group per geometry type so the import doesn't flood the user with options.
        internal const int MaxSchemaGroups = 20;

        private readonly FilePath _filePath;
        private readonly bool _isAutoImport;
        private readonly ILogger _logger;

        // Resolved at Create(). Preserves file order.
        private readonly IReadOnlyList<GeoJsonImportableSource.RecordSet> _recordSets;

        // Warnings collected during Create() (e.g. non-WGS84 CRS, schema-cap fallback), passed to
        // each created source.
        private readonly IReadOnlyList<string> _deferredWarnings;

        private readonly Dictionary<string, IImportableSource> _sourceCache =
            new Dictionary<string, IImportableSource>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sourceCacheLock = new object();

        private GeoJsonImportableSourceProvider(FilePath filePath, bool isAutoImport,
            IReadOnlyList<GeoJsonImportableSource.RecordSet> recordSets,
            IReadOnlyList<string> deferredWarnings, ILogger logger)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _isAutoImport = isAutoImport;
            _recordSets = recordSets;
            // Warnings are shared by reference with every created source.
            _deferredWarnings = deferredWarnings ?? Array.Empty<string>();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            Name = filePath.Name;
            Sources = recordSets.Select(r => r.Name).ToList();

            Options = new ImportOptions
            {
                Nesting = recordSets.Count > 1 ? ImportNesting.TopLevelOnly : ImportNesting.None,
            };
        }

        public string Name { get; }

        public IReadOnlyList<string> Sources { get; }

        public ImportOptions Options { get; }

        public Task<IImportableSource> GetSource(string name)
        {
            // The lock makes lookup and creation one step, so concurrent callers asking for the
            // same record set never end up with two different source instances.
            lock (_sourceCacheLock)
            {
                if (_sourceCache.TryGetValue(name, out var cached))
                {
                    return Task.FromResult(cached);
                }

                // Id is tried before Name, so a name that equals another set's Id resolves to that
                // other set. Both comparisons ignore case, matching the cache's comparer.
                var match = _recordSets.FirstOrDefault(r => r.Id.EqualsIgnoreCase(name))
                            ?? _recordSets.FirstOrDefault(r => r.Name.EqualsIgnoreCase(name));

                if (match is null)
                {
                    throw new ArgumentException($"The GeoJSON source '{name}' was not found");
                }

                // One record set can be cached under several keys (the requested name, its Id and
                // its Name), so reuse an instance already built for this Id instead of creating a
                // second source for the same record set.
                var instance = _sourceCache.Values.FirstOrDefault(s => s.Descriptor.Id.EqualsIgnoreCase(match.Id));
                if (instance is null)
                {
                    instance = new GeoJsonImportableSource(match, _filePath.Name, _isAutoImport, _deferredWarnings, _logger);
                }

                // All three keys point at the same instance, so later lookups by any spelling of
                // Id or Name return it without searching the record sets again.
                _sourceCache[name] = instance;
                _sourceCache[match.Id] = instance;
                _sourceCache[match.Name] = instance;
                return Task.FromResult(instance);
            }
        }

        /// <summary>
        /// Reads JSON tokens until it sees a well-known GeoJSON top-level shape. Returns true the
        /// moment evidence appears in a valid prefix; false on parse error, EOF, or when no evidence
        /// is found in a BOM-aware UTF-8 decode. No document re-read, no LINQ, no allocations beyond
        /// the JSON reader's running buffer.
        /// </summary>
        public static bool LooksLikeGeoJson(FilePath filePath)
        {
            if (filePath is null || !filePath.Exists)
            {
                return false;
            }

            try
            {
                using var fs = new FileStream((string)filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return LooksLikeGeoJson(fs);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sniffs the first few top-level JSON tokens and returns true if the document appears to
        /// be GeoJSON. Bounded per-token capture; no whole-document read into memory.
        /// </summary>
        public static bool LooksLikeGeoJson(Stream stream)
        {
            if (stream is null)
            {
                return false;
            }

            // Remember the start position so a seekable stream can be rewound for the real read
            // after sniffing. Non-seekable streams are left wherever reading stopped.
            var origin = stream.CanSeek ? stream.Position : -1L;
            try
            {
                // leaveOpen and CloseInput=false keep the caller's stream open after the reader
                // and the JSON reader are disposed.
                using var sr = new StreamReader(stream, encoding: null, detectEncodingFromByteOrderMarks: true,
                    bufferSize: -1, leaveOpen: true);
                using var reader = new JsonTextReader(sr)
                {
                    CloseInput = false,
                    DateParseHandling = DateParseHandling.None,
                };

                // Top-level value must be a JSON object.
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                {
                    return false;
                }

                while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                {
                    // The property name is matched ignoring case, but IsGeoJsonRootType compares
                    // its value exactly, so "featurecollection" is rejected.
                    if (reader.TokenType == JsonToken.PropertyName &&
                        string.Equals(reader.Value as string, "type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!reader.Read() || reader.TokenType != JsonToken.String)
                        {
                            return false;
                        }
                        // The first top-level "type" member decides the result. Any later members
                        // are never read.
                        return IsGeoJsonRootType(reader.Value as string);
                    }

                    if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                    {
                        // Skip nested values so a "type" inside them, such as one inside
                        // "properties", is never mistaken for the root type.
                        reader.Skip();
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (origin >= 0 && stream.CanSeek)
                {
                    stream.Position = origin;
                }
            }
        }

        private static bool IsGeoJsonRootType(string type) => type switch
        {
            "FeatureCollection" => true,
            "Feature" => true,
            "Polygon" => true,
            "Point" => true,
            "MultiPoint" => true,
            "LineString" => true,
            "MultiLineString" => true,
            "MultiPolygon" => true,
            "GeometryCollection" => true,
            _ => false,
        };

        /// <summary>
        /// Loads and normalizes a GeoJSON file. Parsing happens on a background thread so the UI
        /// stays responsive for very large files. Grouping discipline per feature:
        ///   1. Explicit record type (a feature member <c>recordType</c>, <c>featureClass</c>, <c>layer</c>,
        ///      or <c>class</c>) wins, and splits by geometry when one label has mixed geometry.
        ///   2. Otherwise cluster by geometry type, then by superset/subset on property keys, so
        ///      optional attributes (e.g. <c>area_ha</c> on some polygons) coalesce into one group
        ///      instead of fragmenting by schema alone.
        ///   3. If the schema-based pass exceeds <see cref="MaxSchemaGroups"/> distinct groups,
        ///      collapse to one group per geometry-type bucket so the import doesn't flood the user.
        /// </summary>
        public static async Task<GeoJsonImportableSourceProvider> Create(FilePath filePath, bool isAutoImport, ILogger logger)
        {
            if (filePath is null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }
            if (!filePath.Exists)
            {
                throw new FileNotFoundException("The GeoJSON file does not seem to exist", filePath.FullPath);
            }

            var provider = await Task.Run(() =>
            {
                // File reading, parsing and grouping all run on a worker thread. A parse error or
                // ImportException surfaces from the awaited task.
                var root = LoadRoot(filePath);
                var nonWgs84Crs = DetectNonWgs84Crs(root);
                var features = NormalizeToFeatures(root);

                var namedFeatures = new List<JObject>();
                var unnamedFeatures = new List<JObject>();
                foreach (var feature in features)
                {
                    if (GetExplicitRecordType(feature) is not null)
                    {
                        namedFeatures.Add(feature);
                    }
                    else
                    {
                        unnamedFeatures.Add(feature);
                    }
                }

                var namedGroups = GroupByExplicitRecordType(namedFeatures);
                var schemaGroups = GroupByGeometryAndSchema(unnamedFeatures);
                var deferredWarnings = new List<string>();

                if (!string.IsNullOrEmpty(nonWgs84Crs))
                {
                    deferredWarnings.Add(nonWgs84Crs);
                }

                // The cap is checked only on the unlabeled schema groups. Labeled groups are never
                // collapsed and do not count toward the limit.
                if (schemaGroups.Count > MaxSchemaGroups)
                {
                    deferredWarnings.Add($"GeoJSON properties produced {schemaGroups.Count} distinct schemas " +
                                        $"(more than {MaxSchemaGroups}); grouping unlabeled features by geometry type only.");
                    schemaGroups = GroupByGeometryOnly(unnamedFeatures);
                }

                // Labeled sets always come first, then unlabeled sets, each in first-appearance
                // order.
                var recordSets = namedGroups.Concat(schemaGroups).ToList();

                return new GeoJsonImportableSourceProvider(filePath, isAutoImport, recordSets, deferredWarnings, logger);
            });

            return provider;
        }

        // Priority is the array order.
        private static readonly string[] RecordTypeMemberNames =
            { "recordType", "featureClass", "layer", "class" };

        /// <summary>
        /// Reads any of the recognized record-type member names on the feature object
        /// and returns it if it's a non-empty string; priority is the
        /// order in <see cref="RecordTypeMemberNames"/>. Returns null when no recognized
        /// name is present or its value isn't a non-empty string.
        /// </summary>
        private static string GetExplicitRecordType(JObject feature)
        {
            foreach (var name in RecordTypeMemberNames)
            {
                var prop = feature.Property(name, StringComparison.OrdinalIgnoreCase);
                if (prop?.Value is { Type: JTokenType.String } tok)
                {
                    var text = tok.Value<string>();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Groups features by case-insensitive <c>recordType</c> value. Within a single label, geometry
        /// must be uniform: if a label has multiple classified geometries, splits per-geometry and
        /// appends the geometry type to the name. The recordType is
        /// the primary group key; geometry is the secondary split.
        /// </summary>
        private static IReadOnlyList<GeoJsonImportableSource.RecordSet> GroupByExplicitRecordType(
            IReadOnlyList<JObject> namedFeatures)
        {
            if (namedFeatures.Count == 0)
            {
                return Array.Empty<GeoJsonImportableSource.RecordSet>();
            }

            // (geometryClassification, normalizedKey) -> (originalKey, features, anyMultiGeometry)
            var byRecordAndGeom = new Dictionary<(GeoSpatialValueTypes, string), (string OriginalKey, List<JObject> Features, bool MixedGeom)>();
            var insertionOrder = new List<(GeoSpatialValueTypes, string)>();

            foreach (var feature in namedFeatures)
            {
                var (geomType, isMulti) = ClassifyGeometry(feature);
                // Only features with a non-empty recordType reached this list, so this call cannot
                // return null here.
                var originalKey = GetExplicitRecordType(feature)!;
                var normalizedKey = originalKey.ToLowerInvariant();
                var subKey = (geomType, normalizedKey);

                if (!byRecordAndGeom.TryGetValue(subKey, out var bucket))
                {
                    byRecordAndGeom[subKey] = (originalKey, new List<JObject> { feature }, isMulti);
                    insertionOrder.Add(subKey);
                }
                else
                {
                    bucket.Features.Add(feature);
                    if (isMulti)
                    {
                        // The tuple is a value copy, so the flag is rebuilt and written back. The
                        // Features list is a shared reference, and the Add above already reached
                        // the stored bucket.
                        bucket = (bucket.OriginalKey, bucket.Features, true);
                    }
                    byRecordAndGeom[subKey] = bucket;
                }
            }

            // Output follows the file order in which each recordType/geometry pair first appeared,
            // so layout stays predictable.
            var namesPerLabel = byRecordAndGeom.Keys
                .GroupBy(k => k.Item2)
                .ToDictionary(g => g.Key, g => g.Select(k => k.Item1).ToList());

            var result = new List<GeoJsonImportableSource.RecordSet>(byRecordAndGeom.Count);
            foreach (var subKey in insertionOrder)
            {
                var bucket = byRecordAndGeom[subKey];
                var (geomType, _) = subKey;
                // When any member is a Multi* type, the set is shown as generic MultiGeometry. The Id
                // and name still use the base classified type.
                var displayGeom = bucket.MixedGeom ? GeoSpatialValueTypes.MultiGeometry : geomType;
                // The lookup key is lowercased to match how namesPerLabel was keyed. Labels that
                // differ only in case share one group, and the first-seen OriginalKey spelling is
                // kept.
                var hasMultipleGeomsForLabel = namesPerLabel[bucket.OriginalKey.ToLowerInvariant()].Count > 1;

                var name = hasMultipleGeomsForLabel
                    ? $"{bucket.OriginalKey} ({geomType})"
                    : bucket.OriginalKey;
                // The Id always includes the geometry, so it stays unique per (label, geometry)
                // pair even when the display name is just the label.
                var id = $"{bucket.OriginalKey}_{geomType}";

                result.Add(new GeoJsonImportableSource.RecordSet(id, name, displayGeom, bucket.Features));
            }

            return result;
        }

        private static JToken LoadRoot(FilePath filePath)
        {
            using var fs = new FileStream((string)filePath, FileMode.Open, FileAccess.Read);
            using var sr = new StreamReader(fs);
            using var reader = new JsonTextReader(sr);
            reader.DateParseHandling = DateParseHandling.None;
            return JToken.ReadFrom(reader);
        }

        /// <summary>
        /// Returns a user-facing warning if the GeoJSON declares a non-WGS84 CRS — whether a
        /// non-WGS84 <c>"crs"</c> object or a <c>"crs"</c> object without a name — or <c>null</c> if
        /// nothing needs flagging. Per RFC 7946 GeoJSON is WGS84 (CRS84); coordinates are imported as-is.
        /// </summary>
        private static string DetectNonWgs84Crs(JToken root)
        {
            if (root is not JObject rootObj)
            {
                return null;
            }

            if (rootObj["crs"] is not JObject crsObj)
            {
                return null;
            }

            // Value<string>() throws if "name" is an object or array. Create does not catch this,
            // so such a file fails to load.
            var crsName = crsObj["properties"]?["name"]?.Value<string>();
            if (string.IsNullOrEmpty(crsName))
            {
                return $"The GeoJSON file specifies a coordinate reference system. " +
                       $"Per RFC 7946 GeoJSON must use WGS84; coordinates will be imported as-is.";
            }

            // This is a substring test, so any name containing "4326", "CRS84" or "WGS84" is
            // treated as WGS84.
            var isWgs84 = crsName.Contains("CRS84", StringComparison.OrdinalIgnoreCase)
                          || crsName.Contains("4326", StringComparison.OrdinalIgnoreCase)
                          || crsName.Contains("WGS84", StringComparison.OrdinalIgnoreCase);

            if (isWgs84)
            {
                return null;
            }

            return $"The GeoJSON file specifies coordinate reference system '{crsName}'. " +
                   $"Per RFC 7946 GeoJSON must use WGS84; coordinates will be imported as-is.";
        }

        /// <summary>
        /// Converts the root into an ordered feature list. <c>FeatureCollection</c> is unwrapped,
        /// bare <c>Feature</c> wraps to one, bare geometry wraps to a single Feature with
        /// empty properties. Other roots raise <see cref="ImportException"/>.
        /// </summary>
        private static IReadOnlyList<JObject> NormalizeToFeatures(JToken root)
        {
            if (root is not JObject rootObj)
            {
                throw new ImportException("The GeoJSON file root must be a JSON object");
            }

            var typeToken = rootObj["type"]?.Value<string>();
            if (string.IsNullOrEmpty(typeToken))
            {
                throw new ImportException("The GeoJSON file is missing a 'type' member");
            }

            switch (typeToken)
            {
                case "FeatureCollection":
                    if (rootObj["features"] is not JArray features)
                    {
                        // A FeatureCollection with a missing or non-array "features" member yields
                        // no features and no error. Non-object array entries are dropped.
                        return Array.Empty<JObject>();
                    }
                    return features.OfType<JObject>().ToList();

                case "Feature":
                    return new[] { rootObj };

                case "Polygon":
                case "Point":
                case "MultiPoint":
                case "LineString":
                case "MultiLineString":
                case "MultiPolygon":
                case "GeometryCollection":
                    // The wrapped geometry gets empty properties, so it has an empty key set in
                    // schema clustering.
                    var wrapped = new JObject
                    {
                        ["type"] = "Feature",
                        ["properties"] = new JObject(),
                        ["geometry"] = rootObj,
                    };
                    return new[] { wrapped };

                default:
                    throw new ImportException($"Unsupported GeoJSON root type '{typeToken}'");
            }
        }

        /// <summary>
        /// Groups features by (geometry shape, combined property names) so differing attribute sets
        /// produce distinct record sets.
        /// </summary>
        private static IReadOnlyList<GeoJsonImportableSource.RecordSet> GroupByGeometryAndSchema(
            IReadOnlyList<JObject> features)
        {
            var groups = new Dictionary<GeoSpatialValueTypes, List<JObject>>();
            var isMulti = new Dictionary<GeoSpatialValueTypes, bool>();
            var insertionOrder = new List<GeoSpatialValueTypes>();

            foreach (var feature in features)
            {
                var (geomType, mergedIsMulti) = ClassifyGeometry(feature);

                if (!groups.TryGetValue(geomType, out var bucket))
                {
                    bucket = new List<JObject>();
                    groups[geomType] = bucket;
                    isMulti[geomType] = false;
                    insertionOrder.Add(geomType);
                }

                bucket.Add(feature);
                if (mergedIsMulti)
                {
                    isMulti[geomType] = true;
                }
            }

            var result = new List<GeoJsonImportableSource.RecordSet>();

            foreach (var geomType in insertionOrder)
            {
                var geomString = geomType.ToString();
                var displayGeom = isMulti[geomType] ? GeoSpatialValueTypes.MultiGeometry : geomType;
                var bucket = groups[geomType];

                // Cluster by superset/subset so optional attributes coalesce. With a single cluster
                // the bare geom label is right; with multiple clusters the label gets a letter
                // suffix so the source list reads "Point A"/"Point B" instead of bare geometry
                // names repeated, and the user can pick which schema variant to import.
                var clusters = ClusterFeaturesBySubsetSchema(bucket);
                // A bucket with a single cluster keeps the bare geometry name as both Id and name.
                // Otherwise each cluster gets a lettered suffix in cluster order.
                if (clusters.Count == 1)
                {
                    result.Add(new GeoJsonImportableSource.RecordSet(geomString, geomString, displayGeom, clusters[0]));
                    continue;
                }

                for (var i = 0; i < clusters.Count; i++)
                {
                    var suffix = LetterSuffix(i);
                    var id = $"{geomString}_{suffix}";
                    var name = $"{geomString} {suffix}";
                    result.Add(new GeoJsonImportableSource.RecordSet(id, name, displayGeom, clusters[i]));
                }
            }

            return result;
        }

        /// <summary>
        /// Clusters a geometry bucket's features by subset/superset relationships among their
        /// property-name sets. Two features join a cluster when one's key set is a subset
        /// of the other's (case-insensitive). Transitive merges then collapse the result.
        /// </summary>
        private static List<List<JObject>> ClusterFeaturesBySubsetSchema(IReadOnlyList<JObject> features)
        {
            // Each cluster tracks its feature list and the union of every member's keys.
            var clusters = new List<(HashSet<string> Keys, List<JObject> Features)>();

            foreach (var feature in features)
            {
                var keys = GetPropertyKeySet(feature);

                var matchIdx = -1;
                for (var i = 0; i < clusters.Count; i++)
                {
                    // Comparison is against the cluster's accumulated union, not against
                    // individual members. A feature whose keys are not a subset of the union, and
                    // do not contain it, starts a new cluster even if it matches one member
                    // exactly.
                    if (HasSubsetRelationship(clusters[i].Keys, keys))
                    {
                        matchIdx = i;
                        break;
                    }
                }

                if (matchIdx >= 0)
                {
                    clusters[matchIdx].Features.Add(feature);
                    clusters[matchIdx].Keys.UnionWith(keys);
                }
                else
                {
                    // The copy uses a case-insensitive comparer so later UnionWith and IsSubsetOf
                    // calls treat "Name" and "name" as the same key.
                    clusters.Add((new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase), new List<JObject>{ feature }));
                }
            }

            // Merge transitively — if X and Z both subset-relate with cluster Y but not with each other.
            bool merged;
            // A feature joins the first cluster it relates to, and that cluster's key union then
            // grows. Clusters created earlier can therefore become subset-related later. For
            // example, with {a}, {b} and then {a,b}, the third feature joins cluster {a}, which
            // becomes {a,b} and now contains {b}. Repeat until a full pass makes no merge.
            do
            {
                merged = false;
                // Stop at the first merge, because RemoveAt(j) shifts later indices and
                // invalidates the loops. The next pass rescans from the start.
                for (var i = 0; i < clusters.Count && !merged; i++)
                {
                    for (var j = i + 1; j < clusters.Count && !merged; j++)
                    {
                        if (HasSubsetRelationship(clusters[i].Keys, clusters[j].Keys))
                        {
                            clusters[i].Features.AddRange(clusters[j].Features);
                            clusters[i].Keys.UnionWith(clusters[j].Keys);
                            clusters.RemoveAt(j);
                            merged = true;
                        }
                    }
                }
            } while (merged);

            return clusters.Select(c => c.Features).ToList();
        }

        private static bool HasSubsetRelationship(HashSet<string> a, HashSet<string> b)
        {
            return a.IsSubsetOf(b) || b.IsSubsetOf(a);
        }

        private static HashSet<string> GetPropertyKeySet(JObject feature)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A feature with missing or non-object properties has an empty key set. The empty set
            // is a subset of every set, so it joins the first cluster in its bucket.
            if (feature["properties"] is not JObject props)
            {
                return keys;
            }

            foreach (var prop in props.Properties())
            {
                if (!string.IsNullOrEmpty(prop.Name))
                {
                    keys.Add(prop.Name);
                }
            }

            return keys;
        }

        private static IReadOnlyList<GeoJsonImportableSource.RecordSet> GroupByGeometryOnly(
            IReadOnlyList<JObject> features)
        {
            var groups = new Dictionary<GeoSpatialValueTypes, List<JObject>>();
            var isMulti = new Dictionary<GeoSpatialValueTypes, bool>();
            var insertionOrder = new List<GeoSpatialValueTypes>();

            foreach (var feature in features)
            {
                var (geomType, mergedIsMulti) = ClassifyGeometry(feature);

                if (!groups.TryGetValue(geomType, out var bucket))
                {
                    bucket = new List<JObject>();
                    groups[geomType] = bucket;
                    isMulti[geomType] = false;
                    insertionOrder.Add(geomType);
                }

                bucket.Add(feature);
                if (mergedIsMulti)
                {
                    isMulti[geomType] = true;
                }
            }

            var result = new List<GeoJsonImportableSource.RecordSet>(groups.Count);
            foreach (var geomType in insertionOrder)
            {
                var geomString = geomType.ToString();
                var displayGeom = isMulti[geomType] ? GeoSpatialValueTypes.MultiGeometry : geomType;
                result.Add(new GeoJsonImportableSource.RecordSet(geomString, geomString, displayGeom, groups[geomType]));
            }
            return result;
        }

        // 0 -> "A", 25 -> "Z", 26 -> "AA" — supports indefinitely many clusters per geometry.
        private static string LetterSuffix(int index)
        {
            var sb = new System.Text.StringBuilder();
            do
            {
                // This is bijective base 26. Subtracting 1 after each division makes 26 map to
                // "AA" and not "BA", so 27 gives "AB" and 701 gives "ZZ".
                sb.Insert(0, (char)('A' + (index % 26)));
                index = (index / 26) - 1;
            } while (index >= 0);
            return sb.ToString();
        }

        private static (GeoSpatialValueTypes geomType, bool isMulti) ClassifyGeometry(JObject feature)
        {
            var geom = feature["geometry"];
            var type = geom is JObject geomObj ? geomObj["type"]?.Value<string>() : null;

            switch (type)
            {
                case "Point":
                case "point":
                    return (GeoSpatialValueTypes.Point, false);
                case "LineString":
                    return (GeoSpatialValueTypes.Line, false);
                case "Polygon":
                    return (GeoSpatialValueTypes.Polygon, false);
                case "MultiPoint":
                    return (GeoSpatialValueTypes.Point, true);
                case "MultiLineString":
                    return (GeoSpatialValueTypes.Line, true);
                case "MultiPolygon":
                    return (GeoSpatialValueTypes.Polygon, true);
                case "GeometryCollection":
                    // A GeometryCollection is flagged as multi, so any bucket containing one
                    // displays as MultiGeometry.
                    return (GeoSpatialValueTypes.MultiGeometry, true);
                default:
                    // A missing, null or unrecognized geometry, or a differently cased name other
                    // than "point", falls into the None bucket.
                    return (GeoSpatialValueTypes.Default, false);
            }
        }
    }
}
