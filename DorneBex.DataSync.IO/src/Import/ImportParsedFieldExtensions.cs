/*
 * Turns the fields of a parsed import record into typed trait data: bool, date/time, decimal,
 * number, text, record links and geometry. The Import*Data methods sit on the Get* readers, which
 * switch on the field's declared DataType, call the record's name-based readers, and convert or
 * parse the values. Text that cannot be parsed is reported through the warn callback and skipped
 * instead of failing the import. Each Import method keeps the usable values, joins their display
 * text one per line and pairs them with the trait from TryGetMappedTrait. Geometry import also
 * resolves or creates a geo trait through the ImportedRecordTypeMap, may widen an inactive trait
 * to MultiGeometry, and reports rejections through ImportMessageHelper and the logger.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DotNext.Threading;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.IO.Import
{
    public static class ImportParsedFieldExtensions
    {
        /// <summary>
        /// Returns null when no bool could be read, whether the value was absent, empty or
        /// unparseable. Otherwise it wraps the single value, using its source text as the display
        /// text.
        /// </summary>
        public static async Task<BoolTraitData?> ImportBoolData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            var fieldValue = await record.GetBoolean(field, warn);
            if (fieldValue is null) { return null; }
            return new BoolTraitData(record.TryGetMappedTrait(field), fieldValue.SimpleTextValue, [fieldValue.Value]);
        }

        /// <summary>
        /// Unlike ImportBoolData, this never returns null: with no usable values it still returns
        /// trait data with an empty array and a null display string. Items that GetDateTime dropped
        /// or yielded as null leave no gap in either the values or the display lines.
        /// </summary>
        public static async Task<DateTimeTraitData?> ImportDateData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            List<DateTimeOffset> values = [];
            StringBuilder displayValue = new();
            await foreach (var fieldValue in record.GetDateTime(field, warn))
            {
                if (fieldValue is not null)
                {
                    values.Add(fieldValue.Value);
                    // A value converted from another type may have no source text, so its
                    // current-culture rendering is shown instead.
                    displayValue.AppendLine(fieldValue.SimpleTextValue ?? fieldValue.Value.ToString(CultureInfo.CurrentCulture));
                }
            }
            // Trim drops the newline that AppendLine leaves after the last entry. An empty result
            // means nothing was kept, and it becomes null rather than an empty string.
            var displayString = displayValue.ToString().Trim();
            return new DateTimeTraitData(record.TryGetMappedTrait(field), displayString != string.Empty ? displayString : null, [.. values]);
        }

        /// <summary>
        /// Same collection rules as ImportDateData. Values read from a Number field arrive here
        /// already widened to double by GetDecimal.
        /// </summary>
        public static async Task<DecimalTraitData?> ImportDecimalData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            List<double> values = [];
            StringBuilder displayValue = new();
            await foreach (var fieldValue in record.GetDecimal(field, warn))
            {
                if (fieldValue is not null)
                {
                    values.Add(fieldValue.Value);
                    displayValue.AppendLine(fieldValue.SimpleTextValue ?? fieldValue.Value.ToString(CultureInfo.CurrentCulture));
                }
            }
            var displayString = displayValue.ToString().Trim();
            return new DecimalTraitData(record.TryGetMappedTrait(field), displayString != string.Empty ? displayString : null, [.. values]);
        }

        /// <summary>
        /// Example: text items "12" and "x" on a String field. "x" is warned about inside GetNumber
        /// and never yielded, so values holds [12] and the display string is "12".
        /// </summary>
        public static async Task<NumberTraitData?> ImportNumberData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            List<long> values = [];
            StringBuilder displayValue = new();
            await foreach (var fieldValue in record.GetNumber(field, warn))
            {
                if (fieldValue is not null)
                {
                    // A Decimal source is truncated to a whole number by GetNumber, but its
                    // original text, when present, is still what gets displayed.
                    values.Add(fieldValue.Value);
                    displayValue.AppendLine(fieldValue.SimpleTextValue ?? fieldValue.Value.ToString(CultureInfo.CurrentCulture));
                }
            }
            var displayString = displayValue.ToString().Trim();
            return new NumberTraitData(record.TryGetMappedTrait(field), displayString != string.Empty ? displayString : null, [.. values]);
        }

        /// <summary>
        /// Each non-empty text item is treated as a record name and looked up in the data map.
        /// Matches are added after ToImmutableObject. Names with no match are skipped with a
        /// warning, so the result can hold fewer links than names. The result is never null, even
        /// when nothing matched.
        /// </summary>
        internal static async Task<LinkTraitData> ImportRelationshipData(this IParsedFieldImportableRecord record, ImportableField field, ImportedDataMap dataMap, Action<string> warn)
        {
            List<Record> values = [];
            await foreach (var value in record.GetString(field))
            {
                if (!string.IsNullOrEmpty(value?.Value))
                {
                    // The type pattern also skips a lookup result that is null or not a
                    // MutableRecord, and reports it the same way as a missing name.
                    if (await dataMap.GetExistingRecord(value.Value) is MutableRecord existingRecord)
                    {
                        values.Add(existingRecord.ToImmutableObject());
                    }
                    else
                    {
                        warn($"No record named '{value.Value}' was found for {field.Name}, so the relationship was not imported");
                    }
                }
            }
            return new LinkTraitData(record.TryGetMappedTrait(field), [.. values]);
        }

        /// <summary>
        /// Reads every geometry of the field and returns one GeoSpatialTraitData. One geometry
        /// gives a single value; several give a list of values. The method returns null when
        /// nothing was read, when the extents look projected, or when the trait's type cannot
        /// accept the geometry. Each rejection adds a message to messageHelper.
        /// </summary>
        internal static async Task<GeoSpatialTraitData?> ImportGeoTraitData(this IParsedFieldImportableRecord record, ImportableField field, ImportedRecordTypeMap map, ImportMessageHelper messageHelper, ILogger logger)
        {
            // The async stream is read into a list because the count check, both Max calls and
            // indexing all need the complete set.
            var geometries = await record.GetGeometry(field).ToListAsync();
            if (geometries.Count == 0)
            {
                messageHelper.AddWarning("No geometry was available for import");
                return null;
            }
            // A single geometry keeps its own type. Two or more are always treated as a
            // MultiGeometry, even when they all share one type, such as two points.
            var geometryType = geometries.Count == 1 ? geometries[0].GeometryType : GeoSpatialValueTypes.MultiGeometry;

            if (geometryType == GeoSpatialValueTypes.MultiGeometry)
            {
                // This method only ever sets the flag to true and never clears it.
                map.MultiGeometryDetected = true;
            }

            // AsyncLazy defers GetOrCreateGeoTrait until a trait is actually needed and then
            // caches it, so every await below sees the same instance. Because of this, the empty
            // and projected-extent rejections never create a trait.
            AsyncLazy<Trait> lazyTrait = new((CancellationToken t) => map.GetOrCreateGeoTrait(field, geometryType));

            // Only the largest east and north extents are checked. The import is rejected only
            // when both exceed the degree ranges, so a value such as east 500000 with north
            // 4000000 is treated as a projected coordinate system and refused. This check runs
            // for any number of geometries.
            double maxEast = geometries.Max(g => g.Bounds.East);
            double maxNorth = geometries.Max(g => g.Bounds.North);
            if (Math.Abs(maxNorth) > 90 && Math.Abs(maxEast) > 180)
            {
                messageHelper.AddError(Properties.Resources.Import_UnsupportedProjection, null);

                // Only the first geometry's GeoJson is logged, even when several were read.
                logger.LogWarning("Invalid Geometry:\n" + geometries[0].GeoJson);

                return null;
            }

            if (geometries.Count == 1)
            {
                // The value is converted before the trait is fetched. If conversion fails, the
                // type check below is skipped and the result carries the trait with a null value.
                var geoValue = getGeoValue(geometries[0]);
                var trait = await lazyTrait.WithCancellation(CancellationToken.None);
                // A MultiGeometry trait takes a single geometry of any type.
                if (geoValue is not null && (int)geometryType != trait.ValueType && trait.ValueType != (int)GeoSpatialValueTypes.MultiGeometry)
                {
                    // This widening branch is reached only when the lone geometry is itself a
                    // MultiGeometry. A single point read against a polygon trait, or any mismatch
                    // on an active trait, falls to the error.
                    if (geometryType == GeoSpatialValueTypes.MultiGeometry && !trait.IsActive)
                    {
                        trait = trait with { ValueType = (int)GeoSpatialValueTypes.MultiGeometry };
                        // The with expression only produces a new local trait, so the widened
                        // trait has to be written back through UpdateTrait.
                        map.UpdateTrait(trait);
                    }
                    else
                    {
                        messageHelper.AddError(string.Format(Properties.Resources.Import_GeometryTypeMismatch, field.Name, trait.Name), null);
                        return null;
                    }
                }
                return new GeoSpatialTraitData(trait, geoValue);
            }

            // The lazy trait keeps returning the original, unwidened trait. This variable carries
            // the widened one to the final return; without it the result would keep the old
            // ValueType.
            Trait? upgradedTrait = null;
            bool firstGeo = false;
            // Geometries whose conversion fails are left out of this list, with only the warnings
            // and logs from getGeoValue. If every one fails, the list stays empty.
            var geoValues = new List<GeospatialValue>();
            foreach (var geometry in geometries)
            {
                var geoValue = getGeoValue(geometry);
                if (geoValue is not null)
                {
                    if (!firstGeo)
                    {
                        var trait = await lazyTrait.WithCancellation(CancellationToken.None);
                        // The type check runs only on the first convertible geometry, because all
                        // later ones share the same trait. If the trait was upgraded just below,
                        // the upgraded trait is kept for the final return.
                        if ((int)geometryType != trait.ValueType)
                        {
                            // Only an inactive trait may be widened to MultiGeometry. An
                            // active trait of another type, or any mismatch that is not a
                            // collection, rejects the whole field and drops every geometry in it.
                            if (geometryType == GeoSpatialValueTypes.MultiGeometry && !trait.IsActive)
                            {
                                // upgrade inactive traits as needed
                                trait = trait with { ValueType = (int)GeoSpatialValueTypes.MultiGeometry };
                                map.UpdateTrait(trait);
                                upgradedTrait = trait;
                            }
                            else
                            {
                                messageHelper.AddError(string.Format(Properties.Resources.Import_GeometryTypeMismatch, field.Name, trait.Name), null);
                                // Nothing has been collected yet at this point, because the check
                                // runs only on the first convertible geometry.
                                return null;
                            }
                        }
                    }
                    firstGeo = true;
                    geoValues.Add(geoValue);
                }
            }
            // When no geometry converted, no type check ran and the lazy trait is created here for
            // the first time. A field holding only empty or undecodable geometries therefore still
            // returns trait data with an empty list instead of null.
            var firstTrait = upgradedTrait ?? await lazyTrait.WithCancellation(CancellationToken.None);
            return new GeoSpatialTraitData(firstTrait, null, null, [.. geoValues]);

            // Builds a GeospatialValue from the geometry's GeoJson, its bounding box and, for
            // partial geometries, a parsed form of the raw text. It returns null for empty GeoJson
            // or for a value that cannot be deserialized, and logs either case.
            GeospatialValue? getGeoValue(ImportableGeometry geometry)
            {
                var geoJson = geometry.GeoJson;
                // Only ImportablePartialGeometry carries RawValue. Any other geometry leaves the
                // raw JSON null.
                var rawValue = (geometry as ImportablePartialGeometry)?.RawValue;

                var boundingBox = geometry.Bounds;
                if (string.IsNullOrEmpty(geoJson))
                {
                    messageHelper.AddWarning("Empty geometry detected");
                    logger.LogWarning("The geojson value for row " + (record.Descriptor?.Id ?? record.Descriptor?.Name) + " is empty");
                    return null;
                }

                object? rawJson;
                if (rawValue is null)
                {
                    rawJson = null;
                }
                else if (!rawValue.Contains('[') && !rawValue.Contains('{') && rawValue.Contains('°'))
                {
                    rawJson = null;
                }
                else
                {
                    // An array is tried first, then an object. If both fail, the raw text itself
                    // is kept as a string, so rawJson ends up as a JArray, a JObject, the original
                    // string, or null.
                    try
                    {
                        rawJson = JArray.Parse(rawValue);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            rawJson = JObject.Parse(rawValue);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Raw json is not in the expected format");
                            rawJson = rawValue;
                        }
                    }
                }

                // The bounding box is passed in west, south, east, north order.
                var value = new GeospatialValue(geoJson, rawJson, boundingBox.West, boundingBox.South, boundingBox.East, boundingBox.North);
                // A deserialization failure is only logged. Unlike empty GeoJson, it adds no
                // warning to messageHelper.
                if (value.DeserializeGeometry() is null)
                {
                    logger.LogWarning("Failed to deserialize " + record.Descriptor?.Id + " geojson: " + geoJson);
                    return null;
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Skips null and empty items. Unlike the numeric collectors, the display text stays an
        /// empty string rather than null when nothing is kept. Values can come from any DataType
        /// that GetString renders as text.
        /// </summary>
        public static async Task<StringTraitData?> ImportStringData(this IParsedFieldImportableRecord record, ImportableField field)
        {
            List<string> values = [];
            StringBuilder displayValue = new();
            await foreach (var fieldValue in record.GetString(field))
            {
                if (!string.IsNullOrEmpty(fieldValue?.Value))
                {
                    values.Add(fieldValue.Value);
                    displayValue.AppendLine(fieldValue.SimpleTextValue ?? fieldValue.Value);
                }
            }
            return new StringTraitData(record.TryGetMappedTrait(field), displayValue.ToString().Trim(), [.. values]);
        }

        /// <summary>
        /// On a text field, only the first text item is read and any later items are ignored.
        /// Missing or empty text returns null. Unparseable text is warned about and also returns
        /// null. A Bool field passes through the record's own reader, and warn is used only on the
        /// text path.
        /// </summary>
        public static async Task<ParsedFieldValue<bool>?> GetBoolean(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            switch (field.DataType)
            {
                case DataType.String:
                    var fieldValue = await record.GetString(field.Name).FirstOrDefaultAsync().ConfigureAwait(false);
                    if (string.IsNullOrEmpty(fieldValue?.Value)) { return null; }
                    if (ParsedFieldValue.TryParseBool(fieldValue.Value, out var boolValue))
                    {
                        return boolValue;
                    }
                    else
                    {
                        warn($"The bool value for field {field.Name} could not be interpreted from the value \"{fieldValue.Value}\"");
                        return null;
                    }
                case DataType.Bool:
                    return await record.GetBoolean(field.Name).ConfigureAwait(false);
                default:
                    // GetBoolean is an awaited task rather than an iterator, so this exception
                    // surfaces when the returned task is awaited.
                    throw new ArgumentException("The specified field cannot be imported as a boolean");
            }
        }

        /// <summary>
        /// Text items that fail TryParseDateTime are warned about and skipped, so the stream can be
        /// shorter than the source. DateTime fields pass through unchanged, null items included.
        /// </summary>
        public static async IAsyncEnumerable<ParsedFieldValue<DateTime>?> GetDateTime(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            switch (field.DataType)
            {
                case DataType.String:
                    await foreach (var fieldValue in record.GetString(field.Name))
                    {
                        if (!string.IsNullOrEmpty(fieldValue?.Value))
                        {
                            if (ParsedFieldValue.TryParseDateTime(fieldValue.Value, out var value))
                            {
                                yield return value;
                            }
                            else
                            {
                                warn($"The date/time value for field {field.Name} could not be interpreted from the value \"{fieldValue.Value}\"");
                            }
                        }
                    }
                    break;
                case DataType.Number:
                    await foreach (var value in record.GetNumber(field.Name))
                    {
                        if (value is not null)
                        {
                            // The number is decoded with DateTime.FromBinary, the 64-bit form
                            // written by DateTime.ToBinary, which packs ticks and Kind. It is not
                            // read as a count of seconds; for example, 0 gives DateTime.MinValue.
                            yield return new ParsedFieldValue<DateTime>(DateTime.FromBinary(value.Value), value.SimpleTextValue);
                        }
                    }
                    break;
                case DataType.DateTime:
                    await foreach (var value in record.GetDateTime(field.Name))
                    {
                        yield return value;
                    }
                    break;
                default:
                    throw new ArgumentException("The specified field cannot be imported as a date/time");
            }
        }

        /// <summary>
        /// Text is parsed with TryParseDecimal and failures are warned about and skipped. Number
        /// items are widened to double. Decimal fields pass through unchanged, null items included;
        /// ImportDecimalData drops those null items later.
        /// </summary>
        public static async IAsyncEnumerable<ParsedFieldValue<double>?> GetDecimal(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            switch (field.DataType)
            {
                case DataType.String:
                    await foreach (var fieldValue in record.GetString(field.Name))
                    {
                        if (!string.IsNullOrEmpty(fieldValue?.Value))
                        {
                            if (ParsedFieldValue.TryParseDecimal(fieldValue.Value, out var value))
                            {
                                yield return value;
                            }
                            else
                            {
                                warn($"The decimal value for field {field.Name} could not be interpreted from the value \"{fieldValue.Value}\"");
                            }
                        }
                    }
                    break;
                case DataType.Number:
                    await foreach (var value in record.GetNumber(field.Name))
                    {
                        if (value is not null)
                        {
                            yield return new ParsedFieldValue<double>(value.Value, value.SimpleTextValue);
                        }
                    }
                    break;
                case DataType.Decimal:
                    await foreach (var value in record.GetDecimal(field.Name))
                    {
                        yield return value;
                    }
                    break;
                default:
                    throw new ArgumentException("The specified field cannot be imported as a decimal");
            }
        }

        /// <summary>
        /// Text is parsed with TryParseNumber, and failures are warned about and skipped. Number
        /// fields pass through unchanged, null items included.
        /// </summary>
        public static async IAsyncEnumerable<ParsedFieldValue<long>?> GetNumber(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            switch (field.DataType)
            {
                case DataType.String:
                    await foreach (var fieldValue in record.GetString(field.Name))
                    {
                        if (!string.IsNullOrEmpty(fieldValue?.Value))
                        {
                            if (ParsedFieldValue.TryParseNumber(fieldValue.Value, out var value))
                            {
                                yield return value;
                            }
                            else
                            {
                                warn($"The number value for field {field.Name} could not be interpreted from the value \"{fieldValue.Value}\"");
                            }
                        }
                    }
                    break;
                case DataType.Number:
                    await foreach (var value in record.GetNumber(field.Name))
                    {
                        yield return value;
                    }
                    break;
                case DataType.Decimal:
                    await foreach (var value in record.GetDecimal(field.Name))
                    {
                        if (value is not null)
                        {
                            // The cast truncates toward zero: 3.9 becomes 3 and -3.9 becomes -3.
                            // The original text is kept alongside the truncated value.
                            yield return new ParsedFieldValue<long>((long)value.Value, value.SimpleTextValue);
                        }
                    }
                    break;
                default:
                    throw new ArgumentException("The specified field cannot be imported as a number");
            }
        }

        /// <summary>
        /// Link fields are read as plain text, which ImportRelationshipData relies on for record
        /// names. Every other supported type is rendered with ToStringValue item by item, and null
        /// items are passed to it rather than skipped.
        /// </summary>
        public static async IAsyncEnumerable<ParsedFieldValue<string>?> GetString(this IParsedFieldImportableRecord record, ImportableField field)
        {
            switch (field.DataType)
            {
                case DataType.String:
                case DataType.Link:
                    await foreach (var value in record.GetString(field.Name))
                    {
                        yield return value;
                    }
                    break;
                case DataType.Bool:
                    // A Bool field always yields exactly one item, which may be null when the
                    // value is absent.
                    yield return (await record.GetBoolean(field.Name)).ToStringValue();
                    break;
                case DataType.Number:
                    await foreach (var value in record.GetNumber(field.Name))
                    {
                        yield return value.ToStringValue();
                    }
                    break;
                case DataType.Decimal:
                    await foreach (var value in record.GetDecimal(field.Name))
                    {
                        yield return value.ToStringValue();
                    }
                    break;
                case DataType.DateTime:
                    await foreach (var value in record.GetDateTime(field.Name))
                    {
                        yield return value.ToStringValue();
                    }
                    break;
                case DataType.GeoSpatial:
                    await foreach (var value in record.GetGeometry(field.Name))
                    {
                        yield return value.ToStringValue();
                    }
                    break;
                default:
                    throw new ArgumentException("The specified field cannot be imported as text");
            }
        }

        /// <summary>
        /// Only GeoSpatial fields are accepted. As this is an async iterator, the ArgumentException
        /// is thrown on the first enumeration, not at the call; in ImportGeoTraitData it surfaces
        /// from ToListAsync.
        /// </summary>
        public static async IAsyncEnumerable<ImportableGeometry> GetGeometry(this IParsedFieldImportableRecord record, ImportableField field)
        {
            if (field.DataType is DataType.GeoSpatial)
            {
                await foreach (var parsedGeo in record.GetGeometry(field.Name))
                {
                    yield return parsedGeo;
                }
            }
            else
            {
                throw new ArgumentException("The specified field cannot be imported as geometry");
            }
        }

        /// <summary>
        /// Prefers the target trait of the field's mapping when the record is a
        /// MappedImportableRecord and the mapping has a non-null target. Otherwise it falls back to
        /// field.AsTrait(), so a trait is always returned.
        /// </summary>
        private static Trait TryGetMappedTrait(this IParsedFieldImportableRecord record, ImportableField field)
        {
            if (record is MappedImportableRecord mappedRecord)
            {
                Trait? trait = mappedRecord.TryGetMappedField(field)?.TargetTrait;
                if (trait is not null)
                {
                    return trait;
                }
            }
            return field.AsTrait();
        }
    }
}
