/*
 * Walks a map plot by plot and produces one list of export cells for each plot line, cycle line or
 * sub-cycle line. MoveNextAsync drives the walk. The first call initializes the shared
 * MapDataEnumerable and finds the first plot with data through MoveStart. Later calls step through
 * sub-cycles, then cycles, then the next range on the same row, then the next row. Each step
 * replaces DataPosition, the only moving state, and GetCurrentExportLine reads that position from
 * map storage to build Current. The static helpers format identifier, trait and timestamp values
 * and need no enumerator instance.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using IMapStorage = ELBELIA.Alta.Storage.Map.IMapStorage;

namespace ELBELIA.Alta.Map;

/// <summary>
///     Async enumerator that produces serialized data for a map.
/// </summary>
public class MapDataEnumerator : IAsyncEnumerator<IReadOnlyList<string>>
{
    /// <summary>
    /// Supplies the scan bounds, export type, export attributes, storage and display converter; the
    /// properties below read through it on every access.
    /// </summary>
    protected readonly MapDataEnumerable MapDataEnumerable;
    protected ILogger Logger;

    public MapDataEnumerator(MapDataEnumerable mapDataEnumerable, ILoggerFactory loggerFactory)
    {
        MapDataEnumerable = mapDataEnumerable;
        // The logger is created for the runtime type, so a derived enumerator logs under its own
        // category.
        Logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Each Move method replaces this position instead of changing it, and a null Key marks an
    /// enumerator that has not started.
    /// </summary>
    protected MapRowDataPosition DataPosition { get; set; }

    protected int EndRange => MapDataEnumerable.EndRange;

    protected int EndRow => MapDataEnumerable.EndRow;

    /// <summary>
    /// When false, every plot position starts at cycle 0 and sub-cycle 0, so each plot yields a
    /// single line.
    /// </summary>
    protected bool ExportingCycleDataRows => MapDataEnumerable.IncludeCycleDataRows;

    protected int StartRange => MapDataEnumerable.StartRange;

    protected int StartRow => MapDataEnumerable.StartRow;

    protected ExportType Type => MapDataEnumerable.Type;

    private PhysicalToDisplayConverter DisplayConverter => MapDataEnumerable.DisplayConverter;

    private IMapStorage MapStorage => MapDataEnumerable.MapStorage;

    #region IAsyncEnumerator

    /// <summary>
    /// Nothing is held that needs releasing.
    /// </summary>
    public virtual void Dispose()
    {
    }

    public virtual async ValueTask<bool> MoveNextAsync()
    {
        // A null key means no position has been chosen yet, so this is the first call.
        if (DataPosition.Key == null)
        {
            // Initialize runs before MoveStart because the start scan reads the enumerable's
            // storage and bounds.
            await MapDataEnumerable.Initialize().ConfigureAwait(false);
            var result = await MoveStart().ConfigureAwait(false);
            if (!result)
            {
                return false;
            }

            // Current can be null here and in the branches below when the line has no trait, quick
            // note or collection date data, yet MoveNextAsync still returns true.
            Current = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, DisplayConverter,
                MapStorage).ConfigureAwait(false);
            return true;
        }

        // The else binds to the inner if, so sub-cycles are tried before cycles. When neither
        // moves, control falls through to the range search.
        if (ExportingCycleDataRows)
            if (MoveNextSubcycle())
            {
                Current = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, DisplayConverter,
                    MapStorage).ConfigureAwait(false);
                return true;
            }
            else if (MoveNextCycle())
            {
                Current = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, DisplayConverter,
                    MapStorage).ConfigureAwait(false);
                return true;
            }

        var rangeResult = await MoveNextPlotRange().ConfigureAwait(false);
        if (rangeResult)
        {
            Current = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, DisplayConverter,
                MapStorage).ConfigureAwait(false);
            return true;
        }

        // The walk reaches the next row only when no later plot on the current row has data; false
        // from here ends the enumeration.
        var rowResult = await MoveNextPlotRow().ConfigureAwait(false);
        if (!rowResult)
        {
            return false;
        }

        Current = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, DisplayConverter,
            MapStorage).ConfigureAwait(false);
        return true;
    }

    #endregion

    public virtual IReadOnlyList<string> Current { get; private set; }

    #region Statics

    /// <summary>
    /// Builds an identifier cell for a range and row. "StdId" is computed by the display converter
    /// instead of being read from storage, and a missing stored value gives an empty string.
    /// </summary>
    public static async Task<string> GetIdentifierData(int range, int row, Identifier identifier,
        PhysicalToDisplayConverter displayConverter, IMapStorage mapAccess)
    {
        var key = new PlotKey(range, row);
        if (identifier.Name == "StdId")
        {
            return GetStandardPlotIdFromPlotKey(key, displayConverter) ?? string.Empty;
        }

        var identifierData = await mapAccess.GetIdentifierData(
            new IdentifierDataKey(identifier.Name, key)).ConfigureAwait(false);
        if (identifierData != null)
        {
            return GetIdentifierData(identifierData, identifierData.IdentifierType) ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The data type argument does not affect the result; the stored value's ToString is returned,
    /// or null when the value is null.
    /// </summary>
    public static string GetIdentifierData(IdentifierData data, DataType identifierType)
    {
        return data.Value?.ToString();
    }

    /// <summary>
    /// The standard plot id is written with the invariant culture, so the export text does not
    /// follow the current number format.
    /// </summary>
    public static string GetStandardPlotIdFromPlotKey(PlotKey plotKey,
        PhysicalToDisplayConverter physicalToDisplayConverter)
    {
        var position = new PlotPosition(plotKey.PlotRange, plotKey.PlotRow);
        return physicalToDisplayConverter.CalculateStandardPlotId(position)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Numeric test weight, weight and moisture traits use the grain gage formatters and units.
    /// Other numeric traits with a precision above 0 pass that precision as both arguments of
    /// DecimalValueFormatter after unit conversion, and the rest use the "0.###" format. Strings
    /// and dates map null to an empty string, dates use the current culture's short date, and any
    /// other data type throws.
    /// </summary>
    public static string GetTraitData(TraitData data, Trait trait, DataType traitDataType)
    {
        return traitDataType switch
        {
            DataType.Int or DataType.Float => trait.Name switch
            {
                "TestWeight" => DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.TestWeightDataSourceFormatter,
                    GrainGageDataUnits.TestWeightDataSourceUnits, data.Value),
                "Weight" or "SubSampleWeight" or "HopperWeight" =>
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGageDataUnits
                            .WeightDataSourceFormatter,
                        GrainGageDataUnits.WeightDataSourceUnits, data.Value),
                "Moisture" => DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.MoistureDataSourceFormatter,
                    GrainGageDataUnits.MoistureDataSourceUnits, data.Value),
                _ when trait.Precision > 0 =>
                    new DecimalValueFormatter(trait.Precision, trait.Precision).GetValueAsString(
                        DevicePropertyFormatter.GetConvertedValueInDisplayUnits(
                            trait.RawUnit == null
                                ? new DevicePropertyUnits(DorneBex.Core.Units.Unit.None)
                                : new DevicePropertyUnits(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit),
                            Convert.ToDouble(data.Value)),
                        DevicePropertyFormatter.DisplayUnits),
                _ => DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits("0.###",
                    trait.RawUnit == null
                        ? new DevicePropertyUnits(DorneBex.Core.Units.Unit.None)
                        : new DevicePropertyUnits(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit), data.Value)
            },
            DataType.String => data.Value == null ? string.Empty : data.Value.ToString(),
            DataType.DateTime => data.Value == null
                ? string.Empty
                : ((DateTime)data.Value).ToShortDateString(),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Takes the timestamp of the first non-hidden trait, in export attribute order, that has data
    /// at this position's plot, cycle or sub-cycle level. Hidden traits and traits without data are
    /// skipped, and when none is found the cell is empty.
    /// </summary>
    protected static async Task<string> GetCollectionTimestamp(MapRowDataPosition position, IMapStorage mapAccess,
        IReadOnlyList<SpatialAttribute> exportAttributes)
    {
        TraitData? firstTraitData = null;
        for (var i = 0; i < exportAttributes.Count; i++)
        {
            var item = exportAttributes[i];
            if (item.Attribute is Trait trait)
                if (!trait.Hidden)
                {
                    firstTraitData = await GetTraitData(position, mapAccess, trait).ConfigureAwait(false);
                    if (firstTraitData != null)
                    {
                        break;
                    }
                }
        }

        if (firstTraitData != null)
        {
            // Uses the current culture's short date and long time patterns.
            var collectionTimestamp =
                firstTraitData.TimeStamp.ToShortDateString() + " " + firstTraitData.TimeStamp.ToLongTimeString();
            return collectionTimestamp;
        }

        return string.Empty;
    }

    /// <summary>
    /// Picks the storage level from the position: sub-cycle data when SubCycle is above 0,
    /// otherwise cycle data when Cycle is above 0, otherwise the plot-level value.
    /// </summary>
    private static async Task<TraitData> GetTraitData(MapRowDataPosition position, IMapStorage mapAccess, Trait trait)
    {
        var (traitName, traitRepetitiveId) = trait.DeconstructTraitName();
        var traitKey = new TraitDataKey(traitName, traitRepetitiveId, position.Key);

        TraitData data;
        if (position.SubCycle > 0)
            data = await mapAccess.GetSubCycleData(traitKey, position.Cycle, position.SubCycle)
                .ConfigureAwait(false);
        else if (position.Cycle > 0)
            data = await mapAccess.GetCycleData(traitKey, position.Cycle).ConfigureAwait(false);
        else
            data = await mapAccess.GetPlotData(traitKey).ConfigureAwait(false);
        return data;
    }

    #endregion

    /// <summary>
    /// Builds one export line, one cell per attribute except traits, which add a value cell and a
    /// user name cell. Only trait values, quick notes and the collection date mark the line as
    /// having data, so a line holding only range, row, cycle, identifier or sequence cells comes
    /// back null.
    /// </summary>
    protected virtual async Task<IReadOnlyList<string>> GetCurrentExportLine(MapRowDataPosition dataPosition,
        IReadOnlyList<SpatialAttribute> exportAttributes, PhysicalToDisplayConverter displayConverter,
        IMapStorage mapStorage)
    {
        // Position 0,0 is logged and the caller gets a null line.
        if (dataPosition.Row == 0 && dataPosition.Range == 0)
        {
            Logger.LogError("Cannot enumerate position 0,0");
            return null;
        }

        var plotKey = dataPosition.Key;
        var range = plotKey.PlotRange;
        var row = plotKey.PlotRow;
        var exportLine = new List<string>();
        var anyDataFoundForThisRow = false;
        foreach (var attribute in exportAttributes)
        {
            // Only trait attributes carry a repetitive id. Every other attribute uses
            // RepetitiveId.None, which the sequence number and quick note lookups below then
            // receive.
            RepetitiveId traitRepetitiveId;
            switch (attribute.SpatialAttributeType)
            {
                case SpatialAttributeType.Trait:
                {
                    (_, traitRepetitiveId) = ((Trait)attribute.Attribute).DeconstructTraitName();
                    break;
                }
                default:
                    traitRepetitiveId = RepetitiveId.None;
                    break;
            }

            // Range, Row and Cycle are matched against the exporter's attributes before any name
            // checks, and their values pass through the display converter.
            if (attribute == MapExporter.Range)
            {
                exportLine.Add(displayConverter.CalculateDisplayRangePosition(range.ToString()));
            }
            else if (attribute == MapExporter.Row)
            {
                exportLine.Add(displayConverter.CalculateDisplayRowPosition(row.ToString()));
            }
            else if (attribute == MapExporter.Cycle)
            {
                // A sub-cycle line shows "cycle.subcycle", so cycle 2 sub-cycle 3 becomes "2.3".
                // Cycle 0 is the plot line and is written "T"; other cycles show their number.
                if (dataPosition.SubCycle > 0)
                    exportLine.Add($"{dataPosition.Cycle}.{dataPosition.SubCycle}");
                else
                    exportLine.Add(dataPosition.Cycle == 0 ? "T" : dataPosition.Cycle.ToString());
            }
            else if (attribute.Name.Contains("_Seq#"))
            {
                // The navigation order name is the attribute name with "_Seq#" removed; Enum.Parse
                // throws if what remains is not a NavigationOrder member.
                var navName = TraitExtensions.DeconstructTraitName(attribute.Name).Item1;
                var navOrder = (NavigationOrder)(Enum.Parse(typeof(NavigationOrder), navName.Replace("_Seq#", string.Empty)));
                var sequenceNumber = await mapStorage.GetSequenceNumber(plotKey, navOrder, traitRepetitiveId)
                    .ConfigureAwait(false);
                // A plot with no sequence number for that order gets an empty cell.
                exportLine.Add(!sequenceNumber.HasValue ? string.Empty : sequenceNumber.ToString());
            }
            else if (attribute.Name.StartsWith("__QuickNote", StringComparison.Ordinal))
            {
                // Quick notes are written only on plot rows or other rows,
                // which keeps each note from repeating on every cycle line. Other row types get an
                // empty cell so the columns still line up.
                if (dataPosition.RowType != RowDataType.Plot &&
                    dataPosition.RowType != RowDataType.Other)
                {
                    exportLine.Add(string.Empty);
                    continue;
                }

                var result = await mapStorage.GetQuickNote(plotKey, traitRepetitiveId).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(result))
                {
                    anyDataFoundForThisRow = true;
                }

                // A null note is written as an empty cell.
                exportLine.Add(result ?? string.Empty);
            }
            else if (attribute == SpatialAttribute.CollectionDate)
            {
                // The timestamp depends on the trait attributes in this same export list, read at
                // this exact cycle or sub-cycle.
                var collectionTimestamp = await GetCollectionTimestamp(dataPosition, mapStorage, exportAttributes)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(collectionTimestamp))
                {
                    anyDataFoundForThisRow = true;
                }

                exportLine.Add(collectionTimestamp);
            }
            else
            {
                switch (attribute.SpatialAttributeType)
                {
                    case SpatialAttributeType.Identifier:
                        // Identifier cells never set the data flag, so they cannot keep an
                        // otherwise empty line.
                        exportLine.Add(await GetIdentifierData(range, row, (Identifier)attribute.Attribute,
                            displayConverter, mapStorage).ConfigureAwait(false));
                        break;
                    case SpatialAttributeType.Trait:
                        var (traitString, traitUser) = await ExportTraitData(plotKey, dataPosition.Cycle,
                            dataPosition.SubCycle, (Trait)attribute.Attribute,
                            mapStorage, ExportingCycleDataRows).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(traitString))
                        {
                            anyDataFoundForThisRow = true;
                        }

                        exportLine.Add(traitString);
                        // The user cell is filled only when the value cell is, because
                        // ExportTraitData pairs an empty value with a null user.
                        exportLine.Add(traitUser?.Name ?? string.Empty);
                        break;
                    default:
                        // Any attribute that is neither an identifier nor a trait, and matched
                        // none of the cases above, throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        return anyDataFoundForThisRow ? exportLine : null;
    }

    /// <summary>
    /// Reads a trait at plot, cycle or sub-cycle level and formats it. It returns the value with
    /// its last modifying user, or an empty string and a null user when nothing formats to a
    /// non-empty string.
    /// </summary>
    private async Task<(string TraitString, MirusUser TraitUser)> ExportTraitData(PlotKey plotKey, int cycleNumber,
        int subCycleNumber, Trait trait, IMapStorage mapAccess, bool includingCycleDataRows)
    {
        var range = plotKey.PlotRange;
        var row = plotKey.PlotRow;
        var (traitName, traitRepetitiveId) = trait.DeconstructTraitName();
        var traitKey = new TraitDataKey(traitName, traitRepetitiveId, plotKey);
        var data = subCycleNumber > 0
            ? await mapAccess.GetSubCycleData(traitKey, cycleNumber, subCycleNumber)
                .ConfigureAwait(false)
            : cycleNumber > 0
                ? await mapAccess.GetCycleData(traitKey, cycleNumber).ConfigureAwait(false)
                : await mapAccess.GetPlotData(traitKey).ConfigureAwait(false);
        // This branch applies to a hidden trait on the plot line when cycle rows are not exported
        // and no plot-level value exists. If the cycle counts for this repetitive id show exactly
        // one cycle, the value comes from cycle 1; with more cycles only a warning is logged and
        // the value stays missing.
        if (data == null && trait.Hidden && cycleNumber == 0 && !includingCycleDataRows)
        {
            var plot = await mapAccess.GetPlot(plotKey).ConfigureAwait(false);
            if (plot != null)
            {
                var cycleCounts = await mapAccess.GetCycleCounts(plotKey, traitRepetitiveId).ConfigureAwait(false);
                if (cycleCounts?.Cycles == 1)
                {
                    data = await mapAccess.GetCycleData(traitKey, 1).ConfigureAwait(false);
                }
                else if (cycleCounts?.Cycles > 1)
                {
                    Logger.LogWarning(
                        "Trait {TraitName} has additional cycles but cycle 1 is being used for the 'total' line for {Range}, {Row}",
                        trait.Name, range, row);
                }
            }
        }

        if (data != null)
        {
            var traitString = GetTraitData(data, trait, trait.DataType);
            if (!string.IsNullOrEmpty(traitString))
            {
                return new(traitString, data.LastModifyingUser);
            }
        }

        return new(string.Empty, null);
    }

    /// <summary>
    /// Builds a plot's starting position from the largest counts over every repetitive id. For
    /// example, id A with 2 cycles and sub-cycles {1:3} plus id B with 3 cycles and {1:1, 2:2} give
    /// 3 cycles and {1:3, 2:2}. Ids whose counts are null are skipped.
    /// </summary>
    protected async Task<MapRowDataPosition> GetResetPlotPosition(Plot plot)
    {
        var repetitiveIds = await MapStorage.GetAllRepetitiveIds().ConfigureAwait(false);
        var maxCycles = 0;
        var maxSubCycles = ImmutableDictionary.CreateBuilder<int, int>();
        foreach (var repetitiveId in repetitiveIds)
        {
            var cycleCounts = await MapStorage.GetCycleCounts(plot.Key, repetitiveId).ConfigureAwait(false);
            if (cycleCounts == null)
            {
                continue;
            }

            if (cycleCounts.Cycles > maxCycles)
            {
                maxCycles = cycleCounts.Cycles;
            }

            foreach (var subCycle in cycleCounts.SubCycles)
            {
                if (!maxSubCycles.TryGetValue(subCycle.Key, out var existing) || subCycle.Value > existing)
                {
                    maxSubCycles[subCycle.Key] = subCycle.Value;
                }
            }
        }

        var plotCycleCounts = new CycleCounts(maxCycles, maxSubCycles.ToImmutable());
        // With cycle rows exported, the walk starts at cycle 1 when any cycle exists, and at
        // sub-cycle 1 when any cycle lists sub-cycles. Otherwise it starts at 0, 0, the plot line.
        // The tag starts as null.
        return new MapRowDataPosition(plot, plotCycleCounts,
            ExportingCycleDataRows && plotCycleCounts.Cycles > 0 ? 1 : 0,
            ExportingCycleDataRows && plotCycleCounts.SubCycles.Any() ? 1 : 0, null);
    }

    /// <summary>
    ///     Moves to the next cycle of the current plot, if the current position is on a cycle.
    /// </summary>
    protected bool MoveNextCycle()
    {
        // Cycle 0 is the plot line and ends the cycle walk, so false sends the caller on to the
        // next plot.
        if (DataPosition.Cycle == 0)
        {
            return false;
        }

        var nextCycle = DataPosition.Cycle + 1;
        var plot = DataPosition.Plot;
        // Past the last cycle the position returns to cycle 0, the plot line, keeping the
        // sub-cycle, which is 0 whenever MoveNextSubcycle has just returned false. Example: 2
        // cycles with sub-cycles {1:2}, starting at (1,1), give (1,1), (1,2), (1,0), (2,0), (0,0).
        if (DataPosition.CycleCounts?.Cycles < nextCycle)
        {
            DataPosition = new MapRowDataPosition(plot, DataPosition.CycleCounts,
                0,
                DataPosition.SubCycle, DataPosition.Tag);
        }
        else
        {
            // Entering a cycle starts at its first sub-cycle when the counts list any for that
            // cycle.
            DataPosition = new MapRowDataPosition(plot, DataPosition.CycleCounts,
                nextCycle,
                (DataPosition.CycleCounts?.SubCycles.ContainsKey(nextCycle) ?? false) ? 1 : 0, DataPosition.Tag);
        }

        return true;
    }

    /// <summary>
    ///     Moves to the next plot with data on the current row; returns false when the end range is passed.
    /// </summary>
    protected virtual async Task<bool> MoveNextPlotRange()
    {
        var allDataFound = false;
        // The search begins one range past the current one, on the same row.
        var range = DataPosition.Range + 1;
        while (!allDataFound)
        {
            if (range > EndRange)
            {
                return false;
            }

            var key = new PlotKey(range, DataPosition.Row);

            // Each key without data becomes the position before the method recurses. The search
            // therefore advances one range per call until it finds data or passes EndRange.
            var result = await HasExportableData(key).ConfigureAwait(false);
            allDataFound = result.HasData;
            if (!allDataFound)
            {
                DataPosition = new MapRowDataPosition(key, DataPosition.Cycle, DataPosition.SubCycle, DataPosition.Tag);
                allDataFound = await MoveNextPlotRange().ConfigureAwait(false);
                return allDataFound;
            }

            // Data without a Plot record yields a single line at 0, 0, with no cycle walk.
            if (result.Plot == null)
            {
                DataPosition = new MapRowDataPosition(key, 0, 0, null);
                return true;
            }

            // A Plot stored under a different key stops the export with an exception.
            if (result.Plot.Key != key)
            {
                throw new InvalidOperationException($"GetPlot returned a key for {result.Plot.Key} but expected {key}");
            }

            // The loop condition is now met, so the method returns true at the plot's reset
            // position.
            DataPosition = await GetResetPlotPosition(result.Plot).ConfigureAwait(false);
        }

        return true;
    }

    protected virtual async Task<bool> MoveNextPlotRow()
    {
        // Four-row layouts step two rows at a time. The next row always restarts at StartRange.
        var nextRow = 1;
        if (Type is ExportType.FourRowData or ExportType.FourRowFiller)
        {
            nextRow = 2;
        }

        // The row step is 1, or 2 for FourRowData and FourRowFiller. From row 3 in a four-row
        // export the next row is 5; with EndRow 6, the following row 7 ends the walk.
        var key = new PlotKey(StartRange, DataPosition.Row + nextRow);
        if (key.PlotRow > EndRow)
        {
            // The position moves past EndRow even though false is returned.
            DataPosition = new MapRowDataPosition(key, 0, 0, DataPosition.Tag);
            return false;
        }

        var result = await HasExportableData(key).ConfigureAwait(false);
        if (!result.HasData)
        {
            // With no data at StartRange, the range search continues from StartRange + 1 on this
            // row, and an empty row leads to the following row through recursion.
            DataPosition = new MapRowDataPosition(key, DataPosition.Cycle, DataPosition.SubCycle, DataPosition.Tag);
            var rangeResult = await MoveNextPlotRange().ConfigureAwait(false);
            if (rangeResult)
            {
                return true;
            }

            return await MoveNextPlotRow().ConfigureAwait(false);
        }

        if (result.Plot == null)
        {
            // Data without a Plot record gives one line at 0, 0.
            DataPosition = new MapRowDataPosition(key, 0, 0, DataPosition.Tag);
            return true;
        }

        DataPosition = await GetResetPlotPosition(result.Plot).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    ///     Gets whether the next sub-cycle (i.e. a sampleN depth)
    /// </summary>
    protected virtual bool MoveNextSubcycle()
    {
        // Sub-cycle 0 is the line for the cycle itself, so there is no further sub-cycle to move
        // to.
        if (DataPosition.SubCycle == 0)
        {
            return false;
        }

        var cycleNumber = DataPosition.Cycle;
        var nextSubCycle = DataPosition.SubCycle + 1;
        var plot = DataPosition.Plot;
        // After the cycle's last sub-cycle, or when the cycle lists none, the position moves to
        // sub-cycle 0, the cycle's own line, and true is still returned.
        if (DataPosition.CycleCounts?.SubCycles.ContainsKey(cycleNumber) != true ||
            DataPosition.CycleCounts.SubCycles[cycleNumber] < nextSubCycle)
        {
            DataPosition = new MapRowDataPosition(plot, DataPosition.CycleCounts,
                cycleNumber, 0,
                DataPosition.Tag);
        }
        else
        {
            DataPosition = new MapRowDataPosition(plot, DataPosition.CycleCounts,
                cycleNumber,
                nextSubCycle,
                DataPosition.Tag);
        }

        return true;
    }

    /// <summary>
    ///     Gets the first plot to use in the plot range and row parameters used during construction.
    /// </summary>
    protected virtual async Task<bool> MoveStart()
    {
        // FourRowFiller starts one row below StartRow.
        var rowAdd = 0;
        if (Type == ExportType.FourRowFiller)
        {
            rowAdd = 1;
        }

        var key = new PlotKey(StartRange, StartRow + rowAdd);
        Plot plot = null;
        // The loop ends when a Plot is found; data without a Plot returns from inside the loop.
        while (plot == null)
        {
            (var hasData, plot) = await HasExportableData(key).ConfigureAwait(false);
            if (!hasData)
            {
                // The scan ends when EndRange is reached on or past EndRow, or when the next row
                // lies past EndRow.
                if (key.PlotRange == EndRange && key.PlotRow >= EndRow)
                {
                    return false;
                }

                if (key.PlotRange == EndRange && key.PlotRow < EndRow)
                {
                    key.PlotRow++;
                    // Moving to a new row skips two rows, except for the AllData export type,
                    // which moves by one.
                    if (Type != ExportType.AllData)
                    {
                        key.PlotRow++;
                    }

                    if (key.PlotRow > EndRow)
                    {
                        return false;
                    }

                    key.PlotRange = StartRange;
                }
                else
                {
                    // Otherwise the scan moves to the next range on the same row.
                    key.PlotRange++;
                }
            }
            else if (plot == null)
            {
                // Data without a Plot record starts the export at that key with no cycle walk.
                DataPosition = new MapRowDataPosition(key, 0, 0, null);
                return true;
            }
        }

        // The found plot's reset position decides whether the first line is a cycle, sub-cycle or
        // plot line.
        DataPosition = await GetResetPlotPosition(plot).ConfigureAwait(false);
        return DataPosition.Plot != null;
    }

    /// <summary>
    /// Looks up the Plot record first and returns it when present. Otherwise, stored data without a
    /// plot gives true with a null Plot, and no data at all gives false.
    /// </summary>
    private async Task<(bool HasData, Plot Plot)> HasExportableData(PlotKey key)
    {
        var plot = await MapStorage.GetPlot(key).ConfigureAwait(false);
        if (plot != null)
        {
            return new(true, plot);
        }

        var hasAnyData = await MapStorage.HasAnyData(key).ConfigureAwait(false);
        if (hasAnyData)
        {
            return new(true, null);
        }

        return new(false, null);
    }

    /// <summary>
    /// Nothing is held, so disposal completes at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
