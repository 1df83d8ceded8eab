using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text;

using DotNext;

using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;

using DorneBex.Core.IO;
using DorneBex.Core.Units;
using DorneBex.Data;
using DorneBex.Data.SQLite;
using DorneBex.DataSync;
using DorneBex.Gis.Geometry;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using SQLite;

#nullable enable
namespace ELBELIA.Alta.Storage.Map.SQLite;

/// <summary>
/// Serves both the map storage and the map setting store over a single file. Each instance keeps
/// its own in-memory caches of descriptor types and custom trait names, and those caches only learn
/// of writes made through the same instance.
/// </summary>
public class SQLiteMapDatabase : IGeoMapStorage, IMapSettingStore
{
    #region Fields

    /// <summary>
    /// Keys in the KeyValue table for the current collection state. ClearCollectionInfo removes the
    /// mode, moisture curve and template keys, but leaves the two sequence counters in place.
    /// </summary>
    private const string CurrentCollectionModeKey = "CI_CurrentCollectionMode";
    private const string CurrentHarvestSequenceNumberKey = "CI_CurrentHarvestSequenceNumber";
    private const string CurrentMoistureCurveNameKey = "CI_CurrentMoistureCurveName";
    private const string CurrentNoteTakingSequenceNumberKey = "CI_CurrentNoteTakingSequenceNumber";
    private const string CurrentTemplateNameKey = "CI_CurrentTemplateName";

    /// <summary>
    /// Setting keys for map-layout data. ABLines holds a JSON array and ABLine a single JSON
    /// object; TryGetABLines and HasABLines look at ABLines first.
    /// </summary>
    public const string ABLine = nameof(ABLine);
    public const string ABLines = nameof(ABLines);
    public const double DefaultAlleyLengthMeters = 0.4572;
    public const bool DefaultHasStackedPlots = false;
    public const int DefaultPlotsPerStack = 1;
    public const double DefaultPlotWidthMeters = 1.524;
    public const int DefaultRowsPerPlot = 2;
    /// <summary>
    /// Used together with DefaultHasStackedPlots and DefaultPlotsPerStack whenever no stacked-plot
    /// setting is stored, or the stored text is empty.
    /// </summary>
    public const double DefaultStackAlleyLength = 0.9144;
    public const string DrivenTracksKey = "DrivenTracks";
    public const string FieldLayoutFolderName = "FieldLayout";
    public const string HarvestCaptureAbLineFlag = "HarvestCaptureAbLine";
    public const string OriginalA = "OriginalA";
    public const string OriginalB = "OriginalB";
    public const string PlotDimensionsKey = "PlotDimensions";
    public const string RowsPerPlot = "RowsPerPlot";
    public const string StackedPlotsKey = "StackedPlots";

    // Maps generally only ever have a single row in the MapInfo table so we use a single ID value of 1.
    public const int SingleRowId = 1;

    /// <summary>
    /// Guards _connection and IsDisposed. It is held only while the connection is read, created or
    /// swapped, not while SQL runs.
    /// </summary>
    private readonly object _connectionGate = new();

    /// <summary>
    /// Maps a descriptor name to its data type and is filled by GetDescriptorType. The key is the
    /// name alone, so the type cached first for a name is returned for later lookups of either
    /// descriptor kind. No save or delete method here removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, DataType> _descriptorTypeMap = new();
    /// <summary>
    /// The three grain gage descriptor names that HasAllGrainGageData and HasAnyGrainGageData test
    /// as a set.
    /// </summary>
    private readonly List<string> _ggDescriptors = new() { PlotDataDescriptor.Weight, PlotDataDescriptor.Moisture, PlotDataDescriptor.TestWeight };
    private readonly ILogger _logger;
    private readonly string _path;
    private readonly SavepointHelper _savepointHelper;

    /// <summary>
    /// A single resolver shared by SaveDrivenTracks. Newtonsoft caches contracts per resolver
    /// instance, so reusing it avoids rebuilding the Point2D contract on each save.
    /// </summary>
    private static TrackContractResolver _trackContractResolverInstance = new();

    /// <summary>
    /// Opened lazily by GetLockedConnection and used only by SavepointTransaction. It is a separate
    /// connection object from the pooled one that GetAsyncConnection returns, though both point at
    /// the same file.
    /// </summary>
    private SQLiteConnectionWithLock? _connection;
    /// <summary>
    /// Names of keyboard-entered traits. GetAllCustomTraitDescriptors fills it on first use, and
    /// InvalidateTraits resets it to null after SaveTrait or DeleteTrait so the next call queries
    /// again.
    /// </summary>
    private IList<string>? _customTraitDescriptors;

    #endregion

    #region Constructors

    /// <summary>
    /// Only records the path and builds helpers; no file is opened until the first query, so a bad
    /// path shows up on first use. A null, empty or whitespace path throws ArgumentNullException.
    /// </summary>
    public SQLiteMapDatabase(string? path, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentNullException(nameof(path));

        _path = path;

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        var file = new FilePath(path);

        // The identifier name is the file name without its extension; for example, a path ending
        // in "Trial7.db3" gives "Trial7".
        MapProjectIdentifier = new MapProjectIdentifier(file.NameWithoutExtension, path);

        // Each time the helper starts a transaction, this factory opens a new
        // SavepointTransaction, which places a savepoint on the held _connection.
        _savepointHelper = new SavepointHelper(async () => await SavepointTransaction.Create(this).ConfigureAwait(false), logger);
    }

    #endregion

    #region Events

    /// <summary>
    /// Every event below is invoked only after its database write has been awaited, so a write that
    /// throws never raises its event.
    /// </summary>
    public event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>>? IdentifierDataChanged;

    public event EventHandler<IdentifierDeletedEventArgs>? IdentifierDeleted;

    public event EventHandler<IdentifierSavedEventArgs>? IdentifierSaved;

    public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>>? TraitDataChanged;

    public event EventHandler<TraitDeletedEventArgs>? TraitDeleted;

    public event EventHandler<TraitSavedEventArgs>? TraitSaved;

    public event EventHandler<QuickNoteChangedEventArgs>? QuickNoteChanged;

    public event EventHandler<SequenceNumberChangedEventArgs>? SequenceNumberChanged;

    public event EventHandler<PlotDeletedEventArgs>? PlotDeleted;

    public event EventHandler<PlotSavedEventArgs>? PlotSaved;

    public event EventHandler<MapInfoUpdatedEventArgs>? MapInfoUpdated;

    public event EventHandler<TemplateChangedEventArgs>? TemplateChanged;

    public event EventHandler? Disposed;

    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    #endregion

    /// <summary>
    /// Removes the three current-collection keys directly, so no SettingChanged event is raised for
    /// them.
    /// </summary>
    public async Task ClearCollectionInfo()
    {
        await ClearKeyValue(CurrentCollectionModeKey).ConfigureAwait(false);
        await ClearKeyValue(CurrentMoistureCurveNameKey).ConfigureAwait(false);
        await ClearKeyValue(CurrentTemplateNameKey).ConfigureAwait(false);
    }

    /// <summary>
    /// Set to true only inside Dispose(bool), under _connectionGate. Close leaves it false, so the
    /// instance can be reused after Close.
    /// </summary>
    public bool IsDisposed { get; private set; }

    public MapProjectIdentifier MapProjectIdentifier { get; }

    #region Map Data

    /// <summary>
    /// Adapts the caller's callback for the savepoint helper. Returning Commit becomes true and the
    /// savepoint is released; any other behavior becomes false and it is rolled back. The
    /// cancellation token reaches both the helper and the callback.
    /// </summary>
    public ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action,
        CancellationToken cancellationToken)
    {
        return _savepointHelper.DoInTransaction(async t => (await action(t).ConfigureAwait(false) == TransactionCompletionBehavior.Commit), cancellationToken);
    }

    /// <summary>
    /// Deletes the descriptor row by its name as primary key. PlotData rows stored under that name
    /// are left untouched.
    /// </summary>
    public async Task DeleteIdentifier(string identifierName)
    {
        await Delete<PlotDataDescriptor>(identifierName).ConfigureAwait(false);
        await IdentifierDeleted.InvokeAsync(this, new IdentifierDeletedEventArgs(identifierName)).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears only the base value of the identifier: the row with no repetitive id and cycle 0.
    /// </summary>
    public async Task DeleteIdentifierData(IdentifierDataKey identifierDataKey)
    {
        var plotId = InternalPlot.GetId(identifierDataKey.PlotKey);

        await DeletePlotData(plotId, identifierDataKey.IdentifierName).ConfigureAwait(false);

        await IdentifierDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<IdentifierDataKey>(identifierDataKey)).ConfigureAwait(false);

    }

    /// <summary>
    /// Deletes only the Plot row. PlotData and QuickNote rows keyed by the same plot id are not
    /// removed here.
    /// </summary>
    public async Task DeletePlot(PlotKey plotKey)
    {
        await Delete<InternalPlot>(InternalPlot.GetId(plotKey)).ConfigureAwait(false);
        await PlotDeleted.InvokeAsync(this, new PlotDeletedEventArgs(plotKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// Quick notes are keyed by plot id alone, so the repetitive id only travels in the event,
    /// which reports an empty note text.
    /// </summary>
    public async Task DeleteQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotId = InternalPlot.GetId(plotKey);

        await Delete<QuickNote>(plotId).ConfigureAwait(false);
        await QuickNoteChanged.InvokeAsync(this, new QuickNoteChangedEventArgs(plotKey, String.Empty, repetitiveId)).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same removal as ClearKeyValue, then raises SettingChanged. Deleting a key that does
    /// not exist still raises the event.
    /// </summary>
    public async Task DeleteSetting(string name)
    {
        if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        await ClearKeyValue(name).ConfigureAwait(false);
        await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
    }

    /// <summary>
    /// A None identifier or a null value counts as nothing to delete, and the returned task is
    /// already complete.
    /// </summary>
    public Task DeleteSubMapInfo(SubMapIdentifier name)
    {
        if ((name.Value == null) || name.IsNone)
            return Task.CompletedTask;

        return Delete<InternalSubMapInfo>(name.Value);
    }

    /// <summary>
    /// Reads the template before deleting it so the event can carry it. If no template existed,
    /// both deletes still run but no event is raised.
    /// </summary>
    public async Task DeleteTemplate(string templateName)
    {
        var deletedTemplate = await GetTemplate(templateName).ConfigureAwait(false);

        await DoInTransaction(connection =>
        {
            // deleting TTLs must be achieved via raw SQL because there are no primary keys in the TTL table...
            connection.Execute("DELETE FROM TraitTemplateLink WHERE TemplateName=?", templateName);

            // The template row is removed in the same savepoint as its links, so if either
            // statement throws, both are undone.
            _ = connection.Delete<InternalTemplate>(templateName);

            return Task.CompletedTask;
        }).ConfigureAwait(false);

        if (deletedTemplate != null)
            await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(deletedTemplate, deletedTemplate)).ConfigureAwait(false);
    }

    /// <summary>
    /// Also clears the custom-trait name cache, so HasCustomTraitData stops counting the removed
    /// trait. The descriptor-type cache keeps its entry.
    /// </summary>
    public async Task DeleteTrait(string traitName)
    {
        await Delete<PlotDataDescriptor>(traitName).ConfigureAwait(false);

        InvalidateTraits();

        await TraitDeleted.InvokeAsync(this, new TraitDeletedEventArgs(traitName)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the cycle-0 row; when the key carries a repetitive id, DeletePlotData matches it on
    /// its date only.
    /// </summary>
    public async Task DeletePlotData(TraitDataKey traitDataKey)
    {
        var plotId = InternalPlot.GetId(traitDataKey.PlotKey);

        await DeletePlotData(plotId, traitDataKey.TraitName, traitDataKey.RepetitiveId).ConfigureAwait(false);

        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(traitDataKey)).ConfigureAwait(false);
    }

    #endregion

    #region Map Data Get/Set

    /// <summary>
    /// Disposed is raised after the connection is closed and the pool reset. It sits outside the
    /// guard in Dispose(bool), so it fires again on a repeated Dispose call.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);

        Disposed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the keys of plots whose text identifier matches, using SQLite NOCASE, which folds
    /// ASCII letters only. For example, the filter "ab" with Contains binds "%ab%" and matches
    /// "LAB-1", while IsExactly binds "ab" with "=". An empty filter with Contains is rejected, and
    /// a null filter with IsExactly compares against the empty string.
    /// </summary>
    public async Task<IReadOnlyList<PlotKey>> FindPlotsByStringIdentifier(string identifierName, string filterValue, StringFilterComparison comparison)
    {
        if (String.IsNullOrEmpty(identifierName))
            throw new ArgumentNullException(nameof(identifierName));

        if (String.IsNullOrEmpty(filterValue) && comparison == StringFilterComparison.Contains)
            throw new InvalidOperationException("The value cannot be null when using a contains comparison.");

        var descriptorType = await GetDescriptorType(identifierName, PlotDataDescriptor.IdentifierType)
                .ConfigureAwait(false);

        // Only text identifiers can be filtered by string. An identifier with no descriptor row
        // also passes, because its type falls back to String.
        if (descriptorType != DataType.String)
            throw new StorageException("The data type does not match the specified identifier.");

        var asyncConnection = GetAsyncConnection();

        // Only the operator text is spliced into the SQL; the filter value itself is bound as a
        // parameter.
        string comparisonClause = comparison switch
        {
            StringFilterComparison.IsExactly => "= ?",
            StringFilterComparison.Contains => "LIKE ?",
            _ => throw new ArgumentOutOfRangeException(nameof(comparison)),
        };

        var filterArgument = comparison == StringFilterComparison.Contains ? $"%{filterValue}%" : (filterValue ?? string.Empty);

        var sql =
            $"SELECT Plot.Id AS Result FROM PlotData LEFT OUTER JOIN Plot ON PlotData.PlotId = Plot.Id WHERE PlotData.DescriptorName = ? AND PlotData.StringData {comparisonClause} COLLATE NOCASE";

        // Each plot id returned is turned back into a range/row key by InternalPlot.GetPlotKey.
        var intResults = await asyncConnection.QueryAsync<IntResult>(sql, identifierName, filterArgument).ConfigureAwait(false);

        return intResults.Select(r => InternalPlot.GetPlotKey(r.Result)).ToImmutableList();
    }

    /// <summary>
    /// Reads only base values, with no repetitive id and cycle 0. A descriptor with no row stays
    /// null in the result; if several rows match one descriptor, the last one read wins.
    /// </summary>
    public async Task<GrainGageData> GetAllGrainGageData(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        var plotData = await GetAll<PlotData>(pd => pd.PlotId == plotId && (pd.DescriptorName == PlotDataDescriptor.Weight || pd.DescriptorName == PlotDataDescriptor.Moisture || pd.DescriptorName == PlotDataDescriptor.TestWeight) && pd.RepId == null && pd.Cycle == 0).ConfigureAwait(false);

        double? weight = null;
        double? moisture = null;
        double? testWeight = null;

        foreach (var pd in plotData)
        {
            if (PlotDataDescriptor.Weight.Equals(pd.DescriptorName))
                weight = pd.DecimalData;
            else if (PlotDataDescriptor.TestWeight.Equals(pd.DescriptorName))
                testWeight = pd.DecimalData;
            else if (PlotDataDescriptor.Moisture.Equals(pd.DescriptorName))
                moisture = pd.DecimalData;
        }

        return new GrainGageData(weight, moisture, testWeight);
    }

    public async Task<IReadOnlyList<Identifier>> GetAllIdentifiers()
    {
        // Sorted by SortOrder ascending. In SQLite ascending order, descriptors with a null
        // SortOrder come first.
        var identifierData = await GetAllOrderedAscending<PlotDataDescriptor, int?>(d => d.Type == PlotDataDescriptor.IdentifierType, d => d.SortOrder)
            .ConfigureAwait(false);

        return identifierData.Select(d => d.ToIdentifier()).ToList();
    }

    public async Task<IReadOnlyList<SubMapInfo>> GetAllSubMapInfo()
    {
        var maps = await GetAll<InternalSubMapInfo>().ConfigureAwait(false);

        return maps.Select(l => l.ToSubMapInfo()).ToList();
    }

    public async Task<IReadOnlyList<Template>> GetAllTemplates()
    {
        var internalTemplates = await GetAll<InternalTemplate>().ConfigureAwait(false);

        // Builds each template with BuildTemplate, which costs one query per template plus one per
        // device trait.
        return await internalTemplates.ToAsyncEnumerable().SelectAwait(async t => await BuildTemplate(t).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Trait>> GetAllTraits()
    {
        var traitDescriptors = await GetAll<PlotDataDescriptor>(d => d.Type == PlotDataDescriptor.TraitType).ConfigureAwait(false);

        return traitDescriptors.Select(d => d.ToTrait()).ToList();
    }

    public async Task<CollectionMode?> GetCurrentCollectionMode()
    {
        // A missing or empty key gives null. Stored text that is neither a member name nor a
        // number of CollectionMode makes Enum.Parse throw.
        var collectionMode = await TryGetKeyValue(CurrentCollectionModeKey, s => Enum.Parse<CollectionMode>(s)).ConfigureAwait(false);
        return collectionMode.OrNull();
    }

    public async Task<string?> GetCurrentMoistureCurveName()
    {
        var moistureCurveName = await TryGetKeyValue(CurrentMoistureCurveNameKey, KeyValueStubs.StringOut).ConfigureAwait(false);
        // Returns the empty string rather than null when no curve name is stored.
        return moistureCurveName.ValueOrDefault ?? string.Empty;
    }

    public async Task<Template?> GetCurrentTemplate()
    {
        var templateName = await TryGetKeyValue(CurrentTemplateNameKey, KeyValueStubs.StringOut).ConfigureAwait(false);

        // If a name is stored but its template row has since been deleted, GetTemplate returns
        // null.
        if (templateName.HasValue)
            return await GetTemplate(templateName.Value!).ConfigureAwait(false);

        return null;
    }

    /// <summary>
    /// Top-level cycles use numbers below 1000, and sub-cycles are packed as cycle*1000+sub. The
    /// first query finds the highest top-level cycle. Then, for each cycle, it takes the highest id
    /// in the open range (cycle*1000, (cycle+1)*1000) and subtracts cycle*1000 to get the sub-cycle
    /// count. For example, rows with cycles 0, 1, 2 and 2003 give 2 cycles, none for cycle 1 and 3
    /// for cycle 2.
    /// </summary>
    public async Task<CycleCounts> GetCycleCounts(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotId = InternalPlot.GetId(plotKey);

        int? cycles;

        if (repetitiveId.IsNone)
            cycles = await GetScalar<int?>("SELECT MAX(CYCLE) FROM PlotData WHERE PlotId = ? AND CYCLE < 1000 AND RepId IS NULL", plotId).ConfigureAwait(false);
        else
            cycles = await GetScalar<int?>("SELECT MAX(CYCLE) FROM PlotData WHERE PlotId = ? AND CYCLE < 1000 AND RepId = ?", plotId, repetitiveId.Value).ConfigureAwait(false);

        // A plot with no cycle rows, or only cycle-0 rows, reports zero cycles and no sub-cycles.
        if (cycles is null or <= 0)
            return new CycleCounts(0, ImmutableDictionary<int, int>.Empty);

        var subCyclesBuilder = ImmutableDictionary.CreateBuilder<int, int>();

        for (var cycle = 1; cycle <= cycles; cycle++)
        {
            var rangeMin = cycle * 1000;
            var rangeMax = (cycle + 1) * 1000;

            int? count;

            if (repetitiveId.IsNone)
                count = await GetScalar<int?>("SELECT MAX(CYCLE) FROM PlotData WHERE PlotId = ? AND CYCLE > ? AND CYCLE < ? AND RepId IS NULL", plotId, rangeMin, rangeMax).ConfigureAwait(false);
            else
                count = await GetScalar<int?>("SELECT MAX(CYCLE) FROM PlotData WHERE PlotId = ? AND CYCLE > ? AND CYCLE < ? AND RepId = ?", plotId, rangeMin, rangeMax, repetitiveId.Value).ConfigureAwait(false);

            if (count != null)
            {
                // Turns the packed id back into a sub-cycle number. A cycle enters the dictionary
                // only when that number is positive.
                count -= rangeMin;

                if (count > 0)
                    subCyclesBuilder.Add(cycle, count.Value);
            }
        }

        return new CycleCounts(cycles.Value, subCyclesBuilder.ToImmutable());
    }

    public async Task<TraitData?> GetCycleData(TraitDataKey traitDataKey, int cycle)
    {
        var plotId = InternalPlot.GetId(traitDataKey.PlotKey);

        // RepId is compared with the exact value of RepetitiveId.Value; no date trimming happens
        // on this path.
        var plotData =
            await Get<PlotData>(pd => pd.PlotId == plotId && pd.Cycle == cycle && pd.DescriptorName == traitDataKey.TraitName && pd.RepId == traitDataKey.RepetitiveId.Value)
                .ConfigureAwait(false);

        return plotData != null ? await GetTraitData(plotData).ConfigureAwait(false) : null;
    }

    public async Task<Identifier?> GetIdentifier(string identifierName)
    {
        // The type filter stops a trait with the same name from being returned as an identifier.
        var identifier = await GetOrNull<PlotDataDescriptor>(d => d.Name == identifierName && d.Type == PlotDataDescriptor.IdentifierType).ConfigureAwait(false);
        return identifier?.ToIdentifier();
    }

    public async Task<IdentifierData?> GetIdentifierData(IdentifierDataKey identifierDataKey)
    {
        // The type lookup comes first so the stored value is read back in the descriptor's data
        // type; an unknown identifier reads as String.
        var descriptorType = await GetDescriptorType(identifierDataKey.IdentifierName, PlotDataDescriptor.IdentifierType)
            .ConfigureAwait(false);

        return await GetIdentifierData(identifierDataKey, descriptorType).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<IdentifierData>> GetIdentifierDataForPlot(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // Returns every cycle-0 row of the plot, including trait rows, each typed through the
        // identifier descriptor lookup.
        var plotData = await GetAll<PlotData>(pd => pd.PlotId == plotId && pd.Cycle == 0).ConfigureAwait(false);

        return await plotData.ToAsyncEnumerable().SelectAwait(async i => await GetIdentifierData(i).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<int> GetLastSequenceNumber(NavigationOrder navigationOrder)
    {
        var key = navigationOrder switch
        {
            NavigationOrder.NoteTaking => CurrentNoteTakingSequenceNumberKey,
            NavigationOrder.Harvest => CurrentHarvestSequenceNumberKey,
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        };

        // Reads the running counter that SetSequenceNumber advances; it is 0 before any number has
        // been handed out.
        var sequenceNumber = await TryGetKeyValue(key, KeyValueStubs.IntOut).ConfigureAwait(false);

        return sequenceNumber.Or(0);
    }

    public async Task<MapInfo> GetMapInfo()
    {
        var asyncConnection = GetAsyncConnection();

        // sqlite-net's GetAsync by primary key throws when the row is missing, so a file without
        // its map-info row fails here rather than returning null.
        var mapInfo = await asyncConnection.GetAsync<InternalMapInfo>(SingleRowId).ConfigureAwait(false);

        return mapInfo.ToMapInfo();
    }

    public async Task<double?> GetMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // Reads the moisture value for the given repetitive id; the result is null when there is
        // no row or the row has no decimal value.
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.Moisture, repetitiveId, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    public async Task<int?> GetObserverForPlot(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // The observer is stored on the plot row itself, so the repetitive id has no effect on the
        // result.
        var plot = await GetOrNull<InternalPlot>(ip => ip.Id == plotId).ConfigureAwait(false);

        return plot?.Observer;
    }

    public async Task<Plot?> GetPlot(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        var plot = await GetOrNull<InternalPlot>(p => p.Id == plotId).ConfigureAwait(false);

        return (plot != null) ? plot.ToPlot() : null;
    }

    public async Task<Plot?> GetPlot(int sequenceNumber, NavigationOrder navigationOrder)
    {
        // Finds the plot by its note-taking or harvest position and takes the first match if
        // several plots share the number.
        var plot = (navigationOrder switch
        {
            NavigationOrder.NoteTaking => await GetOrNull<InternalPlot>(ip => ip.NoteTakingSequenceNumber == sequenceNumber).ConfigureAwait(false),
            NavigationOrder.Harvest => await GetOrNull<InternalPlot>(ip => ip.HarvestSequenceNumber == sequenceNumber).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        });

        return (plot != null) ? plot.ToPlot() : null;
    }

    public async Task<PlotKey?> GetPlotKey(int sequenceNumber, NavigationOrder navigationOrder)
    {
        // Loads only the Range and Row columns into RangeRowResult instead of the whole plot row.
        var plotLocation = (navigationOrder switch
        {
            NavigationOrder.NoteTaking => await QueryFirstOrDefault<RangeRowResult>("SELECT Range, Row FROM Plot WHERE NoteTakingSequenceNumber = ?", sequenceNumber).ConfigureAwait(false),
            NavigationOrder.Harvest => await QueryFirstOrDefault<RangeRowResult>("SELECT Range, Row FROM Plot WHERE HarvestSequenceNumber = ?", sequenceNumber).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        });

        return (plotLocation != null) ? new PlotKey(plotLocation.Range, plotLocation.Row) : null;
    }

    public async Task<IReadOnlyList<PlotKey>> GetPlotsInSequenceOrder(NavigationOrder navigationOrder)
    {
        var asyncConnection = GetAsyncConnection();

        // Plots whose number is null or 0 are left out; 0 means no position has been assigned.
        var result = await(navigationOrder switch
        {
            NavigationOrder.NoteTaking => asyncConnection.QueryAsync<IntResult>("SELECT Id AS Result FROM Plot WHERE NoteTakingSequenceNumber NOT NULL AND NoteTakingSequenceNumber != 0 ORDER BY NoteTakingSequenceNumber ASC"),
            NavigationOrder.Harvest => asyncConnection.QueryAsync<IntResult>("SELECT Id AS Result FROM Plot WHERE HarvestSequenceNumber NOT NULL AND HarvestSequenceNumber != 0 ORDER BY HarvestSequenceNumber ASC"),
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        }).ConfigureAwait(false);

        return result.Select(r => InternalPlot.GetPlotKey(r.Result)).ToList();
    }

    public Task<string?> GetQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // Repetitive ID ignored while transitioning to v3.  Working with yields phase work list.  Ignore all day/session aspect
        // for quick notes.
        return GetQuickNote(plotKey);
    }

    public async Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string repetitiveTraitName, bool includeToday)
    {
        var asyncConnection = GetAsyncConnection();

        // Returns the distinct non-null RepIds recorded for that trait, in ascending order.
        var ids = await asyncConnection.QueryAsync<DateTimeResult>("SELECT DISTINCT RepId as Value FROM PlotData WHERE DescriptorName = ? AND RepId IS NOT NULL ORDER BY RepId ASC", repetitiveTraitName).ConfigureAwait(false);

        var repIds = ids.Select(r => (RepetitiveId)r.Value).ToList();

        // When includeToday is set and today is missing, today goes first, ahead of the ascending
        // ids read from the table.
        if (includeToday && !repIds.Contains(RepetitiveId.Today))
            repIds.Insert(0, RepetitiveId.Today);
            return repIds;
    }

    public async Task<IReadOnlyList<RepetitiveId>> GetAllRepetitiveIds()
    {
        var asyncConnection = GetAsyncConnection();

        var ids = await asyncConnection.QueryAsync<DateTimeResult>("SELECT DISTINCT RepId as Value FROM PlotData ORDER BY RepId ASC").ConfigureAwait(false);

        // Rows with a NULL RepId read back as the default DateTime and become RepetitiveId.None.
        // Distinct then merges repeats that appear after this conversion.
        return ids.Select(r => r.Value == default ? RepetitiveId.None : (RepetitiveId)r.Value).Distinct().ToList();
    }

    public async Task<RepetitiveId> GetLatestRepetitiveId(PlotKey plotKey)
    {
        var asyncConnection = GetAsyncConnection();

        var plotId = InternalPlot.GetId(plotKey);
        // MAX returns one row even when nothing matches; its NULL reads as the default DateTime,
        // which the next lines turn into None.
        var ids = await asyncConnection.QueryAsync<DateTimeResult>("SELECT MAX(RepId) as Value FROM PlotData WHERE PlotId = ? AND RepId IS NOT NULL", plotId)
            .ConfigureAwait(false);

        var value = ids.FirstOrDefault()?.Value;
        var repId = value is null || value.Value == default ? null : (RepetitiveId?)value;

        return repId ?? RepetitiveId.None;
    }

    public Task<int?> GetLatestSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder)
    {
        // Both overloads forward to the plot-only lookup, so the repetitive id plays no part.
        return GetSequenceNumber(plotKey, navigationOrder);
    }

    public Task<int?> GetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId)
    {
        return GetSequenceNumber(plotKey, navigationOrder);
    }

    public async Task<IReadOnlyList<int>> GetLatestSequenceNumbersForSubMap(SubMapInfo subMapInfo, NavigationOrder navigationOrder)
    {
        var asyncConnection = GetAsyncConnection();

        // The column name comes only from this switch; the range and row bounds are bound as
        // parameters.
        string sequenceFieldName = navigationOrder switch
        {
            NavigationOrder.NoteTaking => "NoteTakingSequenceNumber",
            NavigationOrder.Harvest => "HarvestSequenceNumber",
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        };

        // Returns the numbered positions inside the sub-map's rectangle, bounds included. For
        // example, start (2,1) and end (4,3) covers ranges 2 to 4 and rows 1 to 3, in ascending
        // sequence order.
        var results = await asyncConnection.QueryAsync<IntResult>($"SELECT {sequenceFieldName} as Result FROM Plot WHERE {sequenceFieldName} IS NOT NULL AND {sequenceFieldName} > 0 AND Range >= ? AND Row >= ? AND Range <= ? AND Row <= ? ORDER BY {sequenceFieldName} ASC", subMapInfo.StartPlotPosition.Range, subMapInfo.StartPlotPosition.Row, subMapInfo.EndPlotPosition.Range, subMapInfo.EndPlotPosition.Row).ConfigureAwait(false);

        return results.Select(r => r.Result).ToList();
    }

    /// <summary>
    /// A missing or empty stored value returns default without calling the converter, and a
    /// converter that returns null also gives default. A null converter or an empty name throws.
    /// </summary>
    public async Task<T?> GetSetting<T>(string name, Func<string, T?> converter)
    {
        if (converter == null)
            throw new ArgumentNullException(nameof(converter));

        if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        var keyValue = await TryGetKeyValue(name, converter).ConfigureAwait(false);

        return keyValue.ValueOrDefault;
    }

    /// <summary>
    /// Same rules as the synchronous overload, but the converter is awaited.
    /// </summary>
    public async Task<T?> GetSetting<T>(string name, Func<string, Task<T?>> converter)
    {
        if (converter == null)
            throw new ArgumentNullException(nameof(converter));

        if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        var keyValue = await TryGetKeyValue(name, converter).ConfigureAwait(false);

        return keyValue.ValueOrDefault;
    }

    public async Task<SubMapInfo?> GetSubMapInfo(SubMapIdentifier subMapName)
    {
        // Matches on the identifier's Value and returns null when no sub-map has that name.
        var subMapInfo = await GetOrNull<InternalSubMapInfo>(mi => mi.Name == subMapName.Value).ConfigureAwait(false);

        return subMapInfo?.ToSubMapInfo();
    }

    public async Task<Template?> GetTemplate(string templateName)
    {
        // Returns null when no template has the name; otherwise BuildTemplate fills in its traits.
        var it = await GetOrNull<InternalTemplate>(it => it.Name == templateName).ConfigureAwait(false);
        if (it is null)
            return null;

        return await BuildTemplate(it).ConfigureAwait(false);
    }

    public async Task<double?> GetTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.TestWeight, repetitiveId, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    public async Task<Trait?> GetTrait(string traitName)
    {
        var trait = await GetOrNull<PlotDataDescriptor>(d => d.Name == traitName && d.Type == PlotDataDescriptor.TraitType).ConfigureAwait(false);

        return trait?.ToTrait();
    }

    public async Task<TraitData?> GetPlotData(TraitDataKey traitDataKey)
    {
        // Reads the base value at cycle 0 and converts it using the trait's data type; an unknown
        // trait reads as String.
        var descriptorType = await GetDescriptorType(traitDataKey.TraitName, PlotDataDescriptor.TraitType)
            .ConfigureAwait(false);

        return await GetTraitData(traitDataKey, descriptorType).ConfigureAwait(false);
    }

    public Task<TraitData?> GetSubCycleData(TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        // Packs the ids and passes them through GetTraitData(TraitDataKey, int). For example,
        // cycle 2 with sub-cycle 5 reads id 2005, while a sub-cycle of 0 reads cycle 2 itself.
        return GetTraitData(traitDataKey, GetSubCycleCycleId(cycleNumber, subCycleNumber));
    }

    public async Task<IReadOnlyList<TraitData>> GetTraitDataForPlot(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // Returns every cycle-0 row of the plot, including identifier rows, each typed through the
        // trait descriptor lookup.
        var plotDatas = await GetAll<PlotData>(pd => pd.PlotId == plotId && pd.Cycle == 0).ConfigureAwait(false);

        return await plotDatas.ToAsyncEnumerable().SelectAwait(async p => await GetTraitData(p).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<double?> GetWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.Weight, repetitiveId, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    public async Task<IReadOnlyDictionary<int, TraitData>> GetCycleDataForPlot(TraitDataKey traitDataKey)
    {
        var plotId = InternalPlot.GetId(traitDataKey.PlotKey);
        // Returns all non-zero cycle ids, so packed sub-cycle ids of 1000 and above appear next to
        // plain cycles.
        var pd = await GetAll<PlotData>(pd => pd.PlotId == plotId && pd.Cycle != null && pd.Cycle != 0 && pd.DescriptorName == traitDataKey.TraitName && pd.RepId == traitDataKey.RepetitiveId.Value)
            .ConfigureAwait(false);
        var returnVal = new Dictionary<int, TraitData>();
        foreach (var plotData in pd)
        {
            if (!plotData.Cycle.HasValue)
                continue;
            // Keeps only the first row found for each cycle id, so later duplicates are ignored.
            if (returnVal.ContainsKey(plotData.Cycle.Value))
                continue;
            var traitData = await GetTraitData(plotData).ConfigureAwait(false);
            returnVal[plotData.Cycle.Value] = traitData;
        }
        return returnVal;
    }

    public async Task<IReadOnlyList<TraitData>> GetCycleDataForPlot(PlotKey plotKey, int cycle)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // Returns every descriptor's row at one exact cycle id, across all repetitive ids.
        var plotDatas = await GetAll<PlotData>(pd => pd.PlotId == plotId && pd.Cycle == cycle).ConfigureAwait(false);

        return await plotDatas.ToAsyncEnumerable().SelectAwait(async t => await GetTraitData(t).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<int?> GetFlushCount(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);
        // Reads the FlushCycles column from the plot row; the result is null when the plot does
        // not exist.
        var plot = await GetOrNull<InternalPlot>(ip => ip.Id == plotId).ConfigureAwait(false);

        return plot?.FlushCycles;
    }

    public async Task<double?> GetMoistureData(PlotKey plotKey)
    {
        // The overloads without a repetitive id build their key from the plot and descriptor only,
        // so they use the key type's default repetitive id.
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.Moisture, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    public async Task<int?> GetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder)
    {
        var plotId = InternalPlot.GetId(plotKey);

        var plot = await GetOrNull<InternalPlot>(ip => ip.Id == plotId).ConfigureAwait(false);

        // A missing plot returns null before the switch, so an unsupported order throws only for
        // plots that exist.
        if (plot == null)
            return null;

        return navigationOrder switch
        {
            NavigationOrder.NoteTaking => plot.NoteTakingSequenceNumber,
            NavigationOrder.Harvest => plot.HarvestSequenceNumber,
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder)),
        };
    }

    public async Task<double?> GetTestWeightData(PlotKey plotKey)
    {
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.TestWeight, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    public Task<TraitData?> GetTraitData(TraitDataKey traitDataKey, int cycle)
    {
        // Cycles of zero or less are clamped to 0; for example, -1 reads the base value.
        if (cycle <= 0)
            cycle = 0;

        return GetCycleData(traitDataKey, cycle);
    }

    public async Task<IReadOnlyList<TraitData>> GetUnExportedTraitData()
    {
        // Returns rows never marked by MarkTraitDataAsExported. Only base values (cycle null or 0)
        // are included, not cycles or sub-cycles.
        var plotDatas = await GetAll<PlotData>(pd => (pd.Exported == null || pd.Exported == false) && (pd.Cycle == null || pd.Cycle == 0)).ConfigureAwait(false);

        return await plotDatas.ToAsyncEnumerable().SelectAwait(async p => await GetTraitData(p).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TraitData>> GetUnExportedTraitDataForPlot(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        var plotDatas = await GetAll<PlotData>(pd => pd.PlotId == plotId && (pd.Exported == null || pd.Exported == false) && (pd.Cycle == null || pd.Cycle == 0)).ConfigureAwait(false);

        return await plotDatas.ToAsyncEnumerable().SelectAwait(async p => await GetTraitData(p).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);
    }

    public async Task<double?> GetWeightData(PlotKey plotKey)
    {
        var traitData = await GetPlotData(new TraitDataKey(PlotDataDescriptor.Weight, plotKey)).ConfigureAwait(false);

        return traitData?.DecimalValue ?? null;
    }

    /// <summary>
    /// True only when all three grain gage values have a base row. For example, with weight and
    /// moisture present but test weight missing, the count is 2 rather than 3, so the result is
    /// false.
    /// </summary>
    public Task<bool> HasAllGrainGageData(PlotKey plotKey)
    {
        return HasDataForAllDescriptors(plotKey, _ggDescriptors);
    }

    public Task<bool> HasAllGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasDataForAllDescriptors(plotKey, _ggDescriptors, repetitiveId);
    }

    public async Task<bool> HasAnyData(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // Counts rows for every descriptor, repetitive id and cycle of the plot.
        var result = await GetScalar<int>("SELECT COUNT(*) FROM PlotData WHERE PlotId = ?", plotId).ConfigureAwait(false);

        return result > 0;
    }

    public Task<bool> HasAnyGrainGageData(PlotKey plotKey)
    {
        return HasDataForAnyDescriptors(plotKey, _ggDescriptors);
    }

    public Task<bool> HasAnyGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasDataForAnyDescriptors(plotKey, _ggDescriptors, repetitiveId);
    }

    public async Task<bool> HasCustomTraitData(PlotKey plotKey)
    {
        // Custom traits are the keyboard-entered ones; their names come from the cached list, not
        // a fresh query.
        var traitNames = await GetAllCustomTraitDescriptors().ConfigureAwait(false);

        return await HasDataForAnyDescriptors(plotKey, traitNames).ConfigureAwait(false);
    }

    public async Task<bool> HasCustomTraitData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var traitNames = await GetAllCustomTraitDescriptors().ConfigureAwait(false);

        return await HasDataForAnyDescriptors(plotKey, traitNames, repetitiveId).ConfigureAwait(false);
    }

    public Task<bool> HasDataForAllTraits(PlotKey plotKey, params string[] traits)
    {
        return HasDataForAllDescriptors(plotKey, traits);
    }

    public Task<bool> HasDataForAllTraits(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        return HasDataForAllDescriptors(plotKey, traits, repetitiveId);
    }

    public Task<bool> HasDataForAnyTrait(PlotKey plotKey, params string[] traits)
    {
        return HasDataForAnyDescriptors(plotKey, traits);
    }

    public Task<bool> HasDataForAnyTrait(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        return HasDataForAnyDescriptors(plotKey, traits, repetitiveId);
    }

    public async Task<bool> HasDataForTraitsOtherThan(PlotKey plotKey, params string[] traits)
    {
        // True when the plot has any base row whose descriptor is not in the list. For example,
        // with Weight excluded and rows for Weight and one note trait, the count is 1.
        var count = await GetExclusiveDescriptorDataCount(plotKey, traits).ConfigureAwait(false);
        return count > 0;
    }

    public async Task<bool> HasDataForTraitsOtherThan(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        var count = await GetExclusiveDescriptorDataCount(plotKey, traits, repetitiveId).ConfigureAwait(false);
        return count > 0;
    }

    public Task<bool> HasMoistureData(PlotKey plotKey)
    {
        return HasPlotData(plotKey, PlotDataDescriptor.Moisture);
    }

    public Task<bool> HasMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasPlotData(plotKey, PlotDataDescriptor.Moisture, repetitiveId);
    }

    public async Task<bool> HasQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // One note per plot id, so the repetitive id is not used. When the EXISTS fails, SELECT
        // returns no row and ExecuteScalar yields 0.
        var result = await
            GetScalar<int>("SELECT 1 WHERE EXISTS(Select 1 FROM QuickNote WHERE Id = ?)", InternalPlot.GetId(plotKey))
                .ConfigureAwait(false);

        return result == 1;
    }

    public async Task<bool> HasSetting(string name)
    {
        // Returns 1 only when the key exists. Because SetKeyValue deletes a key instead of storing
        // an empty value, an existing key always has text.
        var result = await
            GetScalar<int>("SELECT 1 WHERE EXISTS(SELECT 1 FROM KeyValue WHERE Key = ?)", name).ConfigureAwait(false);

        return result == 1;
    }

    public Task<bool> HasTestWeightData(PlotKey plotKey)
    {
        return HasPlotData(plotKey, PlotDataDescriptor.TestWeight);
    }

    public Task<bool> HasTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasPlotData(plotKey, PlotDataDescriptor.TestWeight, repetitiveId);
    }

    public async Task<bool> HasWeightData(PlotKey plotKey)
    {
        return await HasPlotData(plotKey, PlotDataDescriptor.Weight).ConfigureAwait(false);
    }

    public Task<bool> HasWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasPlotData(plotKey, PlotDataDescriptor.Weight, repetitiveId);
    }

    public Task Open()
    {
        // Opening amounts to reading the map-info row, so a file without that row fails here.
        return GetMapInfo();
    }

    public async Task MarkTraitDataAsExported(TraitDataKey traitDataKey)
    {
        var asyncConnection = GetAsyncConnection();
        var plotId = InternalPlot.GetId(traitDataKey.PlotKey);

        // Marks only the cycle-0 row; with a repetitive id, RepId must equal RepetitiveId.Value
        // exactly.
        if (traitDataKey.RepetitiveId.IsNone)
            await asyncConnection.ExecuteAsync("UPDATE PlotData SET Exported = 1 WHERE PlotId = ? AND DescriptorName = ? AND RepId IS NULL AND Cycle = ?", plotId, traitDataKey.TraitName, 0).ConfigureAwait(false);
        else
            await asyncConnection.ExecuteAsync("UPDATE PlotData SET Exported = 1 WHERE PlotId = ? AND DescriptorName = ? AND RepId = ? AND Cycle = ?", plotId, traitDataKey.TraitName, traitDataKey.RepetitiveId.Value, 0).ConfigureAwait(false);
    }

    public Task SaveCycleData(string value, TraitDataKey traitDataKey, int cycle)
    {
        // The cycle overloads write to the given cycle id; SaveSubCycleData calls them with packed
        // ids.
        return SetTraitData(traitDataKey, pd => pd.StringData = value, cycle);
    }

    public Task SaveCycleData(DateTime value, TraitDataKey traitDataKey, int cycle)
    {
        return SetTraitData(traitDataKey, pd => pd.DateTimeData = value, cycle);
    }

    public Task SaveCycleData(double value, TraitDataKey traitDataKey, int cycle)
    {
        return SetTraitData(traitDataKey, pd => pd.DecimalData = value, cycle);
    }

    public Task SaveCycleData(int value, TraitDataKey traitDataKey, int cycle)
    {
        return SetTraitData(traitDataKey, pd => pd.NumericData = value, cycle);
    }

    public async Task SaveCycleData(PlotKey plotKey, int cycleNumber, IEnumerable<TraitData> bulkCycleData)
    {
        // Saves each item one after another through an extension method, with no transaction
        // opened here around the batch.
        foreach (var traitData in bulkCycleData)
            await this.SaveCycleTraitData(_logger, traitData, cycleNumber).ConfigureAwait(false);
    }

    public async Task SaveIdentifier(Identifier identifier)
    {
        // Upserts the descriptor by its name. The descriptor-type cache is not refreshed, so a
        // changed data type is not seen for a name that is already cached.
        var descriptor = PlotDataDescriptor.FromIdentifier(identifier);

        await Upsert(descriptor).ConfigureAwait(false);
        await IdentifierSaved.InvokeAsync(this, new IdentifierSavedEventArgs(identifier)).ConfigureAwait(false);
    }

    public Task SaveIdentifierData(string value, IdentifierDataKey identifierDataKey)
    {
        // Each typed overload sets a single value column on the base identifier row.
        return SetIdentifierData(identifierDataKey, pd => pd.StringData = value);
    }

    public Task SaveIdentifierData(DateTime value, IdentifierDataKey identifierDataKey)
    {
        return SetIdentifierData(identifierDataKey, pd => pd.DateTimeData = value);
    }

    public Task SaveIdentifierData(double value, IdentifierDataKey identifierDataKey)
    {
        return SetIdentifierData(identifierDataKey, pd => pd.DecimalData = value);
    }

    public Task SaveIdentifierData(int value, IdentifierDataKey identifierDataKey)
    {
        return SetIdentifierData(identifierDataKey, pd => pd.NumericData = value);
    }

    public Task SaveIdentifierData(string identifierName, Dictionary<PlotKey, string> values, Action progressHandler)
    {
        // Runs all saves inside one savepoint and calls progressHandler after each pair. An
        // exception from any save rolls the whole batch back to that savepoint.
        return
            DoInTransaction(async _ =>
            {
                foreach (var pair in values)
                {
                    await SetIdentifierData(new IdentifierDataKey(identifierName, pair.Key),
                        pd => pd.StringData = pair.Value).ConfigureAwait(false);

                    progressHandler();
                }
            });
    }

    public Task SaveMoistureData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.Moisture, repetitiveId, plotKey));
    }

    public Task SaveMoistureData(double value, PlotKey plotKey)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.Moisture, plotKey));
    }

    public Task SaveSubCycleData(string value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        // For example, cycle 3 with sub-cycle 7 writes id 3007, while a sub-cycle of 0 or less
        // writes cycle 3 itself.
        var subCycleId = GetSubCycleCycleId(cycleNumber, subCycleNumber);

        return SaveCycleData(value, traitDataKey, subCycleId);
    }

    public Task SaveSubCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var subCycleId = GetSubCycleCycleId(cycleNumber, subCycleNumber);

        return SaveCycleData(value, traitDataKey, subCycleId);
    }

    public Task SaveSubCycleData(double value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var subCycleId = GetSubCycleCycleId(cycleNumber, subCycleNumber);

        return SaveCycleData(value, traitDataKey, subCycleId);
    }

    public Task SaveSubCycleData(int value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var subCycleId = GetSubCycleCycleId(cycleNumber, subCycleNumber);

        return SaveCycleData(value, traitDataKey, subCycleId);
    }

    public async Task SavePlot(Plot plot)
    {
        // Updates the plot by its id, or inserts it when no row changed, then raises PlotSaved.
        await Upsert(InternalPlot.FromPlot(plot)).ConfigureAwait(false);
        await PlotSaved.InvokeAsync(this, new PlotSavedEventArgs(plot)).ConfigureAwait(false);
    }

    public async Task SavePlotData(PlotKey plotKey, IEnumerable<TraitData> bulkPlotData)
    {
        // Passes the logger to an extension overload that saves the bulk values.
        await this.SavePlotData(_logger, plotKey, bulkPlotData).ConfigureAwait(false);
    }

    public Task SavePlotData(string value, TraitDataKey traitDataKey)
    {
        // Writes the cycle-0 value; SetTraitData creates the plot row first if it is missing.
        return SetTraitData(traitDataKey, pd => pd.StringData = value);
    }

    public Task SavePlotData(DateTime value, TraitDataKey traitDataKey)
    {
        return SetTraitData(traitDataKey, pd => pd.DateTimeData = value);
    }

    public Task SavePlotData(double value, TraitDataKey traitDataKey)
    {
        return SetTraitData(traitDataKey, pd => pd.DecimalData = value);
    }

    public Task SavePlotData(int value, TraitDataKey traitDataKey)
    {
        return SetTraitData(traitDataKey, pd => pd.NumericData = value);
    }

    public async Task SavePlots(IEnumerable<Plot> plots, Action progressHandler)
    {
        // One savepoint covers the whole batch. Existing plots are updated and missing ones
        // inserted, and progressHandler is called only for plots that were inserted.
        await
            DoInTransaction(connection =>
            {
                foreach (var plot in plots)
                {
                    var internalPlot = InternalPlot.FromPlot(plot);

                    if (connection.Update(internalPlot) == 0)
                    {
                        connection.Insert(internalPlot);
                        progressHandler();
                    }
                }

                return Task.CompletedTask;
            }).ConfigureAwait(false);
    }

    public async Task SaveQuickNote(string note, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotId = InternalPlot.GetId(plotKey);

        // Keyed by plot id, so a new note replaces the previous one no matter which repetitive id
        // is passed.
        var plotNote = new QuickNote { Id = plotId, Note = note };

        await Upsert(plotNote).ConfigureAwait(false);
        await QuickNoteChanged.InvokeAsync(this, new QuickNoteChangedEventArgs(plotKey, note, repetitiveId)).ConfigureAwait(false);
    }

    public async Task SaveSetting(string name, string value)
    {
        if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        // A null or empty value removes the key instead of storing it; SettingChanged is raised in
        // both cases.
        await SetKeyValue(name, value).ConfigureAwait(false);
        await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
    }

    public Task SaveSubMapInfo(SubMapInfo subMapInfo)
    {
        // Upserts the sub-map by its key; no event is raised.
        return Upsert(InternalSubMapInfo.FromSubMapInfo(subMapInfo));
    }

    public async Task SaveTemplate(Template template)
    {
        // Reads the previous template before overwriting it so the event can carry both the old
        // and the new version.
        var previousTemplate = await GetTemplate(template.Name).ConfigureAwait(false);

        // Everything below runs in one savepoint. The old links are deleted first, so templates
        // are rewritten rather than merged, and the template row is updated, or inserted when no
        // row changed.
        await DoInTransaction(c =>
        {
            c.Execute("DELETE FROM TraitTemplateLink WHERE TemplateName = ?", template.Name);

            var internalTemplate = InternalTemplate.FromTemplate(template);
            if (c.Update(internalTemplate) == 0)
                c.Insert(internalTemplate);

            // Adds a link for each device trait and for each of its dependencies; these keep the
            // default SortOrder.
            var traits = new List<TraitTemplateLink>();
            foreach (var trait in template.DataSourcesAndDependencies)
            {
                traits.Add(new TraitTemplateLink { TemplateName = template.Name, TraitName = trait.Key.Name });
                traits.AddRange(trait.Value.Select(dependency =>
                    new TraitTemplateLink { TemplateName = template.Name, TraitName = dependency.Name }));
            }

            // Keyboard traits get SortOrder 1, 2, 3 and so on in list order, which BuildTemplate
            // later uses to order them.
            var sortOrder = 1;
            foreach (var trait in template.CustomTraits)
            {
                traits.Add(new TraitTemplateLink { TemplateName = template.Name, TraitName = trait.Name, SortOrder = sortOrder });
                sortOrder++;
            }

            // Passing true asks sqlite-net to run the batch in its own transaction, which it opens
            // as a savepoint inside the current one.
            c.InsertAll(traits.Distinct(), true);

            // Dependency pairs come from the same map of device traits; they are stored apart from
            // the links and are not deleted when the template is rewritten.
            var dependencies = new List<TraitDependency>();
            foreach (var traitEntry in template.DataSourcesAndDependencies)
                dependencies.AddRange(traitEntry.Value.Select(dependency =>
                    new TraitDependency { TraitName = traitEntry.Key.Name, DependencyTraitName = dependency.Name }));

            // Each pair is checked before it is inserted, so saving the same template again does
            // not duplicate dependency rows.
            foreach (var link in dependencies)
            {
                var existingLink = c.Table<TraitDependency>().Where(td =>
                    td.DependencyTraitName == link.DependencyTraitName && td.TraitName == link.TraitName).FirstOrDefault();

                if (existingLink == null)
                    c.Insert(link);
            }

            return Task.CompletedTask;
        }).ConfigureAwait(false);

        await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(template, previousTemplate)).ConfigureAwait(false);
    }

    public Task SaveTestWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.TestWeight, repetitiveId, plotKey));
    }

    public Task SaveTestWeightData(double value, PlotKey plotKey)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.TestWeight, plotKey));
    }

    public async Task SaveTrait(Trait trait)
    {
        var descriptor = PlotDataDescriptor.FromTrait(trait);

        await Upsert(descriptor).ConfigureAwait(false);

        // Clears the custom-trait name cache so a new or changed keyboard trait is picked up by
        // HasCustomTraitData.
        InvalidateTraits();

        await TraitSaved.InvokeAsync(this, new TraitSavedEventArgs(trait)).ConfigureAwait(false);
    }

    public Task SaveWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.Weight, repetitiveId, plotKey));
    }

    public Task SaveWeightData(double value, PlotKey plotKey)
    {
        return SavePlotData(value, new TraitDataKey(PlotDataDescriptor.Weight, plotKey));
    }

    public Task SetCurrentCollectionMode(CollectionMode? collectionMode)
    {
        // A null mode becomes the empty string, which SetKeyValue turns into a delete. The lambda
        // ignores its parameter and reads collectionMode directly.
        return this.SetKeyValue(CurrentCollectionModeKey, collectionMode, m => collectionMode?.ToString() ?? string.Empty);
    }

    public Task SetCurrentMoistureCurveName(string moistureCurveName)
    {
        return SetKeyValue(CurrentMoistureCurveNameKey, moistureCurveName);
    }

    public Task SetCurrentTemplateName(string templateName)
    {
        return SetKeyValue(CurrentTemplateNameKey, templateName);
    }

    public async Task SetObserverForPlot(PlotKey plotKey, int observer, RepetitiveId repetitiveId)
    {
        var plotId = InternalPlot.GetId(plotKey);
        var existingPlot = await GetOrNull<InternalPlot>(p => p.Id == plotId).ConfigureAwait(false);

        // Only the observer column changes on an existing plot. The repetitive id is not used on
        // either path.
        if (existingPlot == null)
        {
            // No plot exists so insert a new one with the specified observer (repetitive ID is not important).
            var plot = new InternalPlot(plotKey.PlotRange, plotKey.PlotRow)
            {
                Status = PlotStatus.Active,
                Observer = observer,
            };

            await Insert(plot).ConfigureAwait(false);
        }
        else
        {
            var asyncConnection = GetAsyncConnection();
            await asyncConnection.ExecuteAsync("UPDATE Plot SET Observer = ? WHERE Id = ?", observer, plotId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gives the plot the next number in the chosen order. It makes sure the plot row exists, then
    /// in one savepoint reads the counter, adds one, and writes the result to the plot and back to
    /// the counter. For example, a counter of 41 gives the plot 42, stores 42 and returns 42. Every
    /// call advances the counter, even for a plot that already had a number.
    /// </summary>
    public async Task<int> SetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId)
    {
        if (plotKey == null)
            throw new ArgumentNullException(nameof(plotKey));

        var plotId = InternalPlot.GetId(plotKey);

        var existingPlot = await GetOrNull<InternalPlot>(p => p.Id == plotId).ConfigureAwait(false);

        if (existingPlot == null)
        {
            var plot = new InternalPlot(plotKey.PlotRange, plotKey.PlotRow)
            {
                Status = PlotStatus.Active,
            };

            await Insert(plot).ConfigureAwait(false);
        }

        //  Repetitive ID ignored till we divine how it's supposed to work with SF logic.
        var newSequence = 0;

        await DoInTransaction(connection =>
        {
            // Any order other than Harvest reads the note-taking key. An unsupported order then
            // throws in the switch below, which rolls the savepoint back.
            var key = navigationOrder == NavigationOrder.Harvest ? CurrentHarvestSequenceNumberKey : CurrentNoteTakingSequenceNumberKey;
            var sequenceNumber = TryGetKeyValue(connection, key, KeyValueStubs.IntOut).Or(0);
            newSequence = sequenceNumber + 1;

            switch (navigationOrder)
            {
                case NavigationOrder.NoteTaking:
                    connection.Execute("UPDATE Plot SET NoteTakingSequenceNumber = ? WHERE Id = ?", newSequence, plotId);
                    SetKeyValue(connection, CurrentNoteTakingSequenceNumberKey, KeyValueStubs.IntIn(newSequence));
                    break;

                case NavigationOrder.Harvest:
                    connection.Execute("UPDATE Plot SET HarvestSequenceNumber = ? WHERE Id = ?", newSequence, plotId);
                    SetKeyValue(connection, CurrentHarvestSequenceNumberKey, KeyValueStubs.IntIn(newSequence));
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(navigationOrder));
            }

            return Task.CompletedTask;
        }).ConfigureAwait(false);

        // Raised only after the savepoint has been released successfully.
        await SequenceNumberChanged.InvokeAsync(this, new SequenceNumberChangedEventArgs(plotKey, navigationOrder)).ConfigureAwait(false);

        return newSequence;
    }

    public async Task UpdateMapInfo(MapInfo mapInfo)
    {
        // The row id is whatever InternalMapInfo.FromMapInfo assigns; the upsert replaces that row
        // or inserts it.
        var imapInfo = InternalMapInfo.FromMapInfo(mapInfo);

        await Upsert(imapInfo).ConfigureAwait(false);
        await MapInfoUpdated.InvokeAsync(this, new MapInfoUpdatedEventArgs(mapInfo)).ConfigureAwait(false);
    }

    #endregion

    #region Yields
    public async Task<IReadOnlyList<ExecutedNavigationData>> GetExecutedNavigations()
    {
        var navigationDataList = await ReservedNavigation.GetExecutedNavigations(this, _logger).ConfigureAwait(false);

        // A null list from the helper becomes an empty one, so callers never see null.
        return navigationDataList ?? [];
    }

    public Task AddOrUpdateExecutedNavigations(ExecutedNavigationData executedNavigationData)
    {
        // The helper receives this instance and does the storage through it.
        return ReservedNavigation.AddOrUpdateExecutedNavigations(this, executedNavigationData, _logger);
    }

    #endregion

    /// <summary>
    /// Reports how many savepoint transactions the helper currently has open.
    /// </summary>
    public int PendingTransactions => _savepointHelper.PendingTransactions;

    public void DeleteLicense()
    {
        // Nothing to do.
    }

    /// <param name="plotKey">PlotKey we are using to extract cycle data.</param>
    /// <returns>Dictionary of cycles mapping to a read only list of trait data.</returns>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<TraitData>>> GetCycleDataForPlot(PlotKey plotKey)
    {
        // Groups every non-zero cycle row of the plot by its cycle id, packed sub-cycles included,
        // across all descriptors and repetitive ids. Rows keep the order the query returned them
        // in within each list.
        var plotId = InternalPlot.GetId(plotKey);
        var pd = await GetAll<PlotData>(pd => pd.PlotId == plotId && pd.Cycle != null && pd.Cycle != 0)
            .ConfigureAwait(false);
        var returnVal = new Dictionary<int, IList<TraitData>>();
        foreach (var plotData in pd)
        {
            if (!plotData.Cycle.HasValue)
                continue;
            if (!returnVal.ContainsKey(plotData.Cycle.Value))
                returnVal.Add(plotData.Cycle.Value, new List<TraitData>());
            var data = returnVal[plotData.Cycle.Value];

            var traitData = await GetTraitData(plotData).ConfigureAwait(false);
            data.Add(traitData);
        }
        return returnVal.ToDictionary(p => p.Key, p => (IReadOnlyList<TraitData>)p.Value)
            .AsReadOnly();
    }

    public async Task<string?> GetQuickNote(PlotKey plotKey)
    {
        var plotId = InternalPlot.GetId(plotKey);

        var note = await GetOrNull<QuickNote>(qn => qn.Id == plotId).ConfigureAwait(false);

        // Returns the empty string rather than null when the plot has no note.
        return note != null ? note.Note : string.Empty;
    }

    public static async Task<SQLiteMapDatabase> Create(string path, ILoggerFactory loggerFactory)
    {
        // The logger is named after the file name; Create then makes any missing tables, and the
        // instance is returned ready for use.
        var db = new SQLiteMapDatabase(path, GetStorageLogger(new MapProjectIdentifier(Path.GetFileNameWithoutExtension(path), path), loggerFactory));
        await db.Create().ConfigureAwait(false);
        return db;
    }

    /// <summary>
    /// Writes one placeholder per name. For example, three names give "(?,?,?)" and no names give
    /// "()". Callers must bind the names in the same order, after their fixed arguments.
    /// </summary>
    private static string BuildInclusiveParameterList(IEnumerable<string?> descriptorNames)
    {
        var builder = new StringBuilder();

        builder.Append("(");

        var first = true;
        foreach (var _ in descriptorNames)
        {
            if (!first)
            {
                builder.Append(",?");
            }
            else
            {
                builder.Append("?");
                first = false;
            }
        }

        builder.Append(")");

        return builder.ToString();
    }

    public void Close()
    {
        // Closes only the held savepoint connection and leaves IsDisposed false, so the next
        // GetLockedConnection opens a new one. Pooled async connections are not touched.
        lock (_connectionGate)
        {
            _connection?.Dispose();
            _connection = null;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_connectionGate)
            {
                // The check runs under the lock, so a second call does nothing and returns before
                // the pool reset.
                if (IsDisposed)
                    return;

                if (_connection != null)
                {
                    _connection.Dispose();
                    _connection = null;
                }

                IsDisposed = true;
            }

            // ResetConnectionPool is static and takes no path, so it is not limited to this file's
            // pooled connection.
            ResetConnectionPool();
        }
    }

    /// <summary>
    /// Adjust the repId to filter for plot data based on the date portion only (ignore hours/min/sec).
    /// </summary>
    private DateTime AdjustRepId(DateTime repId)
    {
        // For example, 14:30 on a given day becomes 00:00 of that same day; the delete, count and
        // has-data queries compare RepId against this midnight value.
        return repId.Date;
    }

    private async Task<Template?> BuildTemplate(InternalTemplate internalTemplate)
    {
        // Loads every descriptor linked to the template, ordered by link SortOrder, and sorts them
        // into the template's two collections.
        var template = internalTemplate.ToTemplate();

        var asyncConnection = GetAsyncConnection();
        var links = await asyncConnection.QueryAsync<PlotDataDescriptor>(
                "Select * FROM PlotDataDescriptor LEFT OUTER JOIN TraitTemplateLink ON TraitTemplateLink.TraitName=PlotDataDescriptor.Name WHERE TraitTemplateLink.TemplateName = ? ORDER BY TraitTemplateLink.SortOrder ASC;",
                internalTemplate.Name)
            .ConfigureAwait(false);

        // add the device traits and their dependencies...
        foreach (var deviceTrait in links.Where(t => t.DataSource == TraitDataSource.Device))
        {
            // Runs one dependency query per device trait. Dependencies that are not also linked to
            // this template are dropped by Find and NotNull.
            var dependencies = await GetDependencyTraitNames(deviceTrait.Name).ConfigureAwait(false);

            var traitDependencies =
                dependencies
                    .Select(dependency => links.Find(t => t.Name == dependency))
                    .NotNull()
                    .Cast<PlotDataDescriptor>()
                    .ToList();

            template.DataSourcesAndDependencies.Add(deviceTrait.ToTrait(),
                traitDependencies.Select(d => d.ToTrait()).ToList());
        }

        // Add visible custom traits...
        foreach (var trait in links.Where(t =>
                     t.DataSource == TraitDataSource.Keyboard && t.Hidden is false))
            template.CustomTraits.Add(trait.ToTrait());

        // Descriptors from other data sources, and keyboard traits whose Hidden value is not
        // exactly false, are left out of the result.
        return template;
    }

    private async Task ClearKeyValue(string key)
    {
        var asyncConnection = GetAsyncConnection();
        // Deletes by primary key; deleting a key that does not exist just affects no rows.
        await asyncConnection.DeleteAsync<KeyValue>(key).ConfigureAwait(false);
    }

    private async Task Create()
    {
        var asyncConnection = GetAsyncConnection();
        var tables = new[] { typeof(InternalMapInfo), typeof(InternalTemplate), typeof(PlotDataDescriptor), typeof(TraitTemplateLink), typeof(PlotDataDescriptor), typeof(KeyValue), typeof(TraitDependency), typeof(InternalPlot), typeof(PlotData), typeof(QuickNote), typeof(InternalSubMapInfo) };
        // sqlite-net creates each mapped table that does not exist and adds missing columns to
        // existing ones, so this also runs against files that already hold data.
        await asyncConnection.CreateTablesAsync(CreateFlags.None, tables).ConfigureAwait(false);
    }

    private async Task Delete<T>(object pk)
    {
        var asyncConnection = GetAsyncConnection();
        // pk is the primary key value for table T, such as a name or a plot id.
        await asyncConnection.DeleteAsync<T>(pk).ConfigureAwait(false);
    }

    private async Task DeletePlotData(int plotId, string descriptorName, DateTime? repId = null, int cycle = 0)
    {
        var asyncConnection = GetAsyncConnection();

        // With no repetitive id this targets the NULL RepId row; otherwise the id is trimmed to
        // its date before matching. The cycle defaults to 0, the base value.
        if (repId is null)
            await asyncConnection.ExecuteAsync("DELETE FROM PlotData WHERE PlotId = ? AND DescriptorName = ? AND RepId IS NULL AND Cycle = ?", plotId, descriptorName, cycle).ConfigureAwait(false);
        else
            await asyncConnection.ExecuteAsync("DELETE FROM PlotData WHERE PlotId = ? AND DescriptorName = ? AND RepId = ? AND Cycle = ?", plotId, descriptorName, AdjustRepId(repId.Value), cycle).ConfigureAwait(false);
    }

    /// <summary>
    /// The action receives the pooled locked connection for synchronous calls. The lock is held for
    /// the whole action, across any awaits, until the method returns.
    /// </summary>
    private async Task DoInTransaction(Func<SQLiteConnection, Task> action)
    // This transaction handler tracks multiple transactions being nested and only commits the final one but can rollback any one of them.
    {
        var asyncConnection = GetAsyncConnection();
        var lockedConnection = asyncConnection.GetConnection();
        using var _ = lockedConnection.Lock();

        // On success the savepoint is released, which folds its changes into any enclosing
        // transaction.
        var savePoint = lockedConnection.SaveTransactionPoint();
        try
        {
            await action(lockedConnection).ConfigureAwait(false);
            lockedConnection.Release(savePoint);
        }
        catch
        {
            // Any exception from the action rolls back to this savepoint, releases it and is
            // rethrown to the caller.
            lockedConnection.RollbackTo(savePoint);
            lockedConnection.Execute("RELEASE " + savePoint);
            throw;
        }
    }

    private async Task<T?> Get<T>(Expression<Func<T, bool>> predicate)
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        // Returns the first matching row, or null when nothing matches.
        return await asyncConnection.Table<T>().Where(predicate).FirstOrDefaultAsync().ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<T>> GetAll<T>()
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        // Loads the whole table into memory.
        return await asyncConnection.Table<T>().ToListAsync().ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<T>> GetAll<T>(Expression<Func<T, bool>> predicate)
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        return await asyncConnection.Table<T>().Where(predicate).ToListAsync().ConfigureAwait(false);
    }

    private async Task<IEnumerable<string>> GetAllCustomTraitDescriptors()
    {
        // The ??= assignment queries only while the cache is null; later calls reuse the list
        // until InvalidateTraits clears it.
        _customTraitDescriptors ??= (await GetAllTraits().ConfigureAwait(false)).Where(t => t.DataSource == TraitDataSource.Keyboard).Select(t => t.Name).ToList();

        return _customTraitDescriptors;
    }

    private async Task<int> GetAllInclusiveDescriptorDataCount(PlotKey plotKey, IEnumerable<string?> descriptorNames, DateTime? repId = null, int cycle = 0)
    {
        // Names are materialized once, so the placeholder count and the bound values come from the
        // same sequence.
        var names = descriptorNames as string?[] ?? descriptorNames.ToArray();

        var descriptorParamString = BuildInclusiveParameterList(names);

        var plotId = InternalPlot.GetId(plotKey);
        int result;

        if (repId is null)
        {
            // Arguments must follow the placeholder order: plot id, then repetitive id when
            // present, then cycle, then the names.
            var args = new object[] { plotId, cycle }.Concat(names.Cast<object>()).ToArray();
            result = await GetScalar<int>("SELECT COUNT(*) FROM PlotData WHERE PlotId = ? AND RepId IS NULL AND Cycle = ? AND DescriptorName IN " +
                                          descriptorParamString + ";", args).ConfigureAwait(false);
        }
        else
        {
            var adjustedRepId = AdjustRepId(repId.Value);
            var args = new object[] { plotId, adjustedRepId, cycle }.Concat(names).ToArray();
            result = await GetScalar<int>("SELECT COUNT(*) FROM PlotData WHERE PlotId = ? AND RepId = ? AND Cycle = ? AND DescriptorName IN " +
                                          descriptorParamString + ";", args).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<IReadOnlyList<T>> GetAllOrderedAscending<T, TValue>(Expression<Func<T, bool>> predicate, Expression<Func<T, TValue>> order)
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        var result =
            await asyncConnection.Table<T>().Where(predicate).OrderBy(order).ToListAsync().ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Returns 1 when at least one matching row exists; otherwise SELECT yields no row and the
    /// scalar is 0.
    /// </summary>
    private async Task<int> GetAnyInclusiveDescriptorDataCount(PlotKey plotKey, IEnumerable<string?> descriptorNames, DateTime? repId = null, int cycle = 0)
    {
        var names = descriptorNames as string?[] ?? descriptorNames.ToArray();

        var descriptorParamString = BuildInclusiveParameterList(names);

        var plotId = InternalPlot.GetId(plotKey);
        int result;

        if (repId is null)
        {
            var args = new object[] { plotId, cycle }.Concat(names.Cast<object>()).ToArray();
            result = await GetScalar<int>("SELECT 1 WHERE EXISTS (SELECT Id FROM PlotData WHERE PlotId = ? AND RepId IS NULL AND Cycle = ? AND DescriptorName IN " +
                                          descriptorParamString + ");", args).ConfigureAwait(false);
        }
        else
        {
            var adjustedRepId = AdjustRepId(repId.Value);
            var args = new object[] { plotId, adjustedRepId, cycle }.Concat(names).ToArray();
            result = await GetScalar<int>("SELECT 1 WHERE EXISTS(SELECT Id FROM PlotData WHERE PlotId = ? AND RepId = ? AND Cycle = ? AND DescriptorName IN " +
                                          descriptorParamString + ");", args).ConfigureAwait(false);
        }

        return result;
    }

    private SQLiteAsyncConnection GetAsyncConnection()
    {
        // A new wrapper on each call. The second argument turns off storing DateTime as ticks, so
        // dates such as RepId are stored as text. sqlite-net shares the underlying connection for
        // the path through its pool.
        return new SQLiteAsyncConnection(_path, false);
    }

    private async Task<IEnumerable<string>> GetDependencyTraitNames(string name)
    {
        // Returns the names of the traits the given trait depends on, taken from TraitDependency
        // rows.
        var dependencies = await GetAll<TraitDependency>(t => t.TraitName == name).ConfigureAwait(false);

        return dependencies.Select(t => t.DependencyTraitName);
    }

    private async Task<DataType> GetDescriptorType(string? descriptorName, int type)
    {
        // A cache hit returns without a query and ignores the type argument. A null name makes
        // ConcurrentDictionary throw ArgumentNullException.
        if (_descriptorTypeMap.TryGetValue(descriptorName,
                out var value))
            return value;

        var descriptor = await GetOrNull<PlotDataDescriptor>(d => d.Name == descriptorName && d.Type == type).ConfigureAwait(false);

        // An unknown descriptor is reported as String and is not cached, so it is looked up again
        // once it gets saved.
        if (descriptor is null)
            return DataType.String;

        // The cache is filled only after a descriptor row is found, so the type filter applies
        // only on the first lookup of a name.
        _descriptorTypeMap.AddOrUpdate(descriptorName!, _ => descriptor.DataType, (_, _) => descriptor.DataType);

        return descriptor.DataType;
    }

    /// <summary>
    /// Counts rows whose descriptor is outside the list, with the same argument order rules as the
    /// inclusive count.
    /// </summary>
    private async Task<int> GetExclusiveDescriptorDataCount(PlotKey plotKey, IEnumerable<string?> descriptorNames, DateTime? repId = null, int cycle = 0)
    {
        var names = descriptorNames as string?[] ?? descriptorNames.ToArray();

        var descriptorParamString = BuildInclusiveParameterList(names);

        var plotId = InternalPlot.GetId(plotKey);
        int result;

        if (repId is null)
        {
            var args = new object[] { plotId, cycle }.Concat(names.Cast<object>()).ToArray();
            result = await GetScalar<int>("SELECT COUNT(*) FROM PlotData WHERE PlotId = ? AND RepId IS NULL AND Cycle = ? AND DescriptorName NOT IN " +
                                          descriptorParamString + ";", args).ConfigureAwait(false);
        }
        else
        {
            var adjustedRepId = AdjustRepId(repId.Value);
            var args = new object[] { plotId, adjustedRepId, cycle }.Concat(names).ToArray();
            result = await GetScalar<int>("SELECT COUNT(*) FROM PlotData WHERE PlotId = ? AND RepId = ? AND Cycle = ? AND DescriptorName NOT IN " +
                                          descriptorParamString + ";", args).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<IdentifierData?> GetIdentifierData(IdentifierDataKey identifierDataKey, DataType descriptorType)
    {
        var plotId = InternalPlot.GetId(identifierDataKey.PlotKey);

        // Identifier values are always base rows: RepId NULL and cycle 0.
        var plotData = await Get<PlotData>(pd => pd.PlotId == plotId && pd.DescriptorName == identifierDataKey.IdentifierName && pd.RepId == null && pd.Cycle == 0).ConfigureAwait(false);

        return plotData?.ToIdentifierData(descriptorType);
    }

    private async Task<IdentifierData?> GetIdentifierData(PlotData plotData)
    {
        var descriptorType = await GetDescriptorType(plotData.DescriptorName, PlotDataDescriptor.IdentifierType)
            .ConfigureAwait(false);

        return plotData.ToIdentifierData(descriptorType);
    }

    /// <summary>
    /// Opens the held connection on first use and throws ObjectDisposedException once the instance
    /// has been disposed.
    /// </summary>
    private SQLiteConnectionWithLock GetLockedConnection()
    {
        lock (_connectionGate)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().Name);

            return _connection ?? (_connection = new SQLiteConnectionWithLock(new SQLiteConnectionString(_path, false)));
        }
    }

    private async Task<T?> GetOrNull<T>(Expression<Func<T, bool>> predicate)
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        return await asyncConnection.Table<T>().Where(predicate).FirstOrDefaultAsync().ConfigureAwait(false);
    }

    private async Task<T?> GetScalar<T>(string sql, params object[] args)
    {
        var asyncConnection = GetAsyncConnection();
        // When the query returns no row, ExecuteScalar yields default(T): 0 for int and null for
        // int?.
        return await asyncConnection.ExecuteScalarAsync<T>(sql, args).ConfigureAwait(false);
    }

    private async Task<TraitData?> GetTraitData(TraitDataKey traitDataKey, DataType descriptorType, int cycle = 0)
    {
        var plotId = InternalPlot.GetId(traitDataKey.PlotKey);

        // Matches the exact RepetitiveId.Value and the given cycle, which defaults to the base
        // value.
        var plotData =
            await Get<PlotData>(pd => pd.PlotId == plotId && pd.DescriptorName == traitDataKey.TraitName && pd.RepId == traitDataKey.RepetitiveId.Value  && pd.Cycle == cycle)
                .ConfigureAwait(false);

        return plotData?.ToTraitData(descriptorType);
    }

    private async Task<TraitData?> GetTraitData(PlotData plotData)
    {
        var descriptorType = await GetDescriptorType(plotData.DescriptorName, PlotDataDescriptor.TraitType)
            .ConfigureAwait(false);

        return plotData.ToTraitData(descriptorType);
    }

    private async Task<bool> HasDataForAllDescriptors(PlotKey plotKey, IList<string> descriptorNames, DateTime? repId = null, int cycle = 0)
    {
        var foundCount = await GetAllInclusiveDescriptorDataCount(plotKey, descriptorNames, repId, cycle).ConfigureAwait(false);
        // The row count must equal the number of names. This relies on at most one row per
        // descriptor at that repetitive id and cycle.
        return foundCount == descriptorNames.Count;
    }

    private async Task<bool> HasDataForAnyDescriptors(PlotKey plotKey, IEnumerable<string?> descriptorNames, DateTime? repId = null, int cycle = 0)
    {
        var result = await GetAnyInclusiveDescriptorDataCount(plotKey, descriptorNames, repId, cycle).ConfigureAwait(false);

        return result > 0;
    }

    private async Task<bool> HasPlotData(PlotKey plotKey, string? descriptorName, DateTime? repId = null, int cycle = 0)
    {
        // Returns true only when SELECT 1 produces a row. A given repetitive id is trimmed to its
        // date before matching.
        if (repId is null)
        {
            var result = await GetScalar<int>("SELECT 1 WHERE EXISTS (SELECT Id FROM PlotData WHERE PlotId = ? AND DescriptorName = ? AND RepId IS NULL AND Cycle = ?)",
                    InternalPlot.GetId(plotKey), descriptorName, cycle)
                .ConfigureAwait(false);

            return result == 1;
        }
        else
        {
            var result = await
                GetScalar<int>(
                    "SELECT 1 WHERE EXISTS (SELECT Id FROM PlotData WHERE PlotId = ? AND DescriptorName = ? AND RepId = ? AND Cycle = ?)",
                    InternalPlot.GetId(plotKey), descriptorName, AdjustRepId(repId.Value), cycle).ConfigureAwait(false);

            return result == 1;
        }
    }

    private async Task Insert<T>(T obj)
    {
        var asyncConnection = GetAsyncConnection();
        // Inserts without an existence check, so a duplicate primary key makes sqlite-net throw.
        await asyncConnection.InsertAsync(obj).ConfigureAwait(false);
    }

    private void InvalidateTraits()
    {
        // Forces GetAllCustomTraitDescriptors to query again on its next call.
        _customTraitDescriptors = null;
    }

    private async Task<T?> QueryFirstOrDefault<T>(string sql, params object[] args)
        where T : class, new()
    {
        var asyncConnection = GetAsyncConnection();
        // Runs the full query and keeps only the first row, or null when there are none.
        var result = await asyncConnection.QueryAsync<T>(sql, args).ConfigureAwait(false);

        return result.FirstOrDefault();
    }

    public static void ResetConnectionPool()
    {
        // Clears sqlite-net's shared async connection pool; later async calls open fresh
        // connections.
        SQLiteAsyncConnection.ResetPool();
    }

    /// <summary>
    /// Writes identifier values into base rows with a NULL RepId. Unlike SetTraitData, it does not
    /// create the plot row. IdentifierDataChanged is raised after both inserts and updates.
    /// </summary>
    private async Task SetIdentifierData(IdentifierDataKey dataKey, Action<PlotData> setAction, int cycle = 0)
    {
        if (setAction == null)
            throw new ArgumentNullException(nameof(setAction));

        var plotId = InternalPlot.GetId(dataKey.PlotKey);

        var plotData = await GetOrNull<PlotData>(pd => pd.PlotId == plotId && pd.DescriptorName == dataKey.IdentifierName && pd.RepId == null && pd.Cycle == cycle).ConfigureAwait(false);

        if (plotData is null)
        {
            plotData = new PlotData(plotId, null, dataKey.IdentifierName, cycle);

            setAction(plotData);

            await Insert(plotData).ConfigureAwait(false);
        }
        else
        {
            setAction(plotData);

            await Upsert(plotData).ConfigureAwait(false);
        }

        await IdentifierDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<IdentifierDataKey>(dataKey)).ConfigureAwait(false);
    }

    private Task SetKeyValue<T>(string key, T value, Func<T, string> converter)
    {
        // The converter's string goes through SetKeyValue, so an empty result deletes the key.
        return SetKeyValue(key, converter(value));
    }

    private async Task SetKeyValue(string key, string? value)
    {
        // An empty value is never stored; it deletes the key. This matches TryGetKeyValue, which
        // treats an empty value as missing.
        if (string.IsNullOrEmpty(value))
        {
            await ClearKeyValue(key).ConfigureAwait(false);
        }
        else
        {
            var keyValue = new KeyValue { Key = key, Value = value };

            await Upsert(keyValue).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates the plot row first if it is missing, so the data always has a parent plot. It then
    /// finds the row by plot, trait, exact RepetitiveId.Value and cycle, inserts a new row or
    /// updates the old one, and raises TraitDataChanged afterwards.
    /// </summary>
    private async Task SetTraitData(TraitDataKey dataKey, Action<PlotData> setAction, int cycle = 0)
    {
        if (setAction == null)
            throw new ArgumentNullException(nameof(setAction));

        var plotId = InternalPlot.GetId(dataKey.PlotKey);

        var plot = await GetOrNull<InternalPlot>(p => p.Id == plotId).ConfigureAwait(false);

        if (plot == null)
        {
            var newPlot = new InternalPlot(dataKey.PlotKey.PlotRange, dataKey.PlotKey.PlotRow)
            {
                Status = PlotStatus.Active,
            };

            await Insert(newPlot).ConfigureAwait(false);
        }

        var plotData = await GetOrNull<PlotData>(pd => pd.PlotId == plotId && pd.DescriptorName == dataKey.TraitName && pd.RepId == dataKey.RepetitiveId.Value && pd.Cycle == cycle).ConfigureAwait(false);

        if (plotData is null)
        {
            // New rows take the key's repetitive id and cycle, and only the one column set by
            // setAction.
            plotData = new PlotData(plotId, dataKey.RepetitiveId, dataKey.TraitName, cycle);
            setAction(plotData);

            await Insert(plotData).ConfigureAwait(false);
        }
        else
        {
            // An existing row gets a fresh local-time TimeStamp before its value is replaced.
            plotData.TimeStamp = DateTime.Now;

            setAction(plotData);

            await Upsert(plotData).ConfigureAwait(false);
        }

        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(dataKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns None when the key is missing, its value is empty, or the converter returns null;
    /// otherwise the converted value is wrapped.
    /// </summary>
    private async Task<Optional<T>> TryGetKeyValue<T>(string key, Func<string, Task<T?>> converter)
    {
        var asyncConnection = GetAsyncConnection();
        var keyValue = await asyncConnection.Table<KeyValue>().Where(kv => kv.Key == key).FirstOrDefaultAsync().ConfigureAwait(false);

        if ((keyValue == null) || string.IsNullOrEmpty(keyValue.Value))
            return Optional<T>.None;

        var value = await converter(keyValue.Value).ConfigureAwait(false);

        return value == null ? Optional<T>.None : new Optional<T>(value);
    }

    private async Task<Optional<T>> TryGetKeyValue<T>(string key, Func<string, T?> converter)
    {
        var asyncConnection = GetAsyncConnection();
        var keyValue = await asyncConnection.Table<KeyValue>().Where(kv => kv.Key == key).FirstOrDefaultAsync().ConfigureAwait(false);

        if ((keyValue == null) || string.IsNullOrEmpty(keyValue.Value))
            return Optional<T>.None;

        // Same rules as the async-converter overload, with the converter called synchronously.
        var value = converter(keyValue.Value);

        return value == null ? Optional<T>.None : new Optional<T>(value);
    }

    private async Task Upsert<T>(T obj)
    {
        var connection = GetAsyncConnection();

        // Updates by primary key and inserts only when no row changed. These are two separate
        // statements, not one transaction.
        var updated = await connection.UpdateAsync(obj).ConfigureAwait(false);
        if (updated == 0)
            await connection.InsertAsync(obj).ConfigureAwait(false);
    }

    /// <summary>
    /// A synchronous form for use on the locked connection inside DoInTransaction, where the async
    /// helpers would open other connections.
    /// </summary>
    private static Optional<T> TryGetKeyValue<T>(SQLiteConnection connection, string key, Func<string, T?> converter)
    {
        var keyValue = connection.Table<KeyValue>().Where(kv => kv.Key == key).FirstOrDefault();

        if ((keyValue == null) || string.IsNullOrEmpty(keyValue.Value))
            return Optional<T>.None;

        var value = converter(keyValue.Value);

        return value == null ? Optional<T>.None : new Optional<T>(value);
    }

    private static void SetKeyValue(SQLiteConnection connection, string key, string value)
    {
        // Stores the value as given; unlike the async SetKeyValue, an empty value is not turned
        // into a delete.
        var keyValue = new KeyValue { Key = key, Value = value };

        if (connection.Update(keyValue) == 0)
            connection.Insert(keyValue);
    }

    #region Utilities

    private static int GetSubCycleCycleId(int cycle, int subCycle)
    {
        // For example, cycle 3 with sub-cycle 7 gives 3007, and sub-cycle 0 gives 3. Sub-cycles
        // must stay between 1 and 999 to fall inside the range that GetCycleCounts scans for their
        // cycle.
        return subCycle > 0 ? ((cycle * 1000) + subCycle) : cycle;
    }

    private static ILogger GetStorageLogger(MapProjectIdentifier projectIdentifier, ILoggerFactory loggerFactory)
    {
        // For example, "Trial.North" becomes "Trial_North"; longer names are cut to their first 20
        // characters before dots are replaced.
        var name = projectIdentifier.Name;
        if (name.Length > 20)  // this is done because of serilog file name limits.
        {
            name = name.Substring(0, 20);
        }
        name = name.Replace('.', '_');
        return loggerFactory.CreateLogger(name);
    }
    #endregion

    #region Data Structures

    /// <summary>
    /// Query column aliases must match these property names so sqlite-net can fill them.
    /// </summary>
    private class RangeRowResult
    {
        public int Range { get; set; }
        public int Row { get; set; }
    }

    /// <summary>
    /// Filled by the repetitive id queries through their "as Value" alias; a NULL column reads back
    /// as the default DateTime.
    /// </summary>
    private class DateTimeResult
    {
        public DateTime Value { get; set; }
    }

    /// <summary>
    /// Filled through the "AS Result" alias in the plot id and sequence number queries.
    /// </summary>
    private class IntResult
    {
        public int Result { get; set; }
    }

    #endregion

    #region Savepoints

    /// <summary>
    /// Wraps one named savepoint on the held connection. Only the first of Commit, Rollback or
    /// DisposeAsync acts, so disposing after a commit does nothing, and disposing without one rolls
    /// back.
    /// </summary>
    private sealed class SavepointTransaction : ISavepoint
    {
        private readonly SQLiteMapDatabase _database;
        /// <summary>
        /// 0 until the first Commit or Rollback, then 1; Interlocked makes that switch happen only
        /// once.
        /// </summary>
        private int _handled;

        public SavepointTransaction(SQLiteMapDatabase database, string savePointName)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            Name = savePointName;
        }

        public string Name { get; }

        public async ValueTask DisposeAsync()
        {
            await Rollback().ConfigureAwait(false);
        }

        public ValueTask Commit()
        {
            if (Interlocked.CompareExchange(ref _handled, 1, 0) != 0)
                return ValueTask.CompletedTask;

            var connection = _database.GetLockedConnection();
            // RELEASE folds the savepoint's changes into the enclosing transaction, and commits
            // them when this is the outermost savepoint.
            connection.Release(Name);

            return ValueTask.CompletedTask;
        }

        public ValueTask Rollback()
        {
            if (Interlocked.CompareExchange(ref _handled, 1, 0) != 0)
                return ValueTask.CompletedTask;

            var connection = _database.GetLockedConnection();
            // ROLLBACK TO undoes the changes but leaves the savepoint open, which is why a RELEASE
            // follows.
            connection.RollbackTo(Name);
            connection.Execute("RELEASE " + Name);
            return ValueTask.CompletedTask;
        }

        ValueTask<ISavepoint> ISavepoint.CreateNestedSavepoint() => new(CreateNestedSavepoint());

        public SavepointTransaction CreateNestedSavepoint()
        {
            // Opens a savepoint on the same connection; the lock is held only while the savepoint
            // name is created.
            var connection = _database.GetLockedConnection();
            using var _ = connection.Lock();

            return new SavepointTransaction(_database, connection.SaveTransactionPoint());
        }

        public static ValueTask<ISavepoint> Create(SQLiteMapDatabase database)
        {
            // Used by the savepoint helper's factory; the savepoint is placed on the held
            // connection, not on a pooled one.
            var connection = database.GetLockedConnection();
            using var _ = connection.Lock();
            return new(new SavepointTransaction(database, connection.SaveTransactionPoint()));
        }
    }

    #endregion

    public Task DeleteFieldRegion(FieldRegion fieldRegion)
    {
        // Field regions are not stored here: delete and save do nothing, and the getter returns an
        // empty list.
        return Task.CompletedTask;
    }

    public Task<Polygon2D?> GetAsPlantedPlotPolygon(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // No as-planted polygons are stored, so the result is null.
        return Task.FromResult<Polygon2D?>(null);
    }

    public Task<IReadOnlyList<FieldRegion>> GetFieldRegions()
    {
        return Task.FromResult<IReadOnlyList<FieldRegion>>(Array.Empty<FieldRegion>());
    }

    /// <summary>
    /// Converts the supplied string into a <see cref="FieldABLine"/>.
    /// </summary>
    /// <param name="s">The value to parse.</param>
    /// <param name="mapSize">The size of the map</param>
    /// <returns>An instance of <see cref="FieldABLine"/> that was generated from the parsing operation.</returns>
    private static FieldABLine? DeserializeAbLine(string? s, MapSize mapSize)
    {
        // Empty or null text gives null. Out-of-range values are fixed up: for example, Row 0,
        // Range 3 and RowsWide 0 on a 24-row-wide map become Row 1, Range 3 and RowsWide 24.
        var abLine = !string.IsNullOrEmpty(s) ? JsonConvert.DeserializeObject<FieldABLine>(s) : null;

        if(abLine is null)
            return null;

        if (abLine.Row < 1)
            abLine.Row = 1;

        if (abLine.Range < 1)
            abLine.Range = 1;

        if (abLine.RangesDeep < 1)
            abLine.RangesDeep = mapSize.RangesDeep;

        if (abLine.RowsWide < 1)
            abLine.RowsWide = mapSize.RowsWide;
        return abLine;
    }

    /// <summary>
    /// Converts the JSON representation of an array of <see cref="FieldABLine"/> objects into an actual array.
    /// </summary>
    /// <param name="s">The JSON string to convert.</param>
    /// <param name="mapSize">The size of the map</param>
    /// <returns>An array of <see cref="FieldABLine"/> objects generated from the conversion.</returns>
    private static FieldABLine[]? DeserializeAbLines(string? s, MapSize mapSize)
    {
        // Same fix-ups as DeserializeAbLine, applied to each element; JSON "null" gives null.
        var abLines = string.IsNullOrEmpty(s) ? null : JsonConvert.DeserializeObject<FieldABLine[]>(s);

        if (abLines is null)
            return null;

        foreach (var abLine in abLines)
        {
            if (abLine.Row < 1)
                abLine.Row = 1;

            if (abLine.Range < 1)
                abLine.Range = 1;

            if (abLine.RangesDeep < 1)
                abLine.RangesDeep = mapSize.RangesDeep;

            if (abLine.RowsWide < 1)
                abLine.RowsWide = mapSize.RowsWide;
        }

        return abLines;
    }

    public Task<List<List<Point2D>>?> GetDrivenTracks()
    {
        // Null when the key is missing or its JSON cannot be read; read errors are logged.
        return TryGetSetting<List<List<Point2D>>>(DrivenTracksKey);
    }

    public async Task<bool> GetHarvestAbLineCaptureFlag()
    {
        var hasSetting = await HasSetting(HarvestCaptureAbLineFlag).ConfigureAwait(false);

        // False when the key is missing. SaveHarvestAbLineCaptureFlag stores "True" or "False",
        // which Convert.ToBoolean reads.
        return hasSetting && ((await GetSetting(HarvestCaptureAbLineFlag, NullableBoolConverter).ConfigureAwait(false)).GetValueOrDefault());
    }

    public Task<Point2D?> GetOriginalCapturedAPoint()
    {
        // Null when the point was never saved or its JSON cannot be read.
        return TryGetSetting<Point2D>(OriginalA);
    }

    public Task<Point2D?> GetOriginalCapturedBPoint()
    {
        return TryGetSetting<Point2D>(OriginalB);
    }

    public async Task<PlotDimension> GetPlotDimensions()
    {
        var mapInfo = await GetMapInfo().ConfigureAwait(false);

        // Converts to meters: for example, a plot width of 152.4 centimeters gives 1.524 and an
        // alley length of 457.2 millimeters gives 0.4572. Plot length is passed through unchanged,
        // and rows per plot default to 2.
        return new PlotDimension(
            (await GetRowsPerPlot().ConfigureAwait(false)) ?? DefaultRowsPerPlot,
            UnitConverter.ConvertValue(mapInfo.PlotWidth, Unit.Centimeters, Unit.Meter),
            mapInfo.PlotLength,
            UnitConverter.ConvertValue(mapInfo.AlleyLength, Unit.Millimeter, Unit.Meter)
        );
    }

    public async Task<int?> GetRowsPerPlot()
    {
        var hasSetting = await HasSetting(RowsPerPlot).ConfigureAwait(false);

        // Null when the key is missing; non-numeric text makes Convert.ToInt32 throw.
        return hasSetting ? await GetSetting(RowsPerPlot, NullableIntConverter).ConfigureAwait(false) : null;
    }

    public async Task<StackedPlotsConfiguration> GetStackedPlotsConfiguration()
    {
        var hasSetting = await HasSetting(StackedPlotsKey).ConfigureAwait(false);

        // With no setting stored, returns no stacking, one plot per stack and the default stack
        // alley length.
        if (!hasSetting)
            return new StackedPlotsConfiguration(DefaultHasStackedPlots, DefaultPlotsPerStack, DefaultStackAlleyLength);

        var setting =
            await GetSetting(StackedPlotsKey, x => x).ConfigureAwait(false);

        return !string.IsNullOrEmpty(setting)
            ? JsonConvert.DeserializeObject<StackedPlotsConfiguration>(setting)!
            : new StackedPlotsConfiguration(DefaultHasStackedPlots, DefaultPlotsPerStack, DefaultStackAlleyLength);
    }

    public async Task<bool> HasABLines()
    {
        var hasABLines = await HasSetting(ABLines).ConfigureAwait(false);

        // True if either the array key or the single-line key exists.
        return hasABLines || (await HasSetting(ABLine).ConfigureAwait(false));
    }

    public Task SaveABLines(FieldABLine[] abLines, PlotDimension plotDimensions)
    {
        // Writes only the ABLines key. An older ABLine key is left in place, but readers check
        // ABLines first.
        var abLinesString = JsonConvert.SerializeObject(abLines);

        return SaveSetting(ABLines, abLinesString);
    }

    /// <summary>
    /// Converts the supplied string into a nullable Boolean.
    /// </summary>
    /// <param name="s">The string of characters to convert into a Boolean.</param>
    /// <returns>If the given string is not null or empty, it will be converted into a nullable Boolean, otherwise the
    /// Boolean will be null.</returns>
    public bool? NullableBoolConverter(string? s)
    {
        // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text throws
        // FormatException.
        return !string.IsNullOrEmpty(s) ? Convert.ToBoolean(s) : null;
    }

    /// <summary>
    /// Converts the supplied string into a nullable integer.
    /// </summary>
    /// <param name="s">The string of characters to convert into an integer.</param>
    /// <returns>If the given string is not null or empty, it will be converted into a nullable integer, otherwise
    /// it will be null.</returns>
    public int? NullableIntConverter(string? s)
    {
        // Non-numeric or out-of-range text makes Convert.ToInt32 throw instead of returning null.
        return !string.IsNullOrEmpty(s) ? Convert.ToInt32(s) : null;
    }

    public Task SaveDrivenTracks(List<List<Point2D>> points)
    {
        // The resolver writes each point using only Point2D's writable properties, so the JSON can
        // be read back as plain Point2D lists.
        var serializedTracks =
            JsonConvert.SerializeObject(
                points,
                new JsonSerializerSettings
                {
                    ContractResolver = _trackContractResolverInstance,
                });

        return SaveSetting(DrivenTracksKey, serializedTracks);
    }

    public Task SaveFieldRegion(FieldRegion fieldRegion)
    {
        return Task.CompletedTask;
    }

    public Task SaveHarvestAbLineCaptureFlag(bool value)
    {
        // bool.ToString gives "True" or "False", which NullableBoolConverter reads back.
        return SaveSetting(HarvestCaptureAbLineFlag, value.ToString());
    }

    public Task SaveOriginalCapturedAPoint(Point2D aPoint)
    {
        // Stored as JSON and read back by TryGetSetting, which returns null on bad text.
        var pointString = JsonConvert.SerializeObject(aPoint);

        return SaveSetting(OriginalA, pointString);
    }

    public Task SaveOriginalCapturedBPoint(Point2D bPoint)
    {
        var pointString = JsonConvert.SerializeObject(bPoint);

        return SaveSetting(OriginalB, pointString);
    }

    public Task SaveRowsPerPlot(int rowsPerPlot)
    {
        // Stored as plain digits, which NullableIntConverter parses.
        return SaveSetting(RowsPerPlot, rowsPerPlot.ToString());
    }

    public Task SetStackedPlotsConfiguration(StackedPlotsConfiguration stackedPlotsConfiguration)
    {
        var settingString = JsonConvert.SerializeObject(stackedPlotsConfiguration);

        return SaveSetting(StackedPlotsKey, settingString);
    }

    public async Task<FieldABLine[]?> TryGetABLines()
    {
        // Map info is read first because its map size fills in missing AB line dimensions.
        var mapInfo = await GetMapInfo().ConfigureAwait(false);

        if (await HasSetting(ABLines).ConfigureAwait(false))
            return await GetSetting(ABLines, s => DeserializeAbLines(s, mapInfo.MapSize)).ConfigureAwait(false) ?? Array.Empty<FieldABLine>();

        if (await HasSetting(ABLine).ConfigureAwait(false))
        {
            var abLine = await GetSetting(ABLine, s => DeserializeAbLine(s, mapInfo.MapSize)).ConfigureAwait(false);

            // A single stored line is wrapped in a one-element array so callers handle just one
            // shape.
            return abLine != null ? new[] { abLine } : Array.Empty<FieldABLine>();
        }

        return Array.Empty<FieldABLine>();
    }

    private async Task<T?> TryGetSetting<T>(string settingKey)
    {
        // The key check sits outside the try, so a failing HasSetting query is not caught here.
        var hasSetting = await HasSetting(settingKey).ConfigureAwait(false);

        if (!hasSetting)
            return default;

        try
        {
            return await GetSetting(settingKey, JsonConvert.DeserializeObject<T>).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Deserialization errors are logged and turned into default instead of being thrown.
            _logger.LogError(ex, "Error getting map setting.");
            return default;
        }
    }

    private sealed class TrackContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // Point2D and its subtypes all get Point2D's contract, and only writable properties
            // are kept, so subtype-only and read-only members are not written.
            var serializedType = typeof(Point2D).IsAssignableFrom(type) ? typeof(Point2D) : type;
            return base.CreateProperties(serializedType, memberSerialization).Where(p => p.Writable).ToList();
        }
    }
}
