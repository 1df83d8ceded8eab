/*
 * Imports rows of a parsed CSV payload into an existing map as plots with identifier and trait
 * data. Import reads the map info and then works inside one storage transaction that observes the
 * notifier's cancellation token. It saves a combined "RangeRow" identifier and walks the payload
 * row by row, skipping blank rows and reporting bad ones through the ImportError event. Each good
 * row has its range and row cells converted to a physical position and becomes a plot, with filler
 * plots added where needed. Its other cells go to trait or identifier data, and the two caches
 * make sure each header's definition is saved only once per importer instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Core.Csv;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Handles importing csv into an existing map.
/// </summary>
public partial class CsvMapImporter
{
    readonly CsvImportAnalysis _analysis;
    readonly ILogger _logger;
    readonly CsvPayload _payload;
    /// <summary>
    /// Caches identifiers by header name; a reserved header is stored with a null value, so later
    /// lookups return null without asking storage again.
    /// </summary>
    readonly Dictionary<string, Identifier> _identifiers = new();
    /// <summary>
    /// Caches traits by header name; a reserved name that matches none of the known reserved traits
    /// is cached as null.
    /// </summary>
    readonly Dictionary<string, Trait> _traits = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvMapImporter"/> class.
    /// </summary>
    /// <param name="analysis">A <see cref="CsvImportAnalysis"/> describing a csv data payload.</param>
    /// <param name="logger">An <see cref="ILogger"/> that is used to log messages.</param>
    public CsvMapImporter(CsvImportAnalysis analysis, ILogger<CsvMapImporter> logger)
    {
        _analysis = analysis ?? throw new ArgumentNullException(nameof(analysis));
        // The payload is taken from the analysis once here and is used for headers and data
        // throughout Import.
        _payload = analysis.Payload;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Imports csv data from a file into a map.
    /// </summary>
    /// <param name="mapStorage">Map storage to perform the import.</param>
    /// <param name="rangeColumn">Column for range data.</param>
    /// <param name="rowColumn">Column for row data.</param>
    /// <param name="progressNotifier">A progress notifier, notified as the import job progresses.</param>
    /// <param name="traitColumnNames">Column names of <see cref="Trait"/> data.</param>
    public async Task Import(
        IMapStorage mapStorage,
        string rangeColumn,
        string rowColumn,
        IProgressNotifier progressNotifier,
        IList<string> traitColumnNames)
    {
        // The map info is read before the transaction starts because both the converter and the
        // FourRow filler rule depend on it.
        var mapInfo = await mapStorage.GetMapInfo().ConfigureAwait(false);
        var converter = new PhysicalToDisplayConverter(mapInfo);
        await mapStorage.DoInTransaction(async t =>
        {
            // These are positions in the header, and they are used unchanged as indexes into every
            // data row.
            int physicalRangeColumnIndex = _payload.Header.IndexOf(rangeColumn);
            int physicalRowColumnIndex = _payload.Header.IndexOf(rowColumn);

            // The display name joins the trimmed column names, so " Range " and "Row" become
            // "Range, Row".
            Identifier rangeRowIdentifier = new(
                "RangeRow",
                DataType.String)
            {
                DisplayName = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0}, {1}",
                    rangeColumn.Trim(),
                    rowColumn.Trim())
            };
            await mapStorage.SaveIdentifier(rangeRowIdentifier).ConfigureAwait(false);

            // The total is counted up front so that progress can be reported as a ratio after each
            // row.
            int totalRows = _payload.Data.Count();
            int numRowsProcessed = 0;
            Stopwatch sw = Stopwatch.StartNew();

            foreach (var row in _payload.Data)
            {
                try
                {
                    // A row whose cells are all empty is skipped; the finally block still counts
                    // it, so reported row numbers stay aligned with the file.
                    if (row.All(string.IsNullOrEmpty))
                    {
                        continue;
                    }

                    // This covers a row too short to hold the range cell or the row cell.
                    if (physicalRangeColumnIndex >= row.Count || physicalRowColumnIndex >= row.Count)
                    {
                        // The reported row number is the processed count plus 2, so the first data
                        // row is reported as 2.
                        string logMessage = string.Format(
                            Resource.FailedToImportRangeRowData,
                            numRowsProcessed + 2,
                            mapInfo.Name);
                        _logger.LogWarning(logMessage);

                        // The error points at the range column when that one is out of bounds, and
                        // otherwise at the row column.
                        int columnIndex = physicalRangeColumnIndex >= row.Count
                            ? physicalRangeColumnIndex
                            : physicalRowColumnIndex;
                        RaiseImportErrorReceived(
                            new CsvPayloadImportError(row, _payload.Header, columnIndex, logMessage, true));
                        continue;
                    }

                    int range;
                    int rowNumber;
                    try
                    {
                        // Any exception from converting either cell is caught below, and the row
                        // is reported with column index 0 and then skipped.
                        range = converter.CalculatePhysicalRangePosition(row[physicalRangeColumnIndex]);
                        rowNumber = converter.CalculatePhysicalRowPosition(row[physicalRowColumnIndex]);
                    }
                    catch
                    {
                        RaiseImportErrorReceived(
                            new CsvPayloadImportError(
                                row,
                                _payload.Header,
                                0,
                                string.Format(
                                    Resource.FailedToImportPlotRow,
                                    numRowsProcessed + 2,
                                    row[physicalRangeColumnIndex],
                                    row[physicalRowColumnIndex]),
                                true));
                        continue;
                    }

                    // Filler rules: a row cell that the converter itself recognises as filler
                    // makes a filler plot. On FourRow maps an even physical row is filler, and an
                    // odd row whose column the analysis does not mark as a filler candidate also
                    // gets an extra filler plot.
                    bool isFiller = false;
                    bool isFillerBefore = false;
                    if (PhysicalToDisplayConverter.IsFiller(row[physicalRowColumnIndex]))
                    {
                        isFiller = true;
                    }
                    else if (mapInfo.MapType == MapType.FourRow)
                    {
                        if (rowNumber % 2 == 0)
                        {
                            isFiller = true;
                        }
                        else if (!_analysis.IsFillerCandidate(rowColumn))
                        {
                            isFillerBefore = true;
                        }
                    }

                    Plot? plot = await CreatePlot(mapStorage, range, rowNumber, isFiller).ConfigureAwait(false);

                    if (isFillerBefore)
                    {
                        // The extra filler position comes from converting the original cell with
                        // "x" appended, so a cell "3" is converted as "3x".
                        int fillerRowNumber = converter.CalculatePhysicalRowPosition(row[physicalRowColumnIndex] + "x");
                        await CreatePlot(mapStorage, range, fillerRowNumber, true).ConfigureAwait(false);
                    }

                    // A null plot is reported with the same message as a failed conversion, and
                    // the row's data cells are not imported.
                    if (plot == null)
                    {
                        RaiseImportErrorReceived(
                            new CsvPayloadImportError(
                                row,
                                _payload.Header,
                                0,
                                string.Format(
                                    Resource.FailedToImportPlotRow,
                                    numRowsProcessed + 2,
                                    row[physicalRangeColumnIndex],
                                    row[physicalRowColumnIndex]),
                                true));

                        // Cancellation is checked here because this path skips the per-cell check
                        // further down.
                        t.ThrowIfCancellationRequested();
                        continue;
                    }

                    // The counter is incremented in the finally block, so the skip paths using
                    // continue still advance it and it stays equal to the index of the cell.
                    int columnCounter = 0;
                    foreach (string columnSource in row)
                    {
                        t.ThrowIfCancellationRequested();
                        try
                        {
                            // The range and row cells are already used for the position, and cells
                            // beyond the header have no name to import under.
                            if (columnCounter == physicalRangeColumnIndex ||
                                columnCounter == physicalRowColumnIndex ||
                                columnCounter >= _payload.Header.Count)
                            {
                                continue;
                            }

                            string currentHeader = _payload.Header[columnCounter];
                            // Cells under an unnamed header are dropped, and a warning is logged
                            // only when such a cell actually holds data.
                            if (string.IsNullOrEmpty(currentHeader))
                            {
                                if (!string.IsNullOrEmpty(columnSource))
                                {
                                    _logger.LogWarning(
                                        "Column at index {Index} does not have a name so data {Data} will not be imported",
                                        columnCounter,
                                        columnSource);
                                }

                                continue;
                            }

                            // Caller-chosen trait columns come first; reserved trait names not
                            // chosen as traits are ignored, and every other named column becomes
                            // identifier data.
                            if (traitColumnNames != null && traitColumnNames.Contains(currentHeader))
                            {
                                await ImportTraitData(mapStorage, plot, currentHeader, columnSource)
                                    .ConfigureAwait(false);
                            }
                            else if (_analysis.ReservedTraitList.Contains(currentHeader))
                            {
                                // Do not import reserved traits as identifiers.
                            }
                            else
                            {
                                await ImportIdentifierData(mapStorage, plot, currentHeader, columnSource)
                                    .ConfigureAwait(false);
                            }
                        }
                        catch (ImportFormatException ex)
                        {
                            // The format error is rethrown with position text added and the
                            // original inner exception kept; other exceptions pass through
                            // unchanged and leave the transaction delegate.
                            throw new ImportFormatException($"{ex.Message} \\r\\n(row {physicalRowColumnIndex}, col {columnCounter})", ex.InnerException);
                        }
                        finally
                        {
                            columnCounter++;
                        }
                    }
                }
                finally
                {
                    // This runs for every row, including skipped rows and rows that throw, so
                    // progress always moves forward.
                    numRowsProcessed++;

                    // For example, after 5 of 20 rows the reported progress is the ratio 5/20.
                    progressNotifier.UpdateProgress(Progress.FromRatio(numRowsProcessed, totalRows));

                    sw.Restart();
                }
            }

            _logger.LogInformation("Took {0} ms to import {1}", sw.ElapsedMilliseconds, mapInfo.Name);
        }, progressNotifier.CancellationToken).ConfigureAwait(false);

        // Completion is reported only after the whole transaction delegate has finished without
        // throwing.
        progressNotifier.UpdateProgress(Progress.Complete);
    }

    /// <summary>
    /// Event raised when an error occurs during import.
    /// </summary>
    public event EventHandler<CsvPayloadImportError> ImportError;

    /// <summary>
    /// Subscribers receive each rejected row; with no subscribers the error is silently dropped.
    /// </summary>
    protected virtual void RaiseImportErrorReceived(CsvPayloadImportError e)
    {
        ImportError?.Invoke(this, e);
    }

    /// <summary>
    /// Builds a plot at the given physical range and row, marks it as filler when asked, and saves
    /// it to storage.
    /// </summary>
    async Task<Plot?> CreatePlot(
        IMapStorage mapStorage,
        int physicalRange,
        int physicalRow,
        bool isFiller)
    {
        var position = new PlotPosition(physicalRange, physicalRow);

        var plot = new Plot(position);
        if (isFiller)
        {
            plot.Status = PlotStatus.Filler;
        }

        await mapStorage.SavePlot(plot).ConfigureAwait(false);

        return plot;
    }

    /// <summary>
    /// Returns the cached identifier for a header, or creates one typed by the analysis and saves
    /// it. Reserved headers yield null, which callers treat as "do not import".
    /// </summary>
    async Task<Identifier?> GetOrCreateIdentifier(
        string currentHeader,
        IMapStorage mapStorage)
    {
        if (_identifiers.TryGetValue(currentHeader, out var id))
        {
            return id;
        }

        if (ReservedIdentifiers.IsReserved(currentHeader))
        {
            _identifiers.Add(currentHeader, null);
            return null;
        }

        var dataType = _analysis.GetHeaderType(currentHeader);

        // The sort order follows insertion into the cache, which counts the null reserved entries:
        // if one reserved header was seen first, the next new identifier gets 2.
        id = new Identifier(currentHeader, dataType)
        {
            SortOrder = _identifiers.Count + 1
        };

        _identifiers.Add(currentHeader, id);
        await mapStorage.SaveIdentifier(id).ConfigureAwait(false);

        return id;
    }

    /// <summary>
    /// Returns the cached trait for a header, or creates and saves one. mapStorage is passed in as
    /// the ITraitStorage here.
    /// </summary>
    async Task<Trait> GetOrCreateTrait(
        string currentHeader,
        ITraitStorage storage)
    {
        if (_traits.TryGetValue(currentHeader, out var trait))
        {
            return trait;
        }

        Trait t;
        // Reserved trait names are matched without regard to case against each trait's Name. The
        // test weight display name is accepted only as an exact match.
        if (ReservedTraits.IsReservedTraitName(currentHeader) || currentHeader == ReservedTraits.TestWeightTrait.DisplayName)
        {
            t = currentHeader.ToUpperInvariant() switch
            {
                var s when s == ReservedTraits.WeightTrait.Name.ToUpperInvariant() => ReservedTraits.WeightTrait,
                var s when s == ReservedTraits.MoistureTrait.Name.ToUpperInvariant() => ReservedTraits.MoistureTrait,
                var s when s == ReservedTraits.TestWeightTrait.Name.ToUpperInvariant() || currentHeader == ReservedTraits.TestWeightTrait.DisplayName => ReservedTraits.TestWeightTrait,
                _ => null
            };

            if (t != null)
            {
                await storage.SaveTrait(t).ConfigureAwait(false);
            }

            // A reserved name with no matching trait is cached and returned as null, and
            // ImportTraitData then skips it.
            _traits.Add(currentHeader, t!);
            return t!;
        }

        // Non-reserved headers get a new trait whose type comes from the analysis of that column.
        var dataType = _analysis.GetHeaderType(currentHeader);

        t = new Trait(currentHeader, dataType);

        _traits.Add(currentHeader, t);
        await storage.SaveTrait(t).ConfigureAwait(false);

        return t;
    }

    /// <summary>
    /// Stores the value as plot data of the trait named by the header, parsed as the trait's type.
    /// Empty cells store nothing.
    /// </summary>
    async Task ImportTraitData(
        IMapStorage mapStorage,
        Plot currentPlot,
        string currentHeader,
        string value)
    {
        // The trait is looked up before the empty check, so an empty cell still causes the trait
        // definition to be saved.
        var trait = await GetOrCreateTrait(currentHeader, mapStorage).ConfigureAwait(false);
        if (trait == null || string.IsNullOrEmpty(value))
        {
            return;
        }

        var dataKey = new TraitDataKey(trait.Name, currentPlot.Key);
        try
        {
            // Numbers and dates are parsed with the current culture, so "1,5" is a valid Float
            // only where comma is the decimal separator. Only FormatException is wrapped; an
            // OverflowException from int.Parse passes through unchanged.
            switch (trait.DataType)
            {
                case DataType.Int:
                    await mapStorage.SavePlotData(int.Parse(value, CultureInfo.CurrentCulture), dataKey).ConfigureAwait(false);
                    break;
                case DataType.Float:
                    await mapStorage.SavePlotData(double.Parse(value, CultureInfo.CurrentCulture), dataKey).ConfigureAwait(false);
                    break;
                case DataType.DateTime:
                    await mapStorage.SavePlotData(DateTime.Parse(value, CultureInfo.CurrentCulture), dataKey).ConfigureAwait(false);
                    break;
                default:
                    await mapStorage.SavePlotData(value, dataKey).ConfigureAwait(false);
                    break;
            }
        }
        catch (FormatException ex)
        {
            throw new ImportFormatException(
                string.Format(Resource.CsvMapImporter_ImportTraitData_Value_for_import___0___not_in_correct_format_for_trait_type__1_, value, trait.DataType),
                ex);
        }
    }

    /// <summary>
    /// Stores one cell as identifier data typed by the header's identifier. Reserved headers store
    /// nothing.
    /// </summary>
    async Task ImportIdentifierData(
        IMapStorage mapStorage,
        Plot currentPlot,
        string currentHeader,
        string value)
    {
        var id = await GetOrCreateIdentifier(currentHeader, mapStorage).ConfigureAwait(false);
        if (id == null)
        {
            return;
        }

        var dataKey = new IdentifierDataKey(id.Name, currentPlot.Key);
        switch (id.DataType)
        {
            case DataType.Int:
            {
                // Empty Int, Float and DateTime cells store nothing.
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        var intValue = int.Parse(value, CultureInfo.CurrentCulture);
                        await mapStorage.SaveIdentifierData(intValue, dataKey).ConfigureAwait(false);
                    }
                    catch (FormatException ex)
                    {
                        throw new ImportFormatException(
                            string.Format(
                                Resource.CsvMapImporter_ImportIdentifierData_Value_for_import___0___not_in_correct_format_for_identifier_type__Int,
                                value),
                            ex);
                    }
                }

                break;
            }
            case DataType.Float:
            {
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        // The value is parsed at single precision and then widened to double, so
                        // the stored number carries float rounding.
                        double floatValue = float.Parse(value, CultureInfo.CurrentCulture);
                        await mapStorage.SaveIdentifierData(floatValue, dataKey).ConfigureAwait(false);
                    }
                    catch (FormatException ex)
                    {
                        throw new ImportFormatException(
                            string.Format(
                                Resource.CsvMapImporter_ImportIdentifierData_Value_for_import___0___not_in_correct_format_for_identifier_type__Float,
                                value),
                            ex);
                    }
                }

                break;
            }
            case DataType.String:
            {
                // String cells are saved even when empty, unlike the other types.
                await mapStorage.SaveIdentifierData(value, dataKey).ConfigureAwait(false);
                break;
            }
            case DataType.DateTime:
            {
                if (!string.IsNullOrEmpty(value))
                {
                    DateTime dateValue;
                    // The value is split on both '/' and ':'. "25/12/2023" gives three parts and
                    // becomes 25 December 2023, while "12/25/2023" hits month 25, throws
                    // ArgumentOutOfRangeException, and falls back to a culture parse.
                    var dateTimeParts = value.Split('/', ':');
                    // More than three parts means a date with a time. Missing minutes or seconds
                    // are read as zero.
                    if (dateTimeParts.Length > 3)
                    {
                        try
                        {
                            // The parts are read as day, month, year, hour, minute and second.
                            // "25/12/2023 14:30" splits into "25", "12", "2023 14" and "30"; the
                            // third part fails conversion, so the culture parse is used.
                            dateValue = new DateTime(
                                Convert.ToInt32(dateTimeParts[2], CultureInfo.CurrentCulture),
                                Convert.ToInt32(dateTimeParts[1], CultureInfo.CurrentCulture),
                                Convert.ToInt32(dateTimeParts[0], CultureInfo.CurrentCulture),
                                Convert.ToInt32(dateTimeParts[3], CultureInfo.CurrentCulture),
                                dateTimeParts.Length > 4 ? Convert.ToInt32(dateTimeParts[4], CultureInfo.CurrentCulture) : 0,
                                dateTimeParts.Length > 5 ? Convert.ToInt32(dateTimeParts[5], CultureInfo.CurrentCulture) : 0);
                        }
                        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
                        {
                            // This is a date in the default date/time for the current culture, which we know
                            // is not dd/MM/yyyy ordering, so parse as-is
                            dateValue = DateTime.Parse(value);
                        }
                    }
                    else if (dateTimeParts.Length > 2)
                    {
                        try
                        {
                            dateValue = new DateTime(
                                Convert.ToInt32(dateTimeParts[2], CultureInfo.CurrentCulture),
                                Convert.ToInt32(dateTimeParts[1], CultureInfo.CurrentCulture),
                                Convert.ToInt32(dateTimeParts[0], CultureInfo.CurrentCulture));
                        }
                        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
                        {
                            // This is a date in the default date/time for the current culture, which we know
                            // is not dd/MM/yyyy ordering, so parse as-is
                            dateValue = DateTime.Parse(value);
                        }
                    }
                    else
                    {
                        // Fewer than three parts goes straight to a current-culture parse, and a
                        // FormatException from it is not wrapped.
                        dateValue = DateTime.Parse(value);
                    }

                    await mapStorage.SaveIdentifierData(dateValue, dataKey).ConfigureAwait(false);
                }

                break;
            }
            default:
            {
                // Any data type other than the four handled here is rejected.
                throw new ArgumentOutOfRangeException();
            }
        }
    }
}
