using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Map;
using DorneBex.DataSync;
using ELBELIA.Devices;
using System.Collections.Immutable;
using ELBELIA.Alta.Logging;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Xml.Serialization;
using ELBELIA.Alta.Storage.System;
using AsyncAwaitBestPractices;
using Destructurama.Attributed;
using ELBELIA.Alta.Cloud;
using Newtonsoft.Json;
using Serilog;
using DorneBex.Gis;
using ELBELIA.Alta.Gnss;
using Microsoft.Datasync.Client.SQLiteStore;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// Specifies the information for a request to create a new cloud project.
/// </summary>
/// <param name="MapInfo">The <see cref="Map.MapInfo"/> that describes the cloud project to create.</param>
/// <param name="ProgressNotifier">The object to use for reporting progress of creating the project.</param>
/// <param name="OnMapCreated">The function to invoke after the cloud project has been created. The function takes
/// the <see cref="IGeoMapStorage"/> of the map and the progress notifier object to inform the implementation that
/// it should report progress.</param>
public record CreateMapRequest(MapInfo MapInfo, IProgressNotifier? ProgressNotifier = null, Func<IGeoMapStorage, IProgressNotifier, Task>? OnMapCreated = null)
{
    /// <summary>
    /// Each request gets a fresh generated id unless the caller sets one, so two requests built
    /// from the same MapInfo still differ.
    /// </summary>
    public string ProjectId { get; set; } = FirebaseIDGenerator.GenerateID();
}

/// <summary>
/// Specifies the information for a request to create a new cloud project.
/// </summary>
/// <param name="MapInfo">The <see cref="Map.MapInfo"/> that describes the cloud project to create.</param>
/// <param name="ProgressNotifier">The object to use for reporting progress of creating the project.</param>
/// <param name="OnMapCreated">The function to invoke after the cloud project has been created. The function takes
/// the <see cref="IGeoMapStorage"/> of the map and the progress notifier object to inform the implementation that
/// it should report progress.</param>
public record CreateCloudMapRequest(MapInfo MapInfo, IProgressNotifier? ProgressNotifier = null, Func<IGeoMapStorage, IProgressNotifier, Task>? OnMapCreated = null) 
    : CreateMapRequest(MapInfo, ProgressNotifier, OnMapCreated);

/// <summary>
/// Data class used to hold grain gage data
/// </summary>
public class GrainGageData
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GrainGageData"/> class with the specified values
    /// </summary>
    /// <param name="weightData">Weight data from the grain gage, always in kg</param>
    /// <param name="moistureData">Moisture data from the grain gage, values are always percentage between 0 and 100</param>
    /// <param name="testWeightData">Test weight data from the grain gage, values are always converted to kg/m^3</param>
    public GrainGageData(double? weightData, double? moistureData, double? testWeightData)
    {
        WeightData = weightData;
        MoistureData = moistureData;
        TestWeightData = testWeightData;
    }

    /// <summary>
    /// Gets the moisture data, if the data is not available <see langword="null"/>
    /// </summary>
    public double? MoistureData { get; }

    /// <summary>
    /// Gets the test weight data, if the data is not available <see langword="null"/>
    /// </summary>
    public double? TestWeightData { get; }

    /// <summary>
    /// Gets the weight data, if the data is not available <see langword="null"/>
    /// </summary>
    public double? WeightData { get; }
}

public class IdentifierDataSavedEventArgs : EventArgs
{
    public IdentifierDataSavedEventArgs(IdentifierDataKey key, object value, DataType identifierType)
    {
        Value = value;
        IdentifierType = identifierType;
        DataKey = key;
    }

    public IdentifierDataKey DataKey { get; }
    public DataType IdentifierType { get; }
    public object Value { get; }
}

public class IdentifierDeletedEventArgs : AsyncEventArgs
{
    public IdentifierDeletedEventArgs(string name)
    {
        IdentifierName = name;
    }

    public string IdentifierName { get; }
}

public class IdentifierSavedEventArgs : AsyncEventArgs
{
    public IdentifierSavedEventArgs(Identifier i)
    {
        Identifier = i;
    }

    public Identifier Identifier { get; }
}

public class IdentifierValueSavedEventArgs : EventArgs
{
    public IdentifierValueSavedEventArgs(string value, IdentifierDataKey key)
    {
        Value = value;
        DataKey = key;
    }

    public IdentifierDataKey DataKey { get; }
    public string Value { get; }
}

public record CycleCounts(int Cycles, ImmutableDictionary<int, int> SubCycles);

public static class MapStorageExtensions
{
    /// <summary>
    /// True when at least one transaction is pending on this storage.
    /// </summary>
    public static bool HasPendingTransaction(this IMapStorage transactionalStorage)
    {
        return transactionalStorage.PendingTransactions > 0;
    }

    /// <summary>
    /// Transaction wrapper that converts the <c>SQLiteException</c> to a generic <c>StorageException</c>.
    /// </summary>
    /// <param name="transactionalStorage">The <c>ITransactionalStorage</c> object to perform the transaction on.</param>
    /// <param name="action">The action to perform.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async ValueTask DoInTransaction(this IMapStorage transactionalStorage, Func<CancellationToken, ValueTask> action, CancellationToken cancellationToken = default)
    {
        // SQLiteException is caught first so its SQLite message becomes the StorageException
        // message; every other failure, including cancellation, is wrapped with a generic message.
        try
        {
            await transactionalStorage.DoInTransaction(async ct =>
            {
                await action(ct);
                // Every successful run commits; an exception from the action leaves the commit
                // decision to the underlying storage and surfaces here as a StorageException.
                return TransactionCompletionBehavior.Commit;
            }, cancellationToken);
        }
        catch (SQLiteException e)
        {
            throw new StorageException(e.SqliteMessage, e);
        }
        catch (Exception e)
        {
            throw new StorageException("The storage transaction failed", e);
        }
    }

    /// <summary>
    /// Transaction wrapper that converts the <c>SQLiteException</c> to a generic <c>StorageException</c>.
    /// </summary>
    /// <param name="transactionalStorage">The <c>ITransactionalStorage</c> object to perform the transaction on.</param>
    /// <param name="action">The action to perform.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async ValueTask<T> DoInTransaction<T>(this IMapStorage transactionalStorage, Func<CancellationToken, ValueTask<T>> action, CancellationToken cancellationToken)
    {
        try
        {
            // The result is captured from inside the callback, because the underlying transaction
            // call does not return the action's value.
            var result = default(T);
            await transactionalStorage.DoInTransaction(async ct =>
            {
                result = await action(ct);
                return TransactionCompletionBehavior.Commit;
            }, cancellationToken);

            // The null-forgiving operator is used because result is always assigned when the
            // action completes without throwing.
            return result!;
        }
        catch (SQLiteException e)
        {
            throw new StorageException(e.SqliteMessage, e);
        }
        catch (Exception e)
        {
            throw new StorageException("The storage transaction failed", e);
        }
    }

    /// <summary>
    /// Transaction wrapper that converts the <c>SQLiteException</c> to a generic <c>StorageException</c>.
    /// </summary>
    /// <param name="transactionalStorage">The <c>ITransactionalStorage</c> object to perform the transaction on.</param>
    /// <param name="action">The action to perform.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async ValueTask<T> DoInTransaction<T>(this IMapStorage transactionalStorage, Func<CancellationToken, ValueTask<(T, TransactionCompletionBehavior)>> action, CancellationToken cancellationToken)
    {
        try
        {
            var result = default(T);
            // The action itself picks commit or rollback, and its value is returned either way, so
            // a caller can get a value from a rolled-back transaction.
            await transactionalStorage.DoInTransaction(async ct =>
            {
                var (value,behavior) = await action(ct);
                result = value;
                return behavior;
            }, cancellationToken);

            return result!;
        }
        catch (SQLiteException e)
        {
            throw new StorageException(e.SqliteMessage, e);
        }
        catch (Exception e)
        {
            throw new StorageException("The storage transaction failed", e);
        }
    }
}

public class SubCycleDataSavedEventArgs : AsyncEventArgs
{
    public SubCycleDataSavedEventArgs(DataPosition plot, int observer, int cycleNumber, int subCycleNumber, bool flush, SubCycleData data)
    {
        Observer = observer;
        CycleNumber = cycleNumber;
        Flush = flush;
        Plot = plot;
        SubCycleNumber = subCycleNumber;
        Data = data;
        // PlotPosition keeps only the range and row of the data position, so handlers can match
        // plots without the other position details.
        PlotPosition = new PlotPosition(Plot.Range, Plot.Row);
    }

    public int CycleNumber { get; }
    public SubCycleData Data { get; }
    public bool Flush { get; }
    public int Observer { get; }
    public DataPosition Plot { get; }
    public PlotPosition PlotPosition { get; }
    public int SubCycleNumber { get; }
}

public class PlotDataSavedEventArgs : AsyncEventArgs
{
    public PlotDataSavedEventArgs(DataPosition plot, int observer, bool overwrite, PlotData plotData)
    {
        PlotData = plotData;
        Observer = observer;
        Overwrite = overwrite;
        Plot = plot;
        // PlotPosition keeps only the range and row of the data position.
        PlotPosition = new PlotPosition(plot.Range, plot.Row);
    }

    public int Observer { get; }
    public bool Overwrite { get; }
    public DataPosition Plot { get; }
    
    public PlotData PlotData { get; }
    public PlotPosition PlotPosition { get; }
}

public class CycleDataSavedEventArgs : AsyncEventArgs
{
    public CycleDataSavedEventArgs(DataPosition plot, int observer, CycleData cycleData)
    {
        CycleData = cycleData;
        Observer = observer;
        Plot = plot;
        // PlotPosition keeps only the range and row of the data position.
        PlotPosition = new PlotPosition(plot.Range, plot.Row);
    }

    public CycleData CycleData { get; }
    public int Observer { get; }
    public DataPosition Plot { get; }

    public PlotPosition PlotPosition { get; }
}

public class MapProjectContext : MapContext
{
    public MapProjectContext(System.MapProjectIdentifier mapProjectIdentifier, MapInfo mapInfo, SubMapInfo? subMapInfo = null)
        : this(new System.SystemMapInfo(mapProjectIdentifier), mapInfo, subMapInfo) { }
    
    public MapProjectContext(System.SystemMapInfo systemMapInfo, MapInfo mapInfo, SubMapInfo? subMapInfo = null) : base(mapInfo)
    {
        Identifier = systemMapInfo.ProjectIdentifier;

        MapType = mapInfo.MapType;
        // A project counts as cloud only when its system info is the cloud subtype; the project id
        // is not consulted.
        IsCloudProject = systemMapInfo is System.SystemCloudMapInfo;

        // Unavailable only for a cloud project that is not downloaded; every local project is
        // available.
        IsAvailable = systemMapInfo is not System.SystemCloudMapInfo { IsDownloaded: false };

        // SubMapContext stays null when no sub-map is given, and the attribute keeps it out of log
        // output in that case.
        if (subMapInfo is not null)
        {
            SubMapContext = new SubMapContext(subMapInfo);
        }
    }

    /// <summary>
    /// Availability and cloud status are kept out of structured log output.
    /// </summary>
    [NotLogged]
    public bool IsAvailable { get; }

    [NotLogged]
    public bool IsCloudProject { get; }
    
    public System.MapProjectIdentifier Identifier { get; }

    [NotLoggedIfNull]
    public SubMapContext? SubMapContext { get; }
    public MapType MapType { get; }
}

public class SubMapContext : MapContext
{
    public SubMapContext(SubMapInfo subMapInfo) : base(subMapInfo)
    {
        // The sub-map identifier is built from the sub-map name, so that name must be unique
        // within the map.
        Identifier = new System.SubMapIdentifier(subMapInfo.Name);
        SubMapType = subMapInfo.SubMapType;
    }

    public System.SubMapIdentifier Identifier { get; }

    public SubMapType SubMapType { get; }
}

public class MapContext
{
    public MapContext(MapInfo mapInfo)
    {
        Name = mapInfo.Name;
        // Whole-map bounds are derived from the start position and map size; sub-map bounds are
        // read as stored.
        MapBounds = Alta.Storage.Map.MapBounds.ForMap(mapInfo);
        MapSize = mapInfo.MapSize;
        Description = mapInfo.Description;
    }
    public MapContext(SubMapInfo subMapInfo)
    {
        Name = subMapInfo.Name;
        MapBounds = Alta.Storage.Map.MapBounds.ForSubMap(subMapInfo);
        MapSize = subMapInfo.MapSize;
        Description = subMapInfo.Description;
    }

    public string Description { get; }
    public string Name { get; }
    public MapSize MapSize { get; }
    public MapBounds MapBounds { get; }
}

public record MapBounds(PlotPosition StartPosition, PlotPosition EndPosition)
{
    public static MapBounds ForSubMap(SubMapInfo subMapInfo)
    {
        return new MapBounds(subMapInfo.StartPlotPosition, subMapInfo.EndPlotPosition);
    }
    
    public static MapBounds ForMap(MapInfo mapInfo)
    {
        // The end position is the last plot: the start plus the map size in ranges and rows, less one. With a start at
        // range 1, row 1 and a size of 10 ranges by 4 rows, the end is range 10, row 4.
        return new MapBounds(mapInfo.StartPlotPosition, new PlotPosition(
            mapInfo.StartPlotPosition.Range + mapInfo.MapSize.RangesDeep - 1, 
            mapInfo.StartPlotPosition.Row + mapInfo.MapSize.RowsWide - 1));
    }

    /// <summary>
    /// These fields are set once from the positional values when the record is constructed, as
    /// shortcuts to the range and row numbers.
    /// </summary>
    public int StartRange = StartPosition.Range;
    public int EndRange = EndPosition.Range;
    public int StartRow = StartPosition.Row;
    public int EndRow = EndPosition.Row;
}
