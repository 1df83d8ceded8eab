/*
 * Presents a delimited text file as an importable source. The header row becomes the field list,
 * each non-blank data row becomes a record, and a sibling .prj file, when present, fixes the
 * source coordinate system. Field names, their column positions and the row count are each
 * computed once, on first request, through lazy values. With auto-import on, each column's type is
 * inferred by rescanning the rows and eliminating candidate types that a cell contradicts; this
 * can also produce select-list metadata or a geometry kind. Records keep their raw strings and
 * call back into the source to resolve names, map select-list text to ids, and parse typed values
 * or geometry on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;
using DorneBex.Core.Csv;
using DorneBex.Core.IO;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Each pass over the data (field inference, counting, record enumeration) starts its own read of
/// the file through AsyncCsvImporter using the stored path.
/// </summary>
public class CsvImportableSource : ImportableSource
{
    /**
     * WKT type keywords used to detect whether a CSV field holds WKT geometry data.
     * Includes all OGC geometry primitives and their collection variants.
     */
    private static readonly Regex WktRegex = new(
        @"^\s*(POINT|LINESTRING|POLYGON|MULTIPOINT|MULTILINESTRING|MULTIPOLYGON|GEOMETRYCOLLECTION)\s*(Z|M|ZM)?\s*(\(|EMPTY)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The field list is built from the header on the first await and reused afterwards. Every name
    /// lookup, record enumeration and GetFields call depends on it.
    /// </summary>
    private readonly AsyncLazy<IReadOnlyList<ImportableField>> _fields;

    /// <summary>
    /// Maps each final, deduplicated field name to its zero-based column position, in header order.
    /// </summary>
    private readonly AsyncLazy<Dictionary<string, int>> _fieldToIndex;

    /// <summary>
    /// Number of rows the reader yields, counted once by a full pass over the file.
    /// </summary>
    private readonly AsyncLazy<int> _recordCount;

    private readonly FilePath _filePath;

    /// <summary>
    /// Chosen once at construction, so every GetStyle call returns the same random colour for this
    /// source.
    /// </summary>
    private readonly StyleMetaData _styleMetadata;

    /// <summary>
    /// Raw text of the sibling .prj file. It is non-null whenever that file exists, which makes the
    /// spatial reference Fixed.
    /// </summary>
    private string? _projection;

    public CsvImportableSource(FilePath filePath, ISpatialReferenceServices? services, bool isAutoImport,
        ILogger logger) : base(services, logger)
    {
        _filePath = filePath;
        // Runs before any data is read, so the spatial services already carry the file's
        // coordinate system when records later transform geometry.
        ReadPrjFile();
        Descriptor = new ImportableSourceDescriptor(_filePath.Name,
            _filePath.NameWithoutExtension, $"Imported from {_filePath.Name}", null);

        // Blank headers become "Unknown 1", "Unknown 2" and so on. Repeated headers are numbered
        // case-insensitively, so the headers Name, name, NAME become Name, name 2, NAME 3.
        _fields = new(async _ =>
        {
            var emptyFieldNumber = 1;
            var fieldCount = new Dictionary<string, int>();
            var index = 0;
            return await AsyncCsvImporter.ReadHeaderAsync(_filePath)
                .Select(async (string h, CancellationToken _) =>
                {
                    if (string.IsNullOrEmpty(h))
                    {
                        h = $"Unknown {emptyFieldNumber++}";
                    }
                    else
                    {
                        var key = h.ToLowerInvariant();
                        if (fieldCount.TryGetValue(key, out var count))
                        {
                            h = $"{h} {++count}";
                            fieldCount[key] = count;
                        }
                        else
                        {
                            fieldCount[key] = 1;
                        }
                    }

                    // Without auto-import every column stays a plain String with no value type or
                    // metadata.
                    var dataType = DataType.String;
                    int? dataValueType = null;
                    ImportableFieldMetaData? metaData = null;
                    // Auto-import runs a full scan of the file for this column before the next
                    // header is converted, so opening a wide file costs one pass per column.
                    if (isAutoImport)
                    {
                        (dataType, dataValueType, metaData) =
                            await DetermineCsvColumnDataType(index, _filePath, Logger);
                    }

                    // Advanced once per header, so it always equals the column position of the
                    // next header to be converted.
                    index++;
                    return new ImportableField(h, h, dataType, dataValueType, string.Empty)
                    {
                        MetaData = metaData
                    };
                }).ToListAsync().ConfigureAwait(false);
        });

        // Built from the resolved field list, so positions are keyed by the deduplicated names
        // rather than the raw header text.
        _fieldToIndex = new(async a =>
        {
            var fieldList = await _fields.WithCancellation(CancellationToken.None).ConfigureAwait(false);
            var index = 0;
            return fieldList.ToDictionary(x => x.Name, _ => index++);
        });

        _recordCount = new(async _ =>
        {
            var rowNumber = 0;
            // Every row the reader yields is counted, whether or not its values are blank.
            await foreach (var row in AsyncCsvImporter.ReadRecordsAsync(_filePath))
            {
                await row.AnyAsync().ConfigureAwait(false);
                rowNumber++;
            }

            return rowNumber;
        });

        _styleMetadata = new(68, SelectableColors.GetRandomColor(false).HexColor);
    }

    /// <summary>
    /// Releases nothing; the source keeps only the path, cached lazy results and style data.
    /// </summary>
    public void Dispose()
    {
    }

    public override ImportableSourceDescriptor Descriptor { get; }

    /// <summary>
    /// Fixed whenever a .prj file was found, even if its text was empty or failed to parse, because
    /// _projection is assigned before parsing. Otherwise the user chooses the reference.
    /// </summary>
    public override SpatialReferenceConfigurability SpatialReferenceConfigurability => _projection != null
        ? SpatialReferenceConfigurability.Fixed
        : SpatialReferenceConfigurability.UserDefined;

    /// <summary>
    /// The first call triggers the header read, plus per-column type inference under auto-import.
    /// Later calls return the cached list.
    /// </summary>
    public override async Task<IReadOnlyList<ImportableField>> GetFields()
    {
        var result =
            await _fields.WithCancellation(CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// No source-level metadata is read from CSV files, so the result is always empty.
    /// </summary>
    public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
    {
        return Task.FromResult<IReadOnlyDictionary<string, object>>(ImmutableDictionary<string, object>.Empty);
    }

    /// <summary>
    /// Rows whose values are all blank are skipped without advancing rowNumber. Record numbers and
    /// ids therefore stay consecutive over the yielded records, starting at 0.
    /// </summary>
    public override async IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        var fields =
            await _fields.WithCancellation(CancellationToken.None).ConfigureAwait(false);
        // Checked once per enumeration rather than per row. When no header matches the name field,
        // the lookup below is skipped, which also avoids its not-found exception.
        var resolveDisplayName = fields.Any(f =>
            ImportableField.NameField.MatchesName(f.Name));
        var rowNumber = 0;
        await foreach (var row in AsyncCsvImporter.ReadRecordsAsync(_filePath))
        {
            var values = await row.ToListAsync().ConfigureAwait(false);
            if (values.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            string? recordName = null;
            if (resolveDisplayName)
            {
                // A row whose name cell is empty, or too short to reach the name column, falls
                // back to the descriptor name followed by the row number. For example, the third
                // kept row ends in " 2".
                recordName = await GetFieldValue(ImportableField.NameField.Name, values).ConfigureAwait(false) is
                    { } nameField && !string.IsNullOrEmpty(nameField.Value)
                    ? nameField.Value
                    : $"{Descriptor.Name} {rowNumber}";
            }
            else
            {
                recordName = $"{Descriptor.Name} {rowNumber}";
            }

            // The record keeps a reference to this source so its typed getters can reuse the field
            // index and the select-list mapping.
            yield return new CsvImportableRecord(this, recordName, rowNumber, values);

            rowNumber++;
        }
    }

    /// <summary>
    /// Cached after the first full pass; later calls do not reread the file.
    /// </summary>
    public override async Task<int> GetRecordCount()
    {
        return await _recordCount.WithCancellation(CancellationToken.None).ConfigureAwait(false);
    }

    public override Task<StyleMetaData> GetStyle()
    {
        return Task.FromResult(_styleMetadata);
    }

    /// <summary>
    /// Looks beside the CSV for a file with the same name and a .prj extension. A missing file
    /// leaves the reference user-defined. A parse failure is only logged, so construction still
    /// succeeds.
    /// </summary>
    private void ReadPrjFile()
    {
        var projectionPath = _filePath.WithExtension("prj");
        if (!projectionPath.Exists)
        {
            return;
        }

        var projection = File.ReadAllText(projectionPath);
        _projection = projection;
        if (!string.IsNullOrEmpty(_projection))
        {
            try
            {
                var cf = new CoordinateSystemFactory();
                // Parses the WKT coordinate-system definition held in the .prj text.
                var cs = cf.CreateFromWkt(_projection);
                CreateCoordinateTransformation(cs);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to determine CSV coordinate system from .prj {0}", _projection);
            }
        }
    }

    /// <summary>
    /// Pushes the parsed coordinate system into the shared spatial services so later transforms use
    /// it as their source. Without services the definition is read but only produces a warning.
    /// </summary>
    private void CreateCoordinateTransformation(CoordinateSystem coordinateSystem)
    {
        if (!(SpatialServices is { } services))
        {
            Logger.LogWarning("No spatial services available to set source coordinate system");
            return;
        }

        if (coordinateSystem != null!)
        {
            Logger.LogDebug("Updating file import source srid from {0} to {1}",
                services.SourceSrid, coordinateSystem.AuthorityCode);
            services.UpdateSourceSrid(coordinateSystem);
        }
    }

    /// <summary>
    /// Returns the raw cell as both value and display text. For select-list columns the value is
    /// replaced by the matching item id while the text is kept for display. An unknown name throws;
    /// a known name past the end of a short row returns null.
    /// </summary>
    internal async Task<ParsedFieldValue<string>?> GetFieldValue(string name, IReadOnlyList<string> rowValues)
    {
        var index = await GetIndexForField(name).ConfigureAwait(false);
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(name), "The requested field was not found");
        }

        // Rows may have fewer cells than the header. A row with 3 values asked for the fourth
        // column (index 3) yields null rather than an index error.
        if (index > rowValues.Count - 1)
        {
            return null;
        }

        var stringValue = rowValues[index];
        var displayValue = stringValue;

        if (await GetSourceField(index) is not
            { } field)
        {
            return new ParsedFieldValue<string>(stringValue, displayValue);
        }

        // Only String columns typed as SelectList and carrying metadata get text-to-id mapping;
        // that metadata comes from auto-import inference.
        if (field.DataType == DataType.String &&
            field.DataValueType == (int)StringValueTypes.SelectList &&
            field.MetaData != null)
        {
            stringValue = GetSelectListValueId(field, displayValue);
        }

        return new ParsedFieldValue<string>(stringValue, displayValue);
    }

    private async Task<ImportableField?> GetSourceField(int index)
    {
        ImportableField? field = null;
        var fields = await _fields.WithCancellation(CancellationToken.None).ConfigureAwait(false);
        if (fields.Count > index)
        {
            field = fields[index];
        }

        return field;
    }

    /// <summary>
    /// Matches item text exactly and case-sensitively. A value with no matching item passes through
    /// unchanged as its own id.
    /// </summary>
    private static string GetSelectListValueId(ImportableField field, string displayValue)
    {
        var item = field.MetaData?.SelectListItems?.FirstOrDefault((i) =>
            i.Text == displayValue);
        return item?.Id ?? displayValue;
    }

    /// <summary>
    /// Tries an exact dictionary hit first, then a case-insensitive scan that returns the first
    /// match in dictionary enumeration order. A result of -1 means no field, which GetFieldValue
    /// turns into an exception.
    /// </summary>
    private async Task<int> GetIndexForField(string name)
    {
        var indexes =
            await _fieldToIndex.WithCancellation(CancellationToken.None).ConfigureAwait(false);
        var result = indexes.GetValueOrDefault(name, -1);
        if (result >= 0)
        {
            return result;
        }

        foreach (var i in indexes)
        {
            if (i.Key.EqualsIgnoreCase(name))
            {
                return i.Value;
            }
        }

        Logger.LogWarning("Failed to find field index match name {name}", name);
        return result;
    }

    /// <summary>
    /// No structural checks are made, so every CSV source reports no validation error.
    /// </summary>
    public override Task<ImportableSourceValidationError?> ValidateSource()
    {
        return Task.FromResult<ImportableSourceValidationError?>(null);
    }

    /**
     * Determines the most likely column type for a CSV column at the given index
     * by scanning the rows of the file. Each candidate type is eliminated after
     * seeing a value that cannot belong to that type. The analysis stops early
     * once a single candidate remains after more than 1000 rows, or when all
     * candidates are eliminated.
     */
    private static async Task<(DataType Type, int? ValueType, ImportableFieldMetaData? MetaData)>
        DetermineCsvColumnDataType(int index, string filepath, ILogger logger)
    {
        // Dictionary order sets priority: after scanning, the first surviving key wins, so a
        // column of plain integers that also parses as decimal resolves to Number ahead of
        // Decimal, and String is the last resort.
        var typeCandidates = new Dictionary<DataType, List<int>>
        {
            [DataType.Bool] = [0],
            [DataType.Number] = [0],
            [DataType.Decimal] = [0],
            [DataType.GeoSpatial] = [(int)GeoSpatialValueTypes.Point],
            [DataType.DateTime] = [2, 0],
            [DataType.String] = [(int)StringValueTypes.SelectList],
        };
        // Counts how often each cell value occurs in this column. Its key count drives the
        // select-list limit, the geospatial check and the final fallbacks.
        var distinctValues = new Dictionary<string, int>();
        // Counts every row read, including rows too short to have this column, and serves as the
        // denominator for the select-list ratios below.
        var totalValues = 0;

        await foreach (var row in AsyncCsvImporter.ReadRecordsAsync(filepath))
        {
            totalValues++;
            // Rows lacking this column are skipped for type testing but are still counted in
            // totalValues.
            if (await row.ToListAsync().ConfigureAwait(false) is not { Count: > 0 } values || values.Count <= index)
            {
                continue;
            }

            var value = values[index];

            var valuesCount = 0;
            if (distinctValues.ContainsKey(value))
            {
                valuesCount = distinctValues[value];
            }

            // Updated before testing, so the current value already counts toward
            // distinctValues.Count. As a result, the select-list candidate fails on the row that
            // brings the distinct count to 50.
            distinctValues[value] = ++valuesCount;

            // The dictionary and lists are snapshotted with ToArray because candidates and value
            // types are removed while iterating.
            foreach (var candidate in typeCandidates.ToArray())
            {
                foreach (var valueType in candidate.Value.ToArray())
                {
                    if (SatisfiesTypeRequirement(value, candidate.Key, valueType, distinctValues, logger))
                    {
                        continue;
                    }

                    // A failing value type is dropped for good, and a type left with none is
                    // removed. One contradicting value, such as "abc" in a numeric column, rules
                    // Number out for the rest of the scan.
                    candidate.Value.Remove(valueType);
                    if (candidate.Value.Count != 0)
                    {
                        continue;
                    }

                    typeCandidates.Remove(candidate.Key);
                    if (typeCandidates.Count == 0)
                    {
                        // This break only leaves the inner loop. Any remaining snapshot entries
                        // already have empty lists, so the outer loop does no further work.
                        break;
                    }
                }
            }

            // Stops when every candidate is gone, or when exactly one type with one value type
            // survives after more than 1000 rows. Because && binds tighter than ||, the row
            // threshold applies only to the single-survivor case.
            if (typeCandidates.Count == 1 && (typeCandidates.First().Value?.Count == 1 && totalValues > 1000) ||
                typeCandidates.Count == 0)
            {
                break;
            }
        }

        // No survivor, or at most one distinct value (for example a column that is entirely empty
        // or repeats one value), gives a plain String.
        if (typeCandidates.Count <= 0 || distinctValues.Count <= 1)
        {
            return (DataType.String, null, null);
        }

        var first = typeCandidates.First();
        switch (first.Key)
        {
            // A Bool column holding only blanks plus one other value, such as "" and "true", does
            // not count as boolean. Bool is dropped and the next surviving candidate is used, or
            // plain String if Bool was the only one.
            case DataType.Bool when
                distinctValues.ContainsKey(string.Empty) && distinctValues.Count <= 2:
                if (typeCandidates.Count == 1)
                {
                    return (DataType.String, null, null);
                }

                typeCandidates.Remove(DataType.Bool);
                first = typeCandidates.First();
                break;
        }

        ImportableFieldMetaData? metaData = null;
        switch (first.Key)
        {
            case DataType.String when first.Value.FirstOrDefault() == (int)StringValueTypes.SelectList:
                // A select list needs repetition. With 100 rows, 50 distinct values give 100 >=
                // 100 and are rejected, while 40 pass. Fewer than 10 rows are never enough.
                if (distinctValues.Count * 2 >= totalValues || totalValues < 10)
                {
                    return (DataType.String, null, null);
                }

                // Also rejected when blanks fill more than 80% of rows (over 80 of 100, since 100
                // / 1.25 = 80), or when there are two or fewer distinct values.
                if ((distinctValues.ContainsKey(string.Empty) &&
                     distinctValues[string.Empty] > totalValues / 1.25) ||
                    distinctValues.Count <= 2)
                {
                    return (DataType.String, null, null);
                }

                // Items are the distinct non-empty values, and users may add further entries.
                metaData = new ImportableFieldMetaData
                {
                    SelectListOptions = new SelectListOptions { UserCanAdd = true },
                    SelectListItems = distinctValues.Keys
                        .Where(k => !string.IsNullOrEmpty(k))
                        .Select(v => new SelectListItem(v))
                        .ToArray()
                };
                break;
            // Geospatial columns get their geometry kind from the distinct values rather than from
            // the candidate's own value type.
            case DataType.GeoSpatial:
                return (DataType.GeoSpatial,
                    (int)DetermineGeoSpatialValueType(distinctValues.Keys, logger), null);
        }

        // For the remaining types the first surviving value type is reported.
        return (first.Key, first.Value.FirstOrDefault(), metaData);
    }

    /**
     * Returns the most appropriate GeoSpatialValueType given observed CSV field
     * values. A single consistent geometry type is reported precisely; a mix of
     * types falls back to MultiGeometry.
     */
    private static GeoSpatialValueTypes DetermineGeoSpatialValueType(IEnumerable<string> values, ILogger logger)
    {
        var found = new HashSet<GeoSpatialValueTypes>();
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A value that looks like WKT but fails to parse adds nothing. Any non-WKT value is
            // taken as a coordinate pair and counts as Point.
            if (LooksLikeWkt(value))
            {
                var geom = TryParseWkt(value, logger);
                if (geom != null)
                {
                    found.Add(MapGeometryType(geom));
                }
            }
            else
            {
                found.Add(GeoSpatialValueTypes.Point);
            }
        }

        // For example, POINT and LINESTRING values give {Point, Line} and therefore MultiGeometry.
        // A MULTIPOINT alone also maps to MultiGeometry, and having no usable values defaults to
        // Point.
        return found.Count switch
        {
            1 => found.First(),
            > 1 => GeoSpatialValueTypes.MultiGeometry,
            _ => GeoSpatialValueTypes.Point
        };
    }

    /// <summary>
    /// A cheap pre-check before full parsing: a geometry keyword, an optional Z, M or ZM, then "("
    /// or EMPTY, ignoring case and leading spaces. So "point z (1 2 3)" matches but "Point of
    /// interest" does not.
    /// </summary>
    private static bool LooksLikeWkt(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && WktRegex.IsMatch(value);
    }

    private static Geometry? TryParseWkt(string value, ILogger logger)
    {
        try
        {
            // The value is trimmed because the pre-check accepts leading whitespace.
            return new WKTReader().Read(value.Trim());
        }
        catch (Exception ex)
        {
            // Failures are only logged at debug level and return null; callers treat null as an
            // unparsable cell.
            logger.LogDebug(ex, "Failed to parse WKT value '{Value}'", value);
            return null;
        }
    }

    /// <summary>
    /// LineString subclasses such as LinearRing also map to Line. Multi-geometries and collections
    /// fall through to MultiGeometry.
    /// </summary>
    private static GeoSpatialValueTypes MapGeometryType(Geometry geometry)
    {
        return geometry switch
        {
            Point => GeoSpatialValueTypes.Point,
            LineString => GeoSpatialValueTypes.Line,
            Polygon => GeoSpatialValueTypes.Polygon,
            _ => GeoSpatialValueTypes.MultiGeometry
        };
    }

    /**
     * Transforms all coordinates of a geometry in-place using the supplied spatial
     * reference services.
     */
    private static void TransformInPlace(Geometry geometry, ISpatialReferenceServices? spatialServices)
    {
        if (spatialServices == null)
        {
            return;
        }

        // Only X and Y pass through the transform; Z and M are left unchanged.
        foreach (var coord in geometry.Coordinates)
        {
            var (x, y) = spatialServices.Transform(coord.X, coord.Y);
            coord.X = x;
            coord.Y = y;
        }
    }

    /// <summary>
    /// Returns null for a null or empty geometry, so callers drop empty parts. Coordinates are
    /// transformed before the envelope is read, so the bounding box uses the transformed values.
    /// </summary>
    private static ImportableGeometry? BuildImportableGeometry(Geometry geometry, bool isMultiGeometry,
        ISpatialReferenceServices? spatialServices)
    {
        if (geometry == null || geometry.IsEmpty)
        {
            return null;
        }

        TransformInPlace(geometry, spatialServices);
        var envelope = geometry.EnvelopeInternal;
        // The Y bounds are passed before the X bounds, min pair first and then max pair.
        var geoBox = new GeographicBoundingBox(envelope.MinY, envelope.MinX, envelope.MaxY, envelope.MaxX);
        // Parts taken from a collection are all tagged MultiGeometry regardless of their own
        // shape.
        var type = isMultiGeometry ? GeoSpatialValueTypes.MultiGeometry : MapGeometryType(geometry);
        var data = GeoJson.ToGeoJson(geometry);
        return new ImportableGeometry(type, data, geoBox);
    }

    /**
     * Inspects a WKT geometry derived from a CSV column value and yields one
     * ImportableGeometry per constituent shape. A MULTIPOINT, MULTILINESTRING,
     * MULTIPOLYGON, or GEOMETRYCOLLECTION is expanded into individual geometries.
     * All coordinates are transformed by the spatial services before yielding.
     */
    private static IEnumerable<ImportableGeometry> EnumerateWktGeometries(Geometry? geometry,
        ISpatialReferenceServices? spatialServices)
    {
        if (geometry == null || geometry.IsEmpty)
        {
            yield break;
        }

        // Each part of a multi-geometry or collection becomes its own geometry tagged MultiGeometry; empty
        // parts are dropped.
        if (geometry is GeometryCollection collection)
        {
            // In NetTopologySuite the MULTI* types derive from GeometryCollection, so this one
            // branch expands all four collection kinds. A nested collection part is built as a
            // single geometry, not expanded further.
            for (var i = 0; i < collection.NumGeometries; i++)
            {
                if (BuildImportableGeometry(collection.GetGeometryN(i), isMultiGeometry: true, spatialServices) is { } item)
                {
                    yield return item;
                }
            }
        }
        else if (BuildImportableGeometry(geometry, isMultiGeometry: false, spatialServices) is
                 { } item)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Tests one cell against one candidate type; true keeps the candidate. Empty cells pass Bool,
    /// Number, Decimal and GeoSpatial but fail DateTime, so one blank cell rules out DateTime.
    /// Number, Decimal and DateTime parsing use the current culture.
    /// </summary>
    private static bool SatisfiesTypeRequirement(string value, DataType dataType, int valueType,
        Dictionary<string, int> distinctValues, ILogger logger)
    {
        switch (dataType)
        {
            case DataType.String:
                if ((StringValueTypes)valueType == StringValueTypes.SelectList)
                {
                    // SelectList is String's only value type, so the 50th distinct value removes
                    // String as a candidate altogether.
                    return distinctValues.Count < 50;
                }

                break;
            case DataType.Bool:
                if (string.IsNullOrEmpty(value) || bool.TryParse(value, out _))
                {
                    return true;
                }

                break;
            case DataType.Number:
                if (string.IsNullOrEmpty(value) || long.TryParse(value, out _))
                {
                    return true;
                }

                break;
            case DataType.Decimal:
                if (string.IsNullOrEmpty(value) || double.TryParse(value, out _))
                {
                    return true;
                }

                break;
            case DataType.DateTime:
                if (DateTime.TryParse(value, out _))
                {
                    return true;
                }

                break;
            case DataType.GeoSpatial:
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return true;
                    }

                    if (LooksLikeWkt(value))
                    {
                        return TryParseWkt(value, logger) != null;
                    }

                    // Non-WKT text must parse as a location. Once two or more distinct values
                    // exist, a location is accepted only if some distinct value contains the
                    // culture's decimal separator or a degree sign, which rules out whole-number
                    // text that happens to parse.
                    var point = MappedImportablePoint.ParseFullLocation(value, null);
                    return point != null &&
                           (distinctValues.Count <= 1 || distinctValues.Keys.Any(k =>
                               k.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator) ||
                               k.Contains('°')));
                }
                catch
                {
                    // Any exception from location parsing counts as a failed cell rather than
                    // ending the scan.
                    return false;
                }
            }
            // Types outside the candidate list never satisfy a requirement.
            default:
                return false;
        }

        return false;
    }

    /// <summary>
    /// Represents one CSV row. It holds the cell strings, defers every lookup and select-list
    /// mapping to the owning source, and parses typed values only when a getter is called.
    /// </summary>
    private sealed class CsvImportableRecord : ParsedFieldImportableRecord
    {
        private readonly IReadOnlyList<string> _fieldValues;
        private readonly CsvImportableSource _source;

        public CsvImportableRecord(CsvImportableSource source, string recordName, int rowNumber,
            IReadOnlyList<string> fieldValues)
        {
            _source = source;
            _fieldValues = fieldValues;
            Descriptor = new ImportableRecordDescriptor(CreateRecordId(source, rowNumber), recordName, null,
                source.Descriptor);
        }

        /// <summary>
        /// Ids combine the source id and the row number, so row 3 gives "&lt;source id&gt;_3". Ids
        /// are unique within one enumeration of the source.
        /// </summary>
        private static string CreateRecordId(CsvImportableSource source, int rowNumber)
        {
            return $"{source.Descriptor.Id}_{rowNumber}";
        }

        public override ImportableRecordDescriptor Descriptor { get; }

        /// <summary>
        /// Yields the cell once, or nothing when the row is too short. An unknown field name throws
        /// from the source lookup.
        /// </summary>
        public override async IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
        {
            if (await GetFieldValue(name).ConfigureAwait(false) is
                { } value)
            {
                yield return value;
            }
        }

        public override async IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
        {
            if (await GetFieldValue(name).ConfigureAwait(false) is not
                { } field)
            {
                yield break;
            }

            // A blank cell means no value, so nothing is yielded. Non-empty text that does not
            // parse throws ImportException instead of being skipped.
            if (string.IsNullOrEmpty(field.Value))
            {
                yield break;
            }

            if (!ParsedFieldValue.TryParseNumber(field.Value, out var numberValue))
            {
                throw new ImportException("The value was not a number");
            }

            yield return numberValue!;
        }

        public override async IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
        {
            if (await GetFieldValue(name).ConfigureAwait(false) is not
                { } field)
            {
                yield break;
            }

            if (string.IsNullOrEmpty(field?.Value))
            {
                yield break;
            }

            // Follows the same rules as GetNumber, but uses decimal parsing.
            if (!ParsedFieldValue.TryParseDecimal(field.Value, out var decimalValue))
            {
                throw new ImportException("The value was not a decimal");
            }

            yield return decimalValue!;
        }

        /// <inheritdoc />
        public override async Task<ParsedFieldValue<bool>?> GetBoolean(string name)
        {
            // Unlike the enumerating getters, this returns null for a missing or blank cell.
            if (await GetFieldValue(name).ConfigureAwait(false) is not
                { } field)
            {
                return null;
            }

            if (string.IsNullOrEmpty(field.Value))
            {
                return null;
            }

            if (!ParsedFieldValue.TryParseBool(field.Value, out var value))
            {
                throw new ImportException("The value was not a boolean");
            }

            return value;
        }

        public override async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
        {
            if (await GetFieldValue(name).ConfigureAwait(false) is not
                { } field)
            {
                yield break;
            }

            if (string.IsNullOrEmpty(field.Value))
            {
                yield break;
            }

            if (!ParsedFieldValue.TryParseDateTime(field.Value, out var dateTimeValue))
            {
                throw new ImportException("The value was not a date/time");
            }

            yield return dateTimeValue!;
        }

        /// <summary>
        /// WKT is tried first and may yield several geometries for multi or collection values.
        /// Anything else, including WKT-like text that fails to parse, goes to coordinate-pair
        /// parsing, which yields at most one point.
        /// </summary>
        public override async IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
        {
            if (await GetFieldValue(name).ConfigureAwait(false) is not
                { } field)
            {
                yield break;
            }

            var value = field.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            if (LooksLikeWkt(value))
            {
                var wkt =
                    TryParseWkt(value, _source.Logger);
                if (wkt != null)
                {
                    foreach (var item in
                             EnumerateWktGeometries(wkt, _source.SpatialServices))
                    {
                        yield return item;
                    }

                    // A parsed WKT value never falls through to point parsing, even when it yields
                    // nothing because it is empty.
                    yield break;
                }

                // WKT did not parse; fall back to coordinate-pair parsing.
            }

            // Coordinate-pair fallback: lat/lon values transformed by
            // MappedImportablePoint using the source spatial services.
            var point = MappedImportablePoint.ParseFullLocation(value,
                _source.SpatialServices);
            if (point == null)
            {
                yield break;
            }

            yield return new ImportableGeometry(GeoSpatialValueTypes.Point,
                GeoJson.ToGeoJson(point),
                point.GetBounds());
        }

        /// <inheritdoc />
        public override Task<StyleMetaData?> GetStyle()
        {
            // Records return no style of their own.
            return Task.FromResult<StyleMetaData?>(null);
        }

        /// <summary>
        /// Passes this row's cells so the source can resolve the column and apply select-list
        /// mapping.
        /// </summary>
        private Task<ParsedFieldValue<string>?> GetFieldValue(string name)
        {
            return _source.GetFieldValue(name, _fieldValues);
        }
    }
}
