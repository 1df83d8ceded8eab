using System.Collections;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Map;

/// <summary>
/// The Maps Data Enumerable
/// </summary>
public class MapDataEnumerable : IAsyncEnumerable<IReadOnlyList<string>>, ICollection
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly string? _subMapIdentifier;

    /// <summary>
    /// Initializes a new instance of the <see cref="MapDataEnumerable"/> class.
    /// </summary>
    /// <param name="mapAccess">The map access.</param>
    /// <param name="subMapIdentifier">The sub map identifier.</param>
    /// <param name="type">The type.</param>
    /// <param name="exportAttributes">List of attributes to export.</param>
    /// <param name="loggerFactory">The logger factory</param>
    /// <param name="includeCycleDataRows">Specifies if rows with cycle info should be outputed</param>
    /// <exception cref="ArgumentNullException">loggerFactory</exception>
    public MapDataEnumerable(IMapStorage mapAccess, SubMapIdentifier subMapIdentifier, IReadOnlyList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, ExportType type = ExportType.AllData, bool includeCycleDataRows = false)
    {
        // The identifier is kept as its string form. Initialize converts it back and uses
        // emptiness to tell whole-map exports from sub-map exports.
        _subMapIdentifier = (string)subMapIdentifier;
        _loggerFactory = loggerFactory;

        // This check runs after the field assignment but before the CreateLogger call below, which
        // would otherwise fail on null.
        ArgumentNullException.ThrowIfNull(loggerFactory);

        MapStorage = mapAccess;
        ExportAttributes = exportAttributes;
        Logger = loggerFactory.CreateLogger<MapDataEnumerable>();
        Type = type;
        IncludeCycleDataRows = includeCycleDataRows;
    }

    /// <summary>
    /// Gets the physical to display converter.
    /// </summary>
    /// <value>
    /// The display converter.
    /// </value>
    public PhysicalToDisplayConverter DisplayConverter { get; private set; }

    /// <summary>
    /// Gets the ending range.
    /// </summary>
    /// <value>
    /// The ending range.
    /// </value>
    public int EndRange { get; private set; }

    /// <summary>
    /// Gets the ending row.
    /// </summary>
    /// <value>
    /// The ending row.
    /// </value>
    public int EndRow { get; private set; }

    /// <summary>Gets the attributes to export</summary>
    /// <value>List of attributes to export</value>
    public IReadOnlyList<SpatialAttribute> ExportAttributes { get; }

    /// <summary>
    /// Gets a value indicating whether [include cycle data rows].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [include cycle data rows]; otherwise, <c>false</c>.
    /// </value>
    public bool IncludeCycleDataRows { get; }

    /// <summary>Gets the logger</summary>
    public ILogger Logger { get; }

    /// <summary>
    /// Gets the starting range.
    /// </summary>
    /// <value>
    /// The starting range.
    /// </value>
    public int StartRange { get; private set; }

    /// <summary>
    /// Gets the starting row.
    /// </summary>
    /// <value>
    /// The starting row.
    /// </value>
    public int StartRow { get; private set; }

    /// <summary>Gets the map storage</summary>
    public IMapStorage MapStorage { get; }

    /// <summary>Gets the export type</summary>
    /// <value>The export type</value>
    public ExportType Type { get; }

    /// <summary>Gets the async enumerator</summary>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The map row data enumerator</returns>
    public IAsyncEnumerator<IReadOnlyList<string>> GetAsyncEnumerator(CancellationToken cancellationToken = new())
    {
        // The cancellation token is not passed on. Each call returns a new enumerator over this
        // instance.
        return GetMapDataEnumerator();
    }

    #region ICollection

    /// <inheritdoc />
    void ICollection.CopyTo(Array array, int index)
    {
        // Only Count is supported. Synchronous enumeration, copying and synchronization members
        // all throw.
        throw new NotSupportedException();
    }

    /// <summary>Gets the count</summary>
    /// <value>The count</value>
    public int Count { get; private set; }

    /// <inheritdoc />
    bool ICollection.IsSynchronized => throw new NotSupportedException();

    /// <inheritdoc />
    object ICollection.SyncRoot => throw new NotSupportedException();

    #endregion ICollection

    #region IEnumerable

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator()
    {
        throw new NotSupportedException();
    }

    #endregion IEnumerable

    /// <summary>Initializes this instance</summary>
    protected internal virtual async Task Initialize()
    {
        // get both the current data
        MapInfo? mapInfo = await MapStorage.GetMapInfo().ConfigureAwait(false);

        SubMapInfo? subMapInfo = null;
        // A null or empty identifier means the whole map. The converter then gets a null sub-map.
        if (!string.IsNullOrEmpty(_subMapIdentifier))
        {
            subMapInfo = await MapStorage.GetSubMapInfo((SubMapIdentifier)_subMapIdentifier).ConfigureAwait(false);
        }

        DisplayConverter = new PhysicalToDisplayConverter(mapInfo, subMapInfo);

        // determine the range
        if (!string.IsNullOrEmpty(_subMapIdentifier))
        {
            // The sub-map is fetched again here rather than reusing subMapInfo. Its start and end
            // plot positions are taken as inclusive bounds.
            SubMapInfo currentSubMap = await MapStorage.GetSubMapInfo((SubMapIdentifier)_subMapIdentifier).ConfigureAwait(false);
            StartRange = currentSubMap.StartPlotPosition.Range;
            StartRow = currentSubMap.StartPlotPosition.Row;
            EndRange = currentSubMap.EndPlotPosition.Range;
            EndRow = currentSubMap.EndPlotPosition.Row;
        }
        else
        {
            // A whole-map export covers every position from 1 up to the map's depth in ranges and
            // width in rows, with both ends included.
            EndRange = mapInfo.MapSize.RangesDeep;
            EndRow = mapInfo.MapSize.RowsWide;
            StartRange = 1;
            StartRow = 1;
        }

        // Count is set only after the plot bounds above are known, because DetermineCount reads
        // StartRange, EndRange, StartRow and EndRow; until Initialize has run, Count and the
        // bounds stay at zero.
        int count = await DetermineCount().ConfigureAwait(false);
        Count = count;
    }

    private async Task<int> DetermineCount()
    {
        if (IncludeCycleDataRows)
        {
            // This path awaits storage once per position, then once per repetitive id for each
            // stored plot, so its cost grows with map area times id count.
            Logger.LogWarning("Slow export count invoked");

            int calculatedCount = 0;

            // Rows form the outer loop and ranges the inner one. The loop only counts, so the
            // order does not change the total.
            for (int row = StartRow; row <= EndRow; row++)
            {
                for (int range = StartRange; range <= EndRange; range++)
                {
                    // Every position adds one row for the plot itself, even when storage holds no
                    // plot there.
                    calculatedCount++;
                    Plot? plot = await MapStorage.GetPlot(new PlotKey(range, row)).ConfigureAwait(false);

                    if (plot == null)
                    {
                        continue;
                    }

                    // The repetitive id list does not depend on the plot, yet it is fetched again
                    // for every stored plot. This adds one storage call per position.
                    IReadOnlyList<RepetitiveId> repetitiveIds = await MapStorage.GetAllRepetitiveIds().ConfigureAwait(false);

                    foreach (RepetitiveId repetitiveId in repetitiveIds)
                    {
                        CycleCounts? counts = await MapStorage.GetCycleCounts(plot.Key, repetitiveId).ConfigureAwait(false);

                        // A plot with no cycle counts for an id adds nothing. Otherwise it adds
                        // its cycle count plus the sum of its sub-cycle counts. Cycles = 2 with
                        // sub-cycles {1, 3} adds 6.
                        calculatedCount += counts?.Cycles ?? 0;
                        calculatedCount += counts?.SubCycles.Sum(subCycleCount => subCycleCount.Value) ?? 0;
                    }
                }
            }

            Logger.LogWarning("Finished slow export count and found {Count} pieces of data", calculatedCount);

            return calculatedCount;
        }

        // Fast path: one row per plot position, bounds inclusive. Ranges 3 to 5 and rows 2 to 4
        // give 3 * 3 = 9 rows.
        return (EndRange - StartRange + 1) * (EndRow - StartRow + 1);
    }

    /// <summary>
    /// Gets the map data enumerator.
    /// </summary>
    /// <returns></returns>
    protected virtual IAsyncEnumerator<IReadOnlyList<string>> GetMapDataEnumerator()
    {
        return new MapDataEnumerator(this, _loggerFactory);
    }
}
