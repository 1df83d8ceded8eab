/*
 * Converts in both directions between the sync library's traits, records and trait data and the
 * app's map model: identifiers, traits, plots, field regions, sub-map infos and templates. Reads
 * go through GetCleanTraitData, which resolves a record-type-trait id via MirusTemplate and
 * ignores deleted entries; higher-level readers take the first stored value and pass it through
 * Convert. Writes ask a MirusTemplate asynchronously for each record-type-trait key and trait
 * definition, then assemble a Record from the resulting trait data. Trait settings travel as
 * string keys in CustomMetaData, written by ToDataSyncTrait and read back by the Get helpers and
 * the ToIdentifier and ToMirusTrait converters. Most conversion failures are logged and become
 * null, but a record of the wrong record type throws.
 */
using DotNext.Collections.Generic;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.Units;
using DorneBex.DataSync.IO;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Point2D=DorneBex.Gis.Geometry.Point2D;

namespace ELBELIA.Alta.Storage.DataSync;

using DataType = DorneBex.DataSync.Model.DataType;
using Map = ELBELIA.Alta.Map;
using Trait = DorneBex.DataSync.Model.Trait;

/// <summary>
/// Extensions for converting between DataSync and Mirus data types.
/// </summary>
public static class DataSyncExtensions
{
    /// <summary>
    /// The value may arrive as the enum itself, when written in memory, or as its name string or
    /// its number (an Int64) after a JSON round trip; anything else gives null.
    /// </summary>
    public static TraitDataSource? GetTraitDataSource(this ITrait trait)
    {
        // Missing metadata, a missing custom dictionary and a missing key all collapse to null
        // here and fall through to the default case.
        object? value = trait.MetaData?.CustomMetaData?.GetValueOrDefault("TraitDataSource");
        switch (value)
        {
            case TraitDataSource source:
                return source;
            // A name is matched with Enum.TryParse, so a string that names no member falls through
            // to the default case and gives null rather than throwing.
            case string svalue when Enum.TryParse(svalue, out TraitDataSource ds):
                return ds;
            case long number:
                // The cast does not check range, so any number becomes a TraitDataSource,
                // including one that matches no declared member.
                return (TraitDataSource)number;
            default:
                return null;
        }
    }

    public static int? GetLength(this ITrait trait)
    {
        // Same lookup pattern as the data source, under the "Length" key; a missing key gives
        // null, which ToMirusTrait turns into zero.
        object? value = trait.MetaData?.CustomMetaData?.GetValueOrDefault("Length");
        switch (value)
        {
            // Source Generated json deserializer will default to Int64, so we check for both types
            case int ivalue:
                return ivalue;
            case long lvalue:
                // The explicit cast from long keeps only the low 32 bits when it runs unchecked,
                // so a stored length outside the int range does not come back unchanged.
                return (int)lvalue;
            default:
                return null;
        }
    }

    public static int? GetPrecision(this ITrait trait)
    {
        // Read under the "Precision" key with the same int-or-long handling as the length;
        // ToMirusTrait turns null into zero.
        object? value = trait.MetaData?.CustomMetaData?.GetValueOrDefault("Precision");
        switch (value)
        {
            // Source Generated json deserializer will default to Int64, so we check for both types
            case int ivalue:
                return ivalue;
            case long lvalue:
                return (int)lvalue;
            default:
                return null;
        }
    }

    public static MirusTraitType? GetMirusTraitType(this ITrait trait)
    {
        // ToIdentifierList and ToMirusTraitList call this value to decide whether a trait is
        // treated as an identifier, as a trait, or is skipped.
        object? value = trait.MetaData?.CustomMetaData?.GetValueOrDefault("MirusTraitType");
        switch (value)
        {
            case MirusTraitType mtValue:
                return mtValue;
            case string svalue when Enum.TryParse(svalue, out MirusTraitType mtValue):
                return mtValue;
            // Same forms as the trait data source above.
            case long number:
                return (MirusTraitType)number;
            default:
                return null;
        }
    }

    /// <summary>
    /// All four overloads follow one pattern: build the record-type-trait id, look it up in the
    /// record's trait data, and return null when the entry is absent or marked Deleted.
    /// </summary>
    public static ITraitData? GetCleanTraitData(this IRecord record, IdentifierDataKey identifierDataKey)
    {
        // The id is derived from both the record and the key, so the same identifier key can
        // resolve to different entries on records of different types.
        string recordTypeTraitId = MirusTemplate.GenerateRecordTypeTraitId(record, identifierDataKey);
        return record.TraitData.TryGetValue(recordTypeTraitId, out ITraitData? traitData) && !traitData.Deleted ? traitData : null;
    }

    public static ITraitData? GetCleanTraitData(this IRecord record, string traitName)
    {
        // The trait is looked up by name only: a TraitDataKey is built with plot key (0, 0) solely
        // so the shared id generator can be called.
        string recordTypeTraitId = MirusTemplate.GenerateRecordTypeTraitId(record, new TraitDataKey(traitName, new PlotKey(0, 0)));
        return record.TraitData.TryGetValue(recordTypeTraitId, out ITraitData? traitData) && !traitData.Deleted ? traitData : null;
    }

    public static ITraitData? GetCleanTraitData(this IRecord record, TraitDataKey traitDataKey)
    {
        string recordTypeTraitId = MirusTemplate.GenerateRecordTypeTraitId(record, traitDataKey);
        return record.TraitData.TryGetValue(recordTypeTraitId, out ITraitData? traitData) && !traitData.Deleted ? traitData : null;
    }

    public static ITraitData? GetCleanTraitData(this IRecord record, MirusTemplate.TemplateRecordTypeTrait templateRecordTypeTrait)
    {
        // Unlike the other overloads, this id comes only from the template enum value and does not
        // depend on the record.
        string recordTypeTraitId = MirusTemplate.GetTemplateRecordTypeTraitId(templateRecordTypeTrait);
        return record.TraitData.TryGetValue(recordTypeTraitId, out ITraitData? traitData) && !traitData.Deleted ? traitData : null;
    }

    public static PlotKey? GetPlotKey(this IRecord record)
    {
        // Both the plot key and the other readers take only the first value of a trait; any
        // further values are ignored.
        object? range = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.Range)?.GetValues()?.FirstOrDefault();
        object? row = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.Row)?.GetValues()?.FirstOrDefault();
        // A record that lacks either coordinate, or has it deleted, gives no key rather than a
        // partial one.
        if (range == null || row == null)
        {
            return null;
        }
        // Convert.ToInt32 accepts the boxed long or string forms that stored values can take, and
        // throws OverflowException for a number outside the int range.
        return new PlotKey(Convert.ToInt32(range), Convert.ToInt32(row));
    }

    public static DateTime? GetRepetitiveIdValue(this IRecord record)
    {
        object? idValue = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.RepetitiveId)?.GetValues()?.FirstOrDefault();
        // The stored value is a count of Unix milliseconds; for example 1500 becomes 1.5 seconds
        // after the Unix epoch, expressed in the machine's local time zone.
        return idValue != null ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(idValue)).LocalDateTime : null;
    }

    public static int? GetSequenceNumber(this IRecord record, NavigationOrder navigationOrder)
    {
        // Only note-taking and harvest orders have a sequence-number trait; any other order throws
        // instead of returning null.
        MirusTemplate.TemplateRecordTypeTrait templateRecordTypeTrait = navigationOrder switch
        {
            NavigationOrder.NoteTaking => MirusTemplate.TemplateRecordTypeTrait.NoteTakingSequenceNumber,
            NavigationOrder.Harvest => MirusTemplate.TemplateRecordTypeTrait.HarvestSequenceNumber,
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder))
        };
        // A missing or deleted sequence trait gives null, so callers can tell an unsequenced plot
        // from sequence number zero.
        object? sequenceValue = record.GetCleanTraitData(templateRecordTypeTrait)?.GetValues()?.FirstOrDefault();
        return sequenceValue != null ? Convert.ToInt32(sequenceValue) : null;
    }

    /// <summary>
    /// Int maps to Number and Float to Decimal; a map type outside these four throws.
    /// ToMirusDataType is the inverse for these four pairs.
    /// </summary>
    public static DataType ToDataSyncDataType(this Map.DataType dataType) => dataType switch
    {
        Map.DataType.Int => DorneBex.DataSync.Model.DataType.Number,
        Map.DataType.Float => DorneBex.DataSync.Model.DataType.Decimal,
        Map.DataType.DateTime => DorneBex.DataSync.Model.DataType.DateTime,
        Map.DataType.String => DorneBex.DataSync.Model.DataType.String,
        _ => throw new ArgumentOutOfRangeException(nameof(dataType))
    };

    /// <summary>
    /// Six sync types have no map counterpart and map to null, which callers read as "skip this
    /// item"; only an undeclared enum value throws.
    /// </summary>
    public static Map.DataType? ToMirusDataType(this DataType dataType) => dataType switch
    {
        DorneBex.DataSync.Model.DataType.String => Map.DataType.String,
        DorneBex.DataSync.Model.DataType.Number => Map.DataType.Int,
        DorneBex.DataSync.Model.DataType.Decimal => Map.DataType.Float,
        DorneBex.DataSync.Model.DataType.DateTime => Map.DataType.DateTime,
        DorneBex.DataSync.Model.DataType.Bool or DorneBex.DataSync.Model.DataType.Logic
            or DorneBex.DataSync.Model.DataType.Link or DorneBex.DataSync.Model.DataType.GeoSpatial or DorneBex.DataSync.Model.DataType.Blob
            or DorneBex.DataSync.Model.DataType.Attachment => null,
        _ => throw new ArgumentOutOfRangeException(nameof(dataType))
    };

    public static Identifier? ToIdentifier(this ITrait trait, ILogger logger)
    {
        try
        {
            // An unsupported data type returns null here, before the identifier is built, so it is
            // not logged as a failure.
            Map.DataType? dataType = trait.DataType.ToMirusDataType();
            if (!dataType.HasValue)
            {
                return null;
            }
            // DisplayName may be null when absent. SortOrder accepts int or long because of JSON
            // round trips and becomes 0 for anything else, including a missing key.
            Identifier identifier = new(trait.Name, dataType.Value)
            {
                DisplayName = trait.MetaData?.CustomMetaData?.GetValueOrDefault("DisplayName")?.ToString(),
                SortOrder = trait.MetaData?.CustomMetaData?.GetValueOrDefault("SortOrder") switch { int ivalue => ivalue, long lvalue => (int)lvalue, _ => 0 }
            };
            return identifier;
        }
        catch (Exception ex)
        {
            // Any exception from building the identifier is logged as a warning and swallowed, so
            // one bad trait does not stop a list conversion.
            logger.LogWarning(ex, "Failed to convert data sync trait {traitName} of data type {dataType} to identifier.", trait.Name, trait.DataType);
            return null;
        }
    }

    public static Map.Trait? ToMirusTrait(this ITrait trait, ILogger logger)
    {
        try
        {
            // Traits of a type with no map counterpart are dropped silently, as in ToIdentifier.
            Map.DataType? dataType = trait.DataType.ToMirusDataType();
            if (!dataType.HasValue)
            {
                return null;
            }
            // The display name falls back to the trait's own name, so a map trait always receives
            // a non-null display name.
            string displayName = trait.MetaData?.CustomMetaData?.GetValueOrDefault("DisplayName")?.ToString() ?? trait.Name;
            // The (bool?) casts unbox the stored object: a missing key gives null and then false,
            // while a non-bool value throws InvalidCastException, which the catch below turns into
            // a warning and null.
            Map.Trait mirusTrait = new(trait.Name, displayName, dataType.Value)
            {
                CollectPostPlot = (bool?)trait.MetaData?.CustomMetaData?.GetValueOrDefault("CollectPostPlot") ?? default,
                DataSource = trait.GetTraitDataSource() ?? default,
                DefaultValue = trait.MetaData?.CustomMetaData?.GetValueOrDefault("DefaultValue")
            };
            // Description, Hidden, Length, Precision and Repetitive each fall back to an empty
            // string, false or zero when absent, matching what ToDataSyncTrait writes out.
            mirusTrait.Description = trait.MetaData?.CustomMetaData?.GetValueOrDefault("Description")?.ToString() ?? string.Empty;
            mirusTrait.Hidden = (bool?)trait.MetaData?.CustomMetaData?.GetValueOrDefault("Hidden") ?? default;
            mirusTrait.Length = trait.GetLength() ?? default;
            mirusTrait.Precision = trait.GetPrecision() ?? default;
            mirusTrait.Repetitive = (bool?)trait.MetaData?.CustomMetaData?.GetValueOrDefault("Repetitive") ?? default;
            // The stored unit is raw; the metric and imperial units fall back to the stored unit
            // name when their own entry is null. The ?? operator does not treat an empty string as
            // missing, so an empty name is passed through to the lookup, and a lookup that fails
            // gives a null unit.
            mirusTrait.SetUnits(
                Unit.TryFindAndRegisterUnit(trait.MetaData?.UnitsMetaData?.StoredUnit, out Unit? rawUnit) ? rawUnit : null,
                Unit.TryFindAndRegisterUnit(trait.MetaData?.UnitsMetaData?.DefaultMetricUnit ?? trait.MetaData?.UnitsMetaData?.StoredUnit, out Unit? metricUnit) ? metricUnit : null,
                Unit.TryFindAndRegisterUnit(trait.MetaData?.UnitsMetaData?.DefaultImperialUnit ?? trait.MetaData?.UnitsMetaData?.StoredUnit, out Unit? englishUnit) ? englishUnit : null
            );
            return mirusTrait;
        }
        catch (Exception ex)
        {
            // As with identifiers, failures are logged as a warning and the trait is skipped.
            logger.LogWarning(ex, "Failed to convert data sync trait {traitName} of data type {dataType} to mirus trait.", trait.Name, trait.DataType);
            return null;
        }
    }

    /// <summary>
    /// The query is lazy; traits are filtered, converted and logged only when the result is
    /// enumerated, and the logger is captured until then.
    /// </summary>
    public static IEnumerable<Identifier> ToIdentifierList(this IEnumerable<ITrait> traits, ILogger logger) =>
        traits.Where(static trait =>
        {
            // Only traits tagged as Identifier pass the filter; untagged traits and traits tagged
            // as Trait are left to the other list or dropped.
            MirusTraitType? mirusTraitType = trait.GetMirusTraitType();
            return mirusTraitType.HasValue && mirusTraitType == MirusTraitType.Identifier;
        })
        .Select(trait => trait.ToIdentifier(logger))
        .Where(identifier => identifier != null)
        .Cast<Identifier>();

    public static IEnumerable<Map.Trait> ToMirusTraitList(this IEnumerable<ITrait> traits, ILogger logger) =>
        traits.Where(static trait =>
            {
                MirusTraitType? mirusTraitType = trait.GetMirusTraitType();
                // This is the mirror of the identifier filter, so a single tagged trait lands in
                // at most one of the two lists.
                return mirusTraitType.HasValue && mirusTraitType == MirusTraitType.Trait;
            })
            .Select(trait => trait.ToMirusTrait(logger))
            .NotNull()
            .Cast<Map.Trait>();

    /// <summary>
    /// Writes the three keys that ToIdentifier and GetMirusTraitType read back; the enum is stored
    /// as itself, which is why the readers also accept its string and number forms after JSON.
    /// </summary>
    public static Trait ToDataSyncTrait(this Identifier identifier, MirusTraitType traitType = MirusTraitType.Identifier)
    {
        // The trait id comes from the identifier's name, so two identifiers with the same name
        // produce the same trait id.
        return new Trait(identifier.Name, identifier.DataType.ToDataSyncDataType(), default, default, MirusTemplate.GenerateIdentifierId(identifier.Name))
        {
            MetaData = new TraitMetaData
            {
                CustomMetaData = new Dictionary<string, object?>
                {
                    { "DisplayName", identifier.DisplayName },
                    { "MirusTraitType", traitType },
                    { "SortOrder", identifier.SortOrder }
                }
            }
        };
    }

    public static Trait ToDataSyncTrait(this Map.Trait trait)
    {
        // Writes every custom key that ToMirusTrait reads. Each missing unit falls back to the raw
        // unit name and then to an empty string, and the default value is stored in its raw form.
        Trait dsTrait = new(trait.Name, trait.DataType.ToDataSyncDataType(), default, default, MirusTemplate.GenerateTraitId(trait.Name))
        {
        MetaData = new TraitMetaData
        {
            CustomMetaData = new Dictionary<string, object?>
            {
                { "CollectPostPlot", trait.CollectPostPlot },
                { "DefaultValue", trait.GetRawDefaultValue() },
                { "Description", trait.Description },
                { "DisplayName", trait.DisplayName },
                { "Hidden", trait.Hidden },
                { "Length", trait.Length},
                { "MirusTraitType", MirusTraitType.Trait},
                { "Precision", trait.Precision},
                { "Repetitive", trait.Repetitive },
                { "TraitDataSource", trait.DataSource}
            },
            UnitsMetaData = new UnitsMetaData
            {
                StoredUnit = trait.RawUnit?.Name ?? string.Empty,
                DefaultImperialUnit = trait.EnglishUnit?.Name ?? trait.RawUnit?.Name ?? string.Empty,
                DefaultMetricUnit = trait.MetricUnit?.Name ?? trait.RawUnit?.Name ?? string.Empty
            }
        }
        };
        return dsTrait;
    }

    /// <summary>
    /// Builds a field region whose AB line starts at the grid origin and runs along one grid edge;
    /// ToGrid3D performs the reverse mapping.
    /// </summary>
    public static FieldRegion? ToFieldRegion(this Grid3D grid, bool hasVerticalAbLine, int startRange, int startRow, int rowsPerPlot)
    {
        // The origin serves both as the rounding point and as point A of the AB line.
        Point2D roundingPoint = grid.Origin;
        // Point B is one grid vector from the origin: the column vector for a vertical line,
        // otherwise the row vector. ToGrid3D recovers that vector as B minus A.
        Point2D abLinePoint = grid.Origin + (hasVerticalAbLine ? grid.ColumnVector : grid.RowVector);
        // Each origin corner pairs with one vertical and one horizontal direction; for example, a
        // top-right origin with a vertical line gives TopRightToBottomRight.
        ABLineOrientation orientation = grid.OriginType switch
        {
            GridOriginType.BottomLeft => (hasVerticalAbLine ? ABLineOrientation.BottomLeftToTopLeft : ABLineOrientation.BottomLeftToBottomRight),
            GridOriginType.TopLeft => (hasVerticalAbLine ? ABLineOrientation.TopLeftToBottomLeft : ABLineOrientation.TopLeftToTopRight),
            GridOriginType.BottomRight => (hasVerticalAbLine ? ABLineOrientation.BottomRightToTopRight : ABLineOrientation.BottomRightToBottomLeft),
            GridOriginType.TopRight => (hasVerticalAbLine ? ABLineOrientation.TopRightToBottomRight : ABLineOrientation.TopRightToTopLeft),
            _ => throw new ArgumentOutOfRangeException(nameof(grid))
        };
        // The grid's row and column counts are nullable and are dereferenced with .Value below, so
        // a grid without them throws InvalidOperationException here; the record overload catches
        // this and returns null.
        int? rows = grid.Rows;
        int? columns = grid.Columns;
        double plotWidth = grid.ColumnWidth;
        double plotLength = grid.RowHeight;
        double alleyLength = grid.RowSpacing;
        // Plot width comes from the grid's column width, plot length from its row height and alley
        // length from its row spacing.
        FieldABLine fieldABLine = new(roundingPoint, abLinePoint, orientation, startRange, startRow, rows!.Value, columns!.Value);
        PlotDimension plotDimensions = new(rowsPerPlot, plotWidth, plotLength, alleyLength);
        return new FieldRegion(fieldABLine, plotDimensions);
    }

    /// <summary>
    /// Converts a FieldRegion to a Grid3D.
    /// </summary>
    public static Grid3D ToGrid3D(this FieldRegion fieldRegion)
    {
        // PointB minus PointA gives the AB line's direction vector; it becomes the row vector for
        // horizontal lines and the column vector for vertical ones.
        Point2D abLineVector = fieldRegion.ABLine.PointB - fieldRegion.ABLine.PointA; // direction of the ab line
        Point2D origin = fieldRegion.ABLine.PointA; // start of the ab line
        int numRows = fieldRegion.ABLine.RowsWide;
        int numColumns = fieldRegion.ABLine.RangesDeep;
        double columnWidth = fieldRegion.PlotDimensions.Width;
        double rowHeight = fieldRegion.PlotDimensions.Length;
        double rowSpacing = fieldRegion.PlotDimensions.AlleyLength;
        // The origin type is simply the corner the AB line starts from, whether the line is
        // horizontal or vertical.
        GridOriginType originType = fieldRegion.ABLine.Orientation switch
        {
            ABLineOrientation.BottomLeftToBottomRight => GridOriginType.BottomLeft,
            ABLineOrientation.BottomRightToBottomLeft => GridOriginType.BottomRight,
            ABLineOrientation.TopLeftToTopRight => GridOriginType.TopLeft,
            ABLineOrientation.TopRightToTopLeft => GridOriginType.TopRight,
            ABLineOrientation.BottomLeftToTopLeft => GridOriginType.BottomLeft,
            ABLineOrientation.BottomRightToTopRight => GridOriginType.BottomRight,
            ABLineOrientation.TopLeftToBottomLeft => GridOriginType.TopLeft,
            ABLineOrientation.TopRightToBottomRight => GridOriginType.TopRight,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldRegion))
        };
        // For a vertical line the row vector is rebuilt from the region's corners, running across
        // from the origin's side; for example, a line from bottom left to top left uses
        // BottomRight minus BottomLeft.
        Point2D rowVector = fieldRegion.ABLine.Orientation switch
        {
            ABLineOrientation.BottomLeftToBottomRight => abLineVector,
            ABLineOrientation.BottomRightToBottomLeft => abLineVector,
            ABLineOrientation.TopLeftToTopRight => abLineVector,
            ABLineOrientation.TopRightToTopLeft => abLineVector,
            ABLineOrientation.BottomLeftToTopLeft => fieldRegion.BottomRight - fieldRegion.BottomLeft,
            ABLineOrientation.BottomRightToTopRight => fieldRegion.TopRight - fieldRegion.BottomRight,
            ABLineOrientation.TopLeftToBottomLeft => fieldRegion.TopRight - fieldRegion.TopLeft,
            ABLineOrientation.TopRightToBottomRight => fieldRegion.BottomRight - fieldRegion.TopRight,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldRegion))
        };
        // For a horizontal line the column vector runs from the origin corner to the opposite
        // edge, for example TopLeft minus BottomLeft for a bottom-left origin.
        Point2D columnVector = fieldRegion.ABLine.Orientation switch
        {
            ABLineOrientation.BottomLeftToBottomRight => fieldRegion.TopLeft - fieldRegion.BottomLeft,
            ABLineOrientation.BottomRightToBottomLeft => fieldRegion.TopRight - fieldRegion.BottomRight,
            ABLineOrientation.TopLeftToTopRight => fieldRegion.BottomLeft - fieldRegion.TopLeft,
            ABLineOrientation.TopRightToTopLeft => fieldRegion.BottomRight - fieldRegion.TopRight,
            ABLineOrientation.BottomLeftToTopLeft => abLineVector,
            ABLineOrientation.BottomRightToTopRight => abLineVector,
            ABLineOrientation.TopLeftToBottomLeft => abLineVector,
            ABLineOrientation.TopRightToBottomRight => abLineVector,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldRegion))
        };
        // The 2D points are lifted with ToPoint3D, and the argument between row height and row
        // spacing is always passed as zero.
        return new Grid3D(origin.ToPoint3D(), originType, rowVector.ToPoint3D(), columnVector.ToPoint3D(), numRows, numColumns, columnWidth,
                          rowHeight, 0, rowSpacing);
    }

    /// <summary>
    /// Reads the grid, start range, start row and line direction stored by the FieldRegion ToRecord
    /// and rebuilds the region with the supplied rows per plot.
    /// </summary>
    public static FieldRegion? ToFieldRegion(this IRecord record, int rowsPerPlot, ILogger logger)
    {
        // The record-type check sits outside the try block, so a wrong record type throws to the
        // caller instead of being logged.
        if (record.RecordTypeId != MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.FieldRegion))
        {
            throw new ArgumentOutOfRangeException(nameof(record), "ToFieldRegion should not be called on a record that is not a field region record.");
        }
        try
        {
            ITraitData? gridTraitData = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.FieldRegionGrid);
            string? gridJson = gridTraitData?.GetValues()?.FirstOrDefault()?.ToString();
            // The grid is stored as a JSON string of a GeospatialValue; malformed JSON throws and
            // is caught below, logged, and returned as null.
            GeospatialValue? gridGeospatialValue = gridJson != null ? JsonConvert.DeserializeObject<GeospatialValue>(gridJson) : null;
            Grid3D? grid = gridGeospatialValue != null ? GeospatialTraitDataExtensions.DeserializeGrid(gridGeospatialValue) : null;
            // Start range and start row default to 1, and the line defaults to vertical, when
            // their traits are missing or deleted.
            object? startRange = (record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.FieldRegionStartRange)?.GetValues()?.FirstOrDefault()) ?? 1;
            object? startRow = (record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.FieldRegionStartRow)?.GetValues()?.FirstOrDefault()) ?? 1;
            object? hasVerticalAbLine = (record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.FieldRegionHasVerticalAbLine)?.GetValues()?.FirstOrDefault()) ?? true;
            // A missing grid gives null, and the other values are not converted in that case.
            return grid != null ? grid.ToFieldRegion(Convert.ToBoolean(hasVerticalAbLine), Convert.ToInt32(startRange), Convert.ToInt32(startRow), rowsPerPlot) : null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error converting record to field region.");
            return null;
        }
    }

    /// <summary>
    /// Serializes the region's grid together with its start position and line direction, keyed by
    /// the template's record-type traits, into a field-region record.
    /// </summary>
    public static async ValueTask<Record> ToRecord(this FieldRegion fieldRegion, MirusTemplate template)
    {
        Grid3D grid = fieldRegion.ToGrid3D();
        GeospatialValue gridGeospatialValue = grid.SerializeGrid();
        int startRange = fieldRegion.StartPlot.Range;
        int startRow = fieldRegion.StartPlot.Row;
        // The end position is inclusive: for example, a start range of 3 with 10 ranges deep gives
        // an end range of 3 + 10 - 1 = 12.
        int endRange = fieldRegion.StartPlot.Range + fieldRegion.Size.RangesDeep - 1;
        int endRow = fieldRegion.StartPlot.Row + fieldRegion.Size.RowsWide - 1;
        // Lines that run top to bottom or bottom to top count as vertical. This flag is what
        // ToFieldRegion reads back to pick the grid vector for point B.
        bool hasVerticalAbLine = fieldRegion.ABLine.Orientation switch
        {
            ABLineOrientation.TopLeftToBottomLeft
                or ABLineOrientation.TopRightToBottomRight
                or ABLineOrientation.BottomLeftToTopLeft
                or ABLineOrientation.BottomRightToTopRight => true,
            ABLineOrientation.TopLeftToTopRight
                or ABLineOrientation.TopRightToTopLeft
                or ABLineOrientation.BottomLeftToBottomRight
                or ABLineOrientation.BottomRightToBottomLeft => false,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldRegion))
        };
        // Every key and trait definition is awaited from the template one at a time; each entry
        // pairs a record-type trait with data built on its trait definition.
        Dictionary<RecordTypeTrait, TraitDataBase> traitData = new();
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.FieldRegionHasVerticalAbLine).ConfigureAwait(false)]
             = new BoolTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.FieldRegionHasVerticalAbLine).ConfigureAwait(false), default,
                new[] { hasVerticalAbLine });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.FieldRegionStartRange).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default, new long[] { startRange });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.FieldRegionStartRow).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default, new long[] { startRow });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.FieldRegionGrid).ConfigureAwait(false)]
            = new GeoSpatialTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.FieldRegionGrid).ConfigureAwait(false), gridGeospatialValue, default,
                default);
        Dictionary<RecordTypeTrait, TraitDataBase> traitDataValue = traitData;
        // The record id encodes the start and end plot positions, so two regions covering the same
        // span produce the same id.
        string? recordId = MirusTemplate.GetFieldRegionRecordId(new PlotPosition(startRange, startRow), new PlotPosition(endRange, endRow));
        // The same id string is used both as the record's name and as its id.
        return new Record((string)recordId, await template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.FieldRegion).ConfigureAwait(false),
            traitDataValue, default, recordId);
    }

    /// <summary>
    /// Overwrites the five plot traits on an existing record, feeding the result of each
    /// ReplaceTraitData call into the next and returning the last one.
    /// </summary>
    public static async ValueTask<Record> Update(this Record plotRecord, Map.Plot plot, MirusTemplate template)
    {
        Record record = plotRecord.ReplaceTraitData(await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.Range).ConfigureAwait(false),
                                                    new NumberTraitData(
                                                        await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                                                        new long[] { plot.Position.Range }));
        record = record.ReplaceTraitData(await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.Row).ConfigureAwait(false),
                                         new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default,
                                                             new long[] { plot.Position.Row }));
        // Sub-positions are stored under their own record-type traits but reuse the Range and Row
        // trait definitions.
        record = record.ReplaceTraitData(
            await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubRange).ConfigureAwait(false),
            new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                                new long[] { plot.SubPosition.Range }));
        record = record.ReplaceTraitData(
            await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubRow).ConfigureAwait(false),
            new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default,
                                new long[] { plot.SubPosition.Row }));
        // Status is stored as its enum name; ToPlot parses it back without regard to case.
        record = record.ReplaceTraitData(
            await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.PlotStatus).ConfigureAwait(false),
            new StringTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.PlotStatus).ConfigureAwait(false), default,
                                new[] { plot.Status.ToString() }));
        return record;
    }

    /// <summary>
    /// Writes the same five traits as Update, but into a new plot record.
    /// </summary>
    public static async ValueTask<Record> ToRecord(this Map.Plot plot, MirusTemplate template)
    {
        Dictionary<RecordTypeTrait, TraitDataBase> traitData = new();
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.Range).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                new long[] { plot.Position.Range });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.Row).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default, new long[] { plot.Position.Row });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubRange).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                new long[] { plot.SubPosition.Range });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubRow).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default,
                new long[] { plot.SubPosition.Row });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.PlotStatus).ConfigureAwait(false)]
            = new StringTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.PlotStatus).ConfigureAwait(false), default,
                new[] { plot.Status.ToString() });
        Dictionary<RecordTypeTrait, TraitDataBase> traitDataValue = traitData;
        // The id depends only on range and row, so sub-position and status do not affect which
        // record a plot maps to.
        string? recordId = MirusTemplate.GetPlotRecordId(plot.Position.Range, plot.Position.Row);
        return new Record((string)recordId, await template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.Plot).ConfigureAwait(false), traitDataValue, default,
                          recordId);
    }

    /// <summary>
    /// Reads back the five traits that ToRecord writes for a plot.
    /// </summary>
    public static Map.Plot? ToPlot(this IRecord record, ILogger logger)
    {
        // As with field regions, a wrong record type throws before any conversion and is not
        // caught.
        if (record.RecordTypeId != MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.Plot))
        {
            throw new ArgumentOutOfRangeException(nameof(record), "ToPlot should not be called on a record that is not a plot record.");
        }

        object? range = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.Range)?.GetValues()?.FirstOrDefault();
        object? row = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.Row)?.GetValues()?.FirstOrDefault();
        object? subRange = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubRange)?.GetValues()?.FirstOrDefault();
        object? subRow = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubRow)?.GetValues()?.FirstOrDefault();
        string? plotStatus = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotStatus)?.GetValues()?.FirstOrDefault()?.ToString();
        // Range and row are required; without either the result is null, and nothing is logged.
        if (range == null || row == null)
        {
            return null;
        }
        try
        {
            // Without both sub-coordinates the two-argument constructor is used and no status is
            // assigned, so the plot keeps whatever status that constructor gives it.
            if (subRange == null || subRow == null)
            {
                return new Map.Plot(Convert.ToInt32(range), Convert.ToInt32(row));
            }
            // A missing or unrecognised status string makes TryParse fail, and the plot falls back
            // to Active.
            return new Map.Plot(Convert.ToInt32(range), Convert.ToInt32(row), Convert.ToInt32(subRange), Convert.ToInt32(subRow))
            {
                Status = Enum.TryParse(plotStatus, true, out PlotStatus status) ? status : PlotStatus.Active
            };
        }
        catch (Exception ex)
        {
            // Conversion errors, such as a coordinate that is out of range or cannot be parsed,
            // are logged and give null.
            logger.LogError(ex, "Error converting record to plot.");
            return null;
        }
    }

    /// <summary>
    /// Rebuilds sub-map info from its five traits, taking the identifier from the record's name
    /// rather than from any trait.
    /// </summary>
    public static SubMapInfo? ToSubMapInfo(this IRecord record, ILogger logger)
    {
        // A wrong record type throws to the caller before the try block.
        if (record.RecordTypeId != MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.SubMapInfo))
        {
            throw new ArgumentOutOfRangeException(nameof(record), "ToSubMapInfo should not be called on a record that is not a sub map info record.");
        }

        // Convert.ToInt32 turns null into 0, so a missing position trait becomes 0 rather than
        // failing, whereas a missing type makes type.ToString() throw, which the catch turns into
        // null.
        object? endRange = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubMapEndRange)?.GetValues()?.FirstOrDefault();
        object? endRow = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubMapEndRow)?.GetValues()?.FirstOrDefault();
        object? startRange = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubMapStartRange)?.GetValues()?.FirstOrDefault();
        object? startRow = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubMapStartRow)?.GetValues()?.FirstOrDefault();
        object? type = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.SubMapType)?.GetValues()?.FirstOrDefault();
        try
        {
            // Enum.Parse is case-sensitive here, unlike the plot status parse, and an unknown type
            // name throws and is caught below.
            return new SubMapInfo((SubMapIdentifier)record.Name, Enum.Parse<SubMapType>(type.ToString()),
                new PlotPosition(Convert.ToInt32(startRange), Convert.ToInt32(startRow)), new PlotPosition(Convert.ToInt32(endRange), Convert.ToInt32(endRow)));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error converting record to sub map info.");
            return null;
        }
    }

    // Operate on the name of the sub map's record id to keep those in sync.
    // Nothing else uses a combination of range, row, and submaptype, and this way we don't
    // have to worry about adding new values to a combined id generation function.
    public static async ValueTask<Record> ToRecord(this SubMapInfo subMapInfo, MirusTemplate template)
    {
        // Positions are stored under their own record-type traits but reuse the shared Range and
        // Row trait definitions, and the type is stored as its enum name for ToSubMapInfo to
        // parse.
        Dictionary<RecordTypeTrait, TraitDataBase> traitData = new();
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubMapEndRange).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                new long[] { subMapInfo.EndPlotPosition.Range });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubMapEndRow).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default,
                new long[] { subMapInfo.EndPlotPosition.Row });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubMapType).ConfigureAwait(false)]
            = new StringTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.SubMapType).ConfigureAwait(false), default,
                new[] { subMapInfo.SubMapType.ToString() });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubMapStartRange).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Range).ConfigureAwait(false), default,
                new long[] { subMapInfo.StartPlotPosition.Range });
        traitData[await template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.SubMapStartRow).ConfigureAwait(false)]
            = new NumberTraitData(await template.GetTemplateTrait(MirusTemplate.TemplateTrait.Row).ConfigureAwait(false), default,
                new long[] { subMapInfo.StartPlotPosition.Row });
        Dictionary<RecordTypeTrait, TraitDataBase> traitDataValue = traitData;
        // The id is derived from the name alone, so it stays consistent with the record name
        // passed next.
        string? recordId = MirusTemplate.GetSubMapInfoRecordId(subMapInfo.Name);
        return new Record(subMapInfo.Name, await template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.SubMapInfo).ConfigureAwait(false), traitDataValue,
                          default, recordId);
    }

    /// <summary>
    /// Each of the three readings is optional and stays null when its trait is missing or deleted,
    /// so a partly weighed plot still yields data.
    /// </summary>
    public static GrainGageData GetGrainGageData(this IRecord record)
    {
        object? weight = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotDataWeight)?.GetValues()?.FirstOrDefault();
        object? moisture = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotDataMoisture)?.GetValues()?.FirstOrDefault();
        object? testWeight = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotDataTestWeight)?.GetValues()?.FirstOrDefault();
        double? weightValue = weight != null ? Convert.ToDouble(weight) : null;
        double? moistureValue = moisture != null ? Convert.ToDouble(moisture) : null;
        double? testWeightValue = testWeight != null ? Convert.ToDouble(testWeight) : null;
        return new GrainGageData(weightValue, moistureValue, testWeightValue);
    }

    /// <summary>
    /// Keeps only trait data whose trait id belongs to an identifier, resolves each name through
    /// the template, and drops items whose conversion gives null; nothing runs until the sequence
    /// is enumerated.
    /// </summary>
    public static IAsyncEnumerable<IdentifierData> ToIdentifierDataList(this IEnumerable<ITraitData> traitDataList, MirusTemplate template, PlotKey plotKey) =>
        traitDataList.Where(td => MirusTemplate.IsIdForMirusIdentifier(td.TraitId))
                     .ToAsyncEnumerable()
                     .SelectAwait(async (traitData) =>
                     {
                         var name = await template.GetIdentifierNameFromTraitId(traitData.TraitId).ConfigureAwait(false);
                         // Every item gets the same plot key; only the identifier name differs
                         // between items.
                         var identifierDataKey = new IdentifierDataKey(name, plotKey);
                         return traitData.ToIdentifierData(identifierDataKey);
                     })
                     .SkipNulls();

    /// <summary>
    /// Works like the identifier list, but filters on trait ids and stamps each item with the given
    /// repetitive id and user.
    /// </summary>
    public static IAsyncEnumerable<TraitData> ToTraitDataList(this IEnumerable<ITraitData> traitDataList, MirusTemplate template, PlotKey plotKey,
                                                              RepetitiveId repetitiveId, MirusUser user) =>
        traitDataList.Where(td => MirusTemplate.IsIdForMirusTrait(td.TraitId))
                     .ToAsyncEnumerable()
                     .SelectAwait(async (traitData) =>
                     {
                         var traitName = await template.GetTraitNameFromTraitId(traitData.TraitId).ConfigureAwait(false);
                         // Unsupported data types and empty values give null here and are removed
                         // by SkipNulls.
                         return traitData.ToTraitData(traitName, plotKey, repetitiveId, user);
                     })
                     .SkipNulls();

    /// <summary>
    /// Turns the first stored value into identifier data typed by the mapped data type; unsupported
    /// types and missing values give null rather than throwing.
    /// </summary>
    public static IdentifierData? ToIdentifierData(this ITraitData traitData, IdentifierDataKey identifierDataKey)
    {
        Map.DataType? dataType = null;
        try
        {
            // An unsupported sync type maps to null, and an undeclared one throws
            // ArgumentOutOfRangeException; both end in a null result.
            dataType = traitData.DataType.ToMirusDataType();
            if (!dataType.HasValue)
            {
                return null;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        // Only the first value is used; an entry with no values gives null.
        object? value = traitData.GetValues()?.FirstOrDefault();
        if (value == null)
        {
            return null;
        }
        if (dataType.HasValue)
        {
            switch (dataType.GetValueOrDefault())
            {
                case Map.DataType.Int:
                    return new IdentifierData(identifierDataKey, Convert.ToInt32(value), Map.DataType.Int);
                case Map.DataType.Float:
                    return new IdentifierData(identifierDataKey, Convert.ToDouble(value), Map.DataType.Float);
                case Map.DataType.DateTime:
                    // Date values are stored as Unix milliseconds and come back as local time, the
                    // same way GetRepetitiveIdValue decodes them.
                    return new IdentifierData(identifierDataKey, DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value)).LocalDateTime, Map.DataType.DateTime);
                case Map.DataType.String:
                    return new IdentifierData(identifierDataKey, value.ToString()!, Map.DataType.String);
            }
        }
        throw new InvalidOperationException("Invalid Data Type");
    }

    /// <summary>
    /// Uses the same type handling as ToIdentifierData, but produces map trait data for a plot and
    /// repetition and keeps the sync timestamp.
    /// </summary>
    public static TraitData? ToTraitData(this ITraitData traitData, string traitName, PlotKey plotKey, RepetitiveId repetitiveId, MirusUser lastUpdatedUser)
    {
        Map.DataType? dataType = null;
        try
        {
            dataType = traitData.DataType.ToMirusDataType();
            if (!dataType.HasValue)
            {
                return null;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        // A trait entry with no value gives null instead of an empty trait value.
        object? value = traitData.GetValues()?.FirstOrDefault();
        if (value == null)
        {
            return null;
        }
        TraitData result;
        if (dataType.HasValue)
        {
            switch (dataType.GetValueOrDefault())
            {
                case Map.DataType.Int:
                    result = Map.TraitData.Create(plotKey, traitName, repetitiveId, Convert.ToInt32(value), lastUpdatedUser);
                    break;
                case Map.DataType.Float:
                    result = Map.TraitData.Create(plotKey, traitName, repetitiveId, Convert.ToDouble(value), lastUpdatedUser);
                    break;
                case Map.DataType.DateTime:
                    result = Map.TraitData.Create(plotKey, traitName, repetitiveId, DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value)).LocalDateTime, lastUpdatedUser);
                    break;
                case Map.DataType.String:
                    // A value whose ToString returns null is stored as an empty string.
                    result = Map.TraitData.Create(plotKey, traitName, repetitiveId, value.ToString() ?? string.Empty, lastUpdatedUser);
                    break;
                default:
                    throw new InvalidOperationException("Invalid Data Type");
            }
        }
        else
        {
            throw new InvalidOperationException("Invalid Data Type");
        }
        // The sync entry's update time replaces the creation time set by Create.
        // DateTimeOffset.DateTime drops the offset, so the stored time is the entry's clock time
        // as written, not converted to local time.
        result.OverrideTimeStamp(traitData.UpdatedAt.DateTime);
        return result;
    }

    /// <summary>
    /// Flattens the template to names only: custom traits become a name array, and each dependency
    /// entry becomes an owner name with its dependency names.
    /// </summary>
    public static InternalTemplate ToInternalTemplate(this Map.Template template) => new()
    {
        Name = template.Name,
        Description = template.Description,
        CustomTraits = template.CustomTraits.Select(trait => trait.Name).ToArray(),
        DataSourcesAndDependencies = template.DataSourcesAndDependencies
                                             .Select(traitDependencyPair =>
                                                         new KeyValuePair<string, string[]>(traitDependencyPair.Key.Name,
                                                                                            traitDependencyPair.Value.Select(trait => trait.Name).ToArray()))
                                             .ToDictionary()
    };

    /// <summary>
    /// Resolves the names back to trait objects by matching names without regard to case;
    /// ToInternalTemplate is the reverse step.
    /// </summary>
    public static Map.Template ToTemplate(this InternalTemplate internalTemplate, IList<Map.Trait> allMirusTraits, ILogger logger)
    {
        Map.Template template = new(internalTemplate.Name)
        {
            Description = internalTemplate.Description
        };
        // The first trait whose name matches is used, and a name that matches no known trait is
        // skipped without logging.
        foreach (string traitName in internalTemplate.CustomTraits)
        {
            Map.Trait? customTrait = allMirusTraits.FirstOrDefault(trait => trait.Name.Equals(traitName, StringComparison.OrdinalIgnoreCase));
            if (customTrait != null)
            {
                template.CustomTraits.Add(customTrait);
            }
        }
        // An owner that is not among the known traits drops its whole entry, dependencies
        // included.
        foreach ((string traitName, string[] dependencies) in internalTemplate.DataSourcesAndDependencies)
        {
            Map.Trait? ownerTrait = allMirusTraits.FirstOrDefault(trait => trait.Name.Equals(traitName, StringComparison.OrdinalIgnoreCase));
            if (ownerTrait == null)
            {
                continue;
            }

            // Each dependency name is resolved in the same way, and names with no matching trait
            // are removed, so the list may be shorter than the stored one.
            List<Map.Trait> dependencyTraits = dependencies.Select(dependencyName =>
                                                                       allMirusTraits.FirstOrDefault(trait => trait.Name.Equals(dependencyName,
                                                                                                StringComparison.OrdinalIgnoreCase)))
                                                           .NotNull()
                                                           .Cast<Map.Trait>()
                                                           .ToList();
            // TryAdd is used to add the owner and its resolved dependency list to the template.
            template.DataSourcesAndDependencies.TryAdd(ownerTrait, dependencyTraits);
        }
        return template;
    }
}
