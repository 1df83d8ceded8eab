/*
 * Wraps another IGeoMapStorage and answers a chosen set of reads from per-key LRU caches: plot
 * records, trait and identifier values, quick notes, sequence numbers and several has-data flags.
 * Every other call, and every event subscription, goes straight to the wrapped store. Each cache
 * entry is an AsyncLazy whose factory asks the wrapped store once for its key, so concurrent
 * readers of the same key await one shared lookup. Entries are dropped in two ways: handlers
 * attached to the wrapped store's change events clear the affected keys, and a few write methods
 * here invalidate directly once the store call has completed. Dispose detaches those handlers and
 * then disposes the wrapped store.
 */
using DotNext.Threading;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using DorneBex.Core.Caching;
using DorneBex.Gis.Geometry;
using DorneBex.DataSync;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// Callers see the same interface as the wrapped store. Only members that read through one of the
/// cache fields behave differently: they return a stored result for a key until that key is
/// invalidated.
/// </summary>
public class CachedMapStorage : IGeoMapStorage
{
    /// <summary>
    /// Each cache maps a key to an AsyncLazy that loads from _storage on first await. Tuple keys
    /// pair a plot with a repetitive id, and for sequence numbers also a navigation order. Because
    /// the plot comes first in each tuple, a predicate on Item1 can drop every entry of one plot at
    /// once.
    /// </summary>
    private ConcurrentLruCache<PlotKey, AsyncLazy<bool>> _hasAnyDataCache;
    private ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>> _hasCustomTraitDataCache;
    private ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>> _hasGrainGageDataCache;
    private ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>> _hasQuickNoteCache;
    private ConcurrentLruCache<string, AsyncLazy<bool>> _hasSettingCache;
    private ConcurrentLruCache<IdentifierDataKey, AsyncLazy<IdentifierData>> _identifierDataCache;
    /// <summary>
    /// Despite the field name, its factory calls _storage.GetSequenceNumber, not
    /// GetLastSequenceNumber, and the key holds all three arguments of that call.
    /// </summary>
    private ConcurrentLruCache<(PlotKey, NavigationOrder, RepetitiveId), AsyncLazy<int?>> _lastSequenceNumberCache;
    private ConcurrentLruCache<PlotKey, AsyncLazy<Plot>> _plotCache;
    private ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<string>> _quickNoteCache;
    private ConcurrentLruCache<TraitDataKey, AsyncLazy<TraitData>> _traitDataCache;
    /// <summary>
    /// Every cache miss and every uncached call ends up here, and this store's events drive
    /// invalidation of the caches above.
    /// </summary>
    private readonly IGeoMapStorage _storage;

    public CachedMapStorage(IGeoMapStorage storage)
    {
        // A null store is rejected at once, because every member dereferences _storage without a
        // check.
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        // The invalidation handlers stay attached until Dispose. Because they are added here, they
        // are subscribed ahead of any handler a caller later adds through the forwarded events
        // below.
        AttachStorageNotifications();
        InitializeCaches();
    }

    public Task ClearCollectionInfo()
    {
        return _storage.ClearCollectionInfo();
    }

    /// <summary>
    /// The accessors hand the subscription itself to the wrapped store, so the handler is stored on
    /// _storage and invoked by it. This wrapper never raises these events itself.
    /// </summary>
    public event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>> IdentifierDataChanged
    {
        add => _storage.IdentifierDataChanged += value;
        remove => _storage.IdentifierDataChanged -= value;
    }

    public event EventHandler<IdentifierDeletedEventArgs> IdentifierDeleted
    {
        add => _storage.IdentifierDeleted += value;
        remove => _storage.IdentifierDeleted -= value;
    }

    public event EventHandler<IdentifierSavedEventArgs> IdentifierSaved
    {
        add => _storage.IdentifierSaved += value;
        remove => _storage.IdentifierSaved -= value;
    }

    /// <summary>
    /// No cache is touched here. Cached identifier values for this name are dropped only when the
    /// store raises IdentifierDeleted, which reaches WhenIdentifierIsDeleted.
    /// </summary>
    public Task DeleteIdentifier(string identifierName)
    {
        return _storage.DeleteIdentifier(identifierName);
    }

    public Task DeleteIdentifierData(IdentifierDataKey identifierDataKey)
    {
        return _storage.DeleteIdentifierData(identifierDataKey);
    }

    /// <summary>
    /// Passed through unchanged. Cache invalidation follows the store's change events, not
    /// transaction completion, so reads made through this wrapper inside the action can still be
    /// answered from cache.
    /// </summary>
    public ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken)
    {
        return _storage.DoInTransaction(action, cancellationToken);
    }

    /// <summary>
    /// Cached entries for the plot are cleared only through the PlotDeleted event handled by
    /// WhenPlotIsDeleted, not by this call.
    /// </summary>
    public Task DeletePlot(PlotKey plotKey)
    {
        return _storage.DeletePlot(plotKey);
    }

    /// <summary>
    /// The cached note text and its flag for this pair change only when the store raises
    /// QuickNoteChanged.
    /// </summary>
    public Task DeleteQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.DeleteQuickNote(plotKey, repetitiveId);
    }

    /// <summary>
    /// HasSetting keeps its cached answer for this name until the store raises SettingChanged for
    /// it.
    /// </summary>
    public Task DeleteSetting(string name)
    {
        return _storage.DeleteSetting(name);
    }

    public Task DeleteSubMapInfo(SubMapIdentifier name)
    {
        return _storage.DeleteSubMapInfo(name);
    }

    public Task DeleteTemplate(string templateName)
    {
        return _storage.DeleteTemplate(templateName);
    }

    public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>> TraitDataChanged
    {
        add => _storage.TraitDataChanged += value;
        remove => _storage.TraitDataChanged -= value;
    }

    public event EventHandler<TraitDeletedEventArgs> TraitDeleted
    {
        add => _storage.TraitDeleted += value;
        remove => _storage.TraitDeleted -= value;
    }

    public event EventHandler<TraitSavedEventArgs> TraitSaved
    {
        add => _storage.TraitSaved += value;
        remove => _storage.TraitSaved -= value;
    }

    public event EventHandler<QuickNoteChangedEventArgs> QuickNoteChanged
    {
        add => _storage.QuickNoteChanged += value;
        remove => _storage.QuickNoteChanged -= value;
    }

    public event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChanged
    {
        add => _storage.SequenceNumberChanged += value;
        remove => _storage.SequenceNumberChanged -= value;
    }

    /// <summary>
    /// Cached trait values under this name, and all has-data flags, are dropped by
    /// WhenTraitIsDeleted once the store raises TraitDeleted.
    /// </summary>
    public Task DeleteTrait(string traitName)
    {
        return _storage.DeleteTrait(traitName);
    }

    /// <summary>
    /// The cached value for this key is dropped only when the store raises TraitDataChanged for it.
    /// </summary>
    public Task DeletePlotData(TraitDataKey traitDataKey)
    {
        return _storage.DeletePlotData(traitDataKey);
    }

    /// <summary>
    /// Handlers are detached before the store is disposed, so the store holds no further references
    /// to this wrapper's methods. Handlers that callers added through the forwarded events stay on
    /// the store.
    /// </summary>
    public void Dispose()
    {
        DetachStorageNotifications();
        _storage.Dispose();
    }

    /// <summary>
    /// Searches always go to the store. Nothing here fills or reads a cache.
    /// </summary>
    public Task<IReadOnlyList<PlotKey>> FindPlotsByStringIdentifier(string identifierName, string filterValue, StringFilterComparison comparison)
    {
        return _storage.FindPlotsByStringIdentifier(identifierName, filterValue, comparison);
    }

    /// <summary>
    /// Unlike HasAnyGrainGageData, this bulk read is not cached.
    /// </summary>
    public Task<GrainGageData> GetAllGrainGageData(PlotKey plotKey)
    {
        return _storage.GetAllGrainGageData(plotKey);
    }

    public Task<IReadOnlyList<Identifier>> GetAllIdentifiers()
    {
        return _storage.GetAllIdentifiers();
    }

    public Task<IReadOnlyList<SubMapInfo>> GetAllSubMapInfo()
    {
        return _storage.GetAllSubMapInfo();
    }

    public Task<IReadOnlyList<Template>> GetAllTemplates()
    {
        return _storage.GetAllTemplates();
    }

    public Task<IReadOnlyList<Trait>> GetAllTraits()
    {
        return _storage.GetAllTraits();
    }

    public Task<CollectionMode?> GetCurrentCollectionMode()
    {
        return _storage.GetCurrentCollectionMode();
    }

    public Task<string?> GetCurrentMoistureCurveName()
    {
        return _storage.GetCurrentMoistureCurveName();
    }

    public Task<Template?> GetCurrentTemplate()
    {
        return _storage.GetCurrentTemplate();
    }

    public Task<CycleCounts> GetCycleCounts(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.GetCycleCounts(plotKey, repetitiveId);
    }

    public Task<TraitData?> GetCycleData(TraitDataKey traitDataKey, int cycle)
    {
        return _storage.GetCycleData(traitDataKey, cycle);
    }

    public Task<Identifier?> GetIdentifier(string identifierName)
    {
        return _storage.GetIdentifier(identifierName);
    }

    /// <summary>
    /// On a miss the cache builds an AsyncLazy that calls _storage.GetIdentifierData once. Later
    /// calls with an equal key await that same result until WhenIdentifierDataChanges,
    /// WhenIdentifierIsDeleted or WhenPlotIsDeleted drops it. CancellationToken.None means the wait
    /// cannot be cancelled from here.
    /// </summary>
    public Task<IdentifierData?> GetIdentifierData(IdentifierDataKey identifierDataKey)
    {
        return _identifierDataCache.Get(identifierDataKey).WithCancellation(CancellationToken.None);
    }

    public Task<IReadOnlyList<IdentifierData>> GetIdentifierDataForPlot(PlotKey plotKey)
    {
        return _storage.GetIdentifierDataForPlot(plotKey);
    }

    /// <summary>
    /// This overload is not cached. Only the three-argument GetSequenceNumber goes through
    /// _lastSequenceNumberCache.
    /// </summary>
    public Task<int> GetLastSequenceNumber(NavigationOrder navigationOrder)
    {
        return _storage.GetLastSequenceNumber(navigationOrder);
    }

    public Task<MapInfo?> GetMapInfo()
    {
        return _storage.GetMapInfo();
    }

    /// <summary>
    /// Reads through the shared trait-data cache under the trait name "Moisture", so the entry is
    /// the same one GetPlotData would return for that key. The property pattern yields a value only
    /// when a record exists and its DecimalValue is non-null. For example, a record with
    /// DecimalValue 14.2 returns 14.2, while no record, or a record whose DecimalValue is null,
    /// returns null.
    /// </summary>
    public async Task<double?> GetMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (await _traitDataCache.Get(new TraitDataKey("Moisture", repetitiveId, plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    /// <summary>
    /// This key is built without a repetitive id, so it is a separate cache key from the overload
    /// above and is invalidated separately.
    /// </summary>
    public async Task<double?> GetMoistureData(PlotKey plotKey)
    {
        if (await _traitDataCache.Get(new TraitDataKey("Moisture", plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    public Task<int?> GetObserverForPlot(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.GetObserverForPlot(plotKey, repetitiveId);
    }

    /// <summary>
    /// Filled lazily per plot key and dropped on PlotSaved, on PlotDeleted, or through
    /// InvalidatePlotIfNull.
    /// </summary>
    public Task<Plot?> GetPlot(PlotKey plotKey)
    {
        return _plotCache.Get(plotKey).WithCancellation(CancellationToken.None);
    }

    /// <summary>
    /// A lookup by sequence number always goes to the store and does not fill _plotCache, even
    /// though the result is a plot.
    /// </summary>
    public Task<Plot?> GetPlot(int sequenceNumber, NavigationOrder navigationOrder)
    {
        return _storage.GetPlot(sequenceNumber, navigationOrder);
    }

    public Task<PlotKey?> GetPlotKey(int sequenceNumber, NavigationOrder navigationOrder)
    {
        return _storage.GetPlotKey(sequenceNumber, navigationOrder);
    }

    public Task<IReadOnlyList<PlotKey>> GetPlotsInSequenceOrder(NavigationOrder navigationOrder)
    {
        return _storage.GetPlotsInSequenceOrder(navigationOrder);
    }

    /// <summary>
    /// Keyed by the (plot, repetitive id) pair. The entry is cleared by QuickNoteChanged for that
    /// pair or by deletion of the plot.
    /// </summary>
    public Task<string?> GetQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _quickNoteCache.Get((plotKey, repetitiveId)).WithCancellation(CancellationToken.None);
    }

    public Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string repetitiveTraitName, bool includeToday)
    {
        return _storage.GetRepetitiveIds(repetitiveTraitName, includeToday);
    }

    public Task<IReadOnlyList<RepetitiveId>> GetAllRepetitiveIds()
    {
        return _storage.GetAllRepetitiveIds();
    }

    public Task<int?> GetLatestSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder)
    {
        return _storage.GetLatestSequenceNumber(plotKey, navigationOrder);
    }

    /// <summary>
    /// Entries are dropped for the exact key by SetSequenceNumber, for the RepetitiveId.Today key
    /// only by WhenSequenceNumberChanges, and for every key of a plot by WhenPlotIsDeleted.
    /// </summary>
    public Task<int?> GetSequenceNumber(PlotKey key, NavigationOrder navigationOrder, RepetitiveId repetitiveId)
    {
        return _lastSequenceNumberCache.Get((key, navigationOrder, repetitiveId)).WithCancellation(CancellationToken.None);
    }

    public Task<IReadOnlyList<int>> GetLatestSequenceNumbersForSubMap(SubMapInfo subMapInfo, NavigationOrder navigationOrder)
    {
        return _storage.GetLatestSequenceNumbersForSubMap(subMapInfo, navigationOrder);
    }

    public event EventHandler<SettingChangedEventArgs> SettingChanged
    {
        add => _storage.SettingChanged += value;
        remove => _storage.SettingChanged -= value;
    }

    /// <summary>
    /// Setting values are not cached. Only the yes/no answer of HasSetting is.
    /// </summary>
    public Task<T?> GetSetting<T>(string name, Func<string, T> converter)
    {
        return _storage.GetSetting(name, converter);
    }

    public Task<T?> GetSetting<T>(string name, Func<string, Task<T>> converter)
    {
        return _storage.GetSetting(name, converter);
    }

    public Task<SubMapInfo?> GetSubMapInfo(SubMapIdentifier subMapName)
    {
        return _storage.GetSubMapInfo(subMapName);
    }

    public Task<Template?> GetTemplate(string templateName)
    {
        return _storage.GetTemplate(templateName);
    }

    /// <summary>
    /// Same pattern as GetMoistureData, but under the trait name "TestWeight". A missing record or
    /// a null DecimalValue reads as null.
    /// </summary>
    public async Task<double?> GetTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (await _traitDataCache.Get(new TraitDataKey("TestWeight", repetitiveId, plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    public async Task<double?> GetTestWeightData(PlotKey plotKey)
    {
        if (await _traitDataCache.Get(new TraitDataKey("TestWeight", plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    public Task<Trait?> GetTrait(string traitName)
    {
        return _storage.GetTrait(traitName);
    }

    /// <summary>
    /// General cached trait read. Its entries are shared with the moisture, test-weight and weight
    /// helpers whenever the keys are equal.
    /// </summary>
    public Task<TraitData?> GetPlotData(TraitDataKey traitDataKey)
    {
        return _traitDataCache.Get(traitDataKey).WithCancellation(CancellationToken.None);
    }

    public Task<TraitData?> GetSubCycleData(TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        return _storage.GetSubCycleData(traitDataKey, cycleNumber, subCycleNumber);
    }

    public Task<IReadOnlyList<TraitData>> GetTraitDataForPlot(PlotKey plotKey)
    {
        return _storage.GetTraitDataForPlot(plotKey);
    }

    /// <summary>
    /// Same pattern as GetMoistureData, but under the trait name "Weight".
    /// </summary>
    public async Task<double?> GetWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (await _traitDataCache.Get(new TraitDataKey("Weight", repetitiveId, plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    public async Task<double?> GetWeightData(PlotKey plotKey)
    {
        if (await _traitDataCache.Get(new TraitDataKey("Weight", plotKey)).WithCancellation(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false) is { DecimalValue: { } decimalValue })
        {
            return decimalValue;
        }

        return null;
    }

    /// <summary>
    /// Not cached, unlike HasAnyGrainGageData below.
    /// </summary>
    public Task<bool> HasAllGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.HasAllGrainGageData(plotKey, repetitiveId);
    }

    /// <summary>
    /// Cached per plot. Reset by trait-data changes, quick-note changes, bulk saves, trait deletion
    /// and plot deletion affecting this plot.
    /// </summary>
    public Task<bool> HasAnyData(PlotKey plotKey)
    {
        return _hasAnyDataCache.Get(plotKey).WithCancellation(CancellationToken.None);
    }

    public Task<bool> HasAnyGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _hasGrainGageDataCache.Get((plotKey, repetitiveId)).WithCancellation(CancellationToken.None);
    }

    public Task<bool> HasCustomTraitData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _hasCustomTraitDataCache.Get((plotKey, repetitiveId)).WithCancellation(CancellationToken.None);
    }

    public Task<bool> HasDataForAllTraits(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        return _storage.HasDataForAllTraits(plotKey, repetitiveId, traits);
    }

    public Task<bool> HasDataForAnyTrait(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        return _storage.HasDataForAnyTrait(plotKey, repetitiveId, traits);
    }

    public Task<bool> HasDataForTraitsOtherThan(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits)
    {
        return _storage.HasDataForTraitsOtherThan(plotKey, repetitiveId, traits);
    }

    /// <summary>
    /// Goes to the store on every call. There is no cache for this flag.
    /// </summary>
    public Task<bool> HasMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.HasMoistureData(plotKey, repetitiveId);
    }

    public Task<bool> HasQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _hasQuickNoteCache.Get((plotKey, repetitiveId)).WithCancellation(CancellationToken.None);
    }

    /// <summary>
    /// Only a SettingChanged event carrying this exact name removes the cached answer, so a name's
    /// flag is otherwise kept for the life of the entry.
    /// </summary>
    public Task<bool> HasSetting(string name)
    {
        return _hasSettingCache.Get(name).WithCancellation(CancellationToken.None);
    }

    public Task<bool> HasTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.HasTestWeightData(plotKey, repetitiveId);
    }

    /// <summary>
    /// Fills in RepetitiveId.None and calls the uncached overload above, so it also reaches the
    /// store every time.
    /// </summary>
    public Task<bool> HasTestWeightData(PlotKey plotKey)
    {
        return HasTestWeightData(plotKey, RepetitiveId.None);
    }

    public Task<bool> HasWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.HasWeightData(plotKey, repetitiveId);
    }

    /// <summary>
    /// Single-value saves do no cache work here. The matching trait entry is dropped only if the
    /// store raises TraitDataChanged for the key.
    /// </summary>
    public Task SaveCycleData(string value, TraitDataKey traitDataKey, int cycle)
    {
        return _storage.SaveCycleData(value, traitDataKey, cycle);
    }

    public Task SaveCycleData(DateTime value, TraitDataKey traitDataKey, int cycle)
    {
        return _storage.SaveCycleData(value, traitDataKey, cycle);
    }

    public Task SaveCycleData(double value, TraitDataKey traitDataKey, int cycle)
    {
        return _storage.SaveCycleData(value, traitDataKey, cycle);
    }

    public Task SaveCycleData(int value, TraitDataKey traitDataKey, int cycle)
    {
        return _storage.SaveCycleData(value, traitDataKey, cycle);
    }

    /// <summary>
    /// Once the store call completes, the has-data flags of the plot are reset for every repetitive
    /// id. Cached trait values are not touched here; only TraitDataChanged events clear them. If
    /// the store call throws, the exception surfaces from the await and no cache is touched.
    /// </summary>
    public async Task SaveCycleData(PlotKey plotKey, int cycleNumber, IEnumerable<TraitData> bulkCycleData)
    {
        await _storage.SaveCycleData(plotKey, cycleNumber, bulkCycleData).ConfigureAwait(continueOnCapturedContext: false);
        InvalidateHasDataCaches(plotKey);
    }

    public async Task SavePlotData(PlotKey plotKey, IEnumerable<TraitData> bulkPlotData)
    {
        // As with the bulk cycle save, the cached trait values and has-data flags for this plot are
        // dropped only once the store call has finished successfully.
        await _storage.SavePlotData(plotKey, bulkPlotData).ConfigureAwait(continueOnCapturedContext: false);
        // The predicate removes cached values for every trait and repetitive id of this plot,
        // because the bulk list can touch any of them.
        _traitDataCache.Invalidate((TraitDataKey key) => key.PlotKey == plotKey);
        InvalidateHasDataCaches(plotKey);
    }

    public Task SaveIdentifier(Identifier identifier)
    {
        return _storage.SaveIdentifier(identifier);
    }

    /// <summary>
    /// Bulk identifier saves do not touch _identifierDataCache directly. Each entry is cleared only
    /// by an IdentifierDataChanged event for its key.
    /// </summary>
    public Task SaveIdentifierData(string identifierName, Dictionary<PlotKey, string> values, Action progressHandler)
    {
        return _storage.SaveIdentifierData(identifierName, values, progressHandler);
    }

    public Task SaveIdentifierData(string value, IdentifierDataKey identifierDataKey)
    {
        return _storage.SaveIdentifierData(value, identifierDataKey);
    }

    public Task SaveIdentifierData(DateTime value, IdentifierDataKey identifierDataKey)
    {
        return _storage.SaveIdentifierData(value, identifierDataKey);
    }

    public Task SaveIdentifierData(double value, IdentifierDataKey identifierDataKey)
    {
        return _storage.SaveIdentifierData(value, identifierDataKey);
    }

    public Task SaveIdentifierData(int value, IdentifierDataKey identifierDataKey)
    {
        return _storage.SaveIdentifierData(value, identifierDataKey);
    }

    /// <summary>
    /// The cached "Moisture" entry for this pair changes only if the store raises TraitDataChanged
    /// for it.
    /// </summary>
    public Task SaveMoistureData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.SaveMoistureData(value, plotKey, repetitiveId);
    }

    public Task SaveSubCycleData(string value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        return _storage.SaveSubCycleData(value, traitDataKey, cycleNumber, subCycleNumber);
    }

    public Task SaveSubCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        return _storage.SaveSubCycleData(value, traitDataKey, cycleNumber, subCycleNumber);
    }

    public Task SaveSubCycleData(double value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        return _storage.SaveSubCycleData(value, traitDataKey, cycleNumber, subCycleNumber);
    }

    public Task SaveSubCycleData(int value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        return _storage.SaveSubCycleData(value, traitDataKey, cycleNumber, subCycleNumber);
    }

    /// <summary>
    /// _plotCache is refreshed through the PlotSaved event, not here.
    /// </summary>
    public Task SavePlot(Plot plot)
    {
        return _storage.SavePlot(plot);
    }

    public Task SavePlots(IEnumerable<Plot> plots, Action progressHandler)
    {
        // An array is passed as is. Any other sequence is copied to an array once, so the store
        // can enumerate it repeatedly without re-running a lazy query.
        IEnumerable<Plot> values = (plots as Plot[]) ?? plots.ToArray();
        return _storage.SavePlots(values, progressHandler);
    }

    /// <summary>
    /// Note text and the has-note flag are refreshed through QuickNoteChanged, not here.
    /// </summary>
    public Task SaveQuickNote(string note, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.SaveQuickNote(note, plotKey, repetitiveId);
    }

    public Task SaveSetting(string name, string value)
    {
        return _storage.SaveSetting(name, value);
    }

    public Task SaveSubMapInfo(SubMapInfo subMapInfo)
    {
        return _storage.SaveSubMapInfo(subMapInfo);
    }

    public Task SaveTemplate(Template template)
    {
        return _storage.SaveTemplate(template);
    }

    public Task SaveTestWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.SaveTestWeightData(value, plotKey, repetitiveId);
    }

    public Task SaveTrait(Trait trait)
    {
        return _storage.SaveTrait(trait);
    }

    public Task SavePlotData(string value, TraitDataKey traitDataKey)
    {
        return _storage.SavePlotData(value, traitDataKey);
    }

    public Task SavePlotData(DateTime value, TraitDataKey traitDataKey)
    {
        return _storage.SavePlotData(value, traitDataKey);
    }

    public Task SavePlotData(double value, TraitDataKey traitDataKey)
    {
        return _storage.SavePlotData(value, traitDataKey);
    }

    public Task SavePlotData(int value, TraitDataKey traitDataKey)
    {
        return _storage.SavePlotData(value, traitDataKey);
    }

    public Task SaveWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.SaveWeightData(value, plotKey, repetitiveId);
    }

    public Task SetCurrentCollectionMode(CollectionMode? collectionMode)
    {
        return _storage.SetCurrentCollectionMode(collectionMode);
    }

    public Task SetCurrentMoistureCurveName(string moistureCurveName)
    {
        return _storage.SetCurrentMoistureCurveName(moistureCurveName);
    }

    public Task SetCurrentTemplateName(string templateName)
    {
        return _storage.SetCurrentTemplateName(templateName);
    }

    public Task SetObserverForPlot(PlotKey plotKey, int observer, RepetitiveId repetitiveId)
    {
        return _storage.SetObserverForPlot(plotKey, observer, repetitiveId);
    }

    /// <summary>
    /// The exact key is invalidated only after the store has assigned the number, so the next
    /// GetSequenceNumber with the same arguments re-reads it. The number is returned unchanged. A
    /// SequenceNumberChanged event, if raised, separately clears only the RepetitiveId.Today entry.
    /// </summary>
    public async Task<int> SetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId)
    {
        int result = await _storage.SetSequenceNumber(plotKey, navigationOrder, repetitiveId).ConfigureAwait(continueOnCapturedContext: false);
        _lastSequenceNumberCache.Invalidate((plotKey, navigationOrder, repetitiveId));
        return result;
    }

    public Task<RepetitiveId> GetLatestRepetitiveId(PlotKey plotKey)
    {
        return _storage.GetLatestRepetitiveId(plotKey);
    }

    public Task UpdateMapInfo(MapInfo mapInfo)
    {
        return _storage.UpdateMapInfo(mapInfo);
    }

    public Task<IReadOnlyList<ExecutedNavigationData>> GetExecutedNavigations()
    {
        return _storage.GetExecutedNavigations();
    }

    public event EventHandler<PlotDeletedEventArgs> PlotDeleted
    {
        add => _storage.PlotDeleted += value;
        remove => _storage.PlotDeleted -= value;
    }

    public event EventHandler<PlotSavedEventArgs> PlotSaved
    {
        add => _storage.PlotSaved += value;
        remove => _storage.PlotSaved -= value;
    }

    public event EventHandler<MapInfoUpdatedEventArgs> MapInfoUpdated
    {
        add => _storage.MapInfoUpdated += value;
        remove => _storage.MapInfoUpdated -= value;
    }

    public event EventHandler<TemplateChangedEventArgs> TemplateChanged
    {
        add => _storage.TemplateChanged += value;
        remove => _storage.TemplateChanged -= value;
    }

    public event EventHandler Disposed
    {
        add => _storage.Disposed += value;
        remove => _storage.Disposed -= value;
    }

    /// <summary>
    /// Reflects the wrapped store, so disposing that store directly also shows here.
    /// </summary>
    public bool IsDisposed => _storage.IsDisposed;

    /// <summary>
    /// Read from the wrapped store on each access.
    /// </summary>
    public MapProjectIdentifier MapProjectIdentifier => _storage.MapProjectIdentifier;

    public Task AddOrUpdateExecutedNavigations(ExecutedNavigationData executedNavigationData)
    {
        return _storage.AddOrUpdateExecutedNavigations(executedNavigationData);
    }

    public int PendingTransactions => _storage.PendingTransactions;

    /// <summary>
    /// Drops cached values but keeps each cache and its factory, so the next read of any cleared
    /// key reloads from the store.
    /// </summary>
    public void ClearCaches()
    {
        _traitDataCache.InvalidateAll();
        _identifierDataCache.InvalidateAll();
        _plotCache.InvalidateAll();
        _quickNoteCache.InvalidateAll();
        _hasAnyDataCache.InvalidateAll();
        _hasGrainGageDataCache.InvalidateAll();
        _hasCustomTraitDataCache.InvalidateAll();
        _lastSequenceNumberCache.InvalidateAll();
        _hasQuickNoteCache.InvalidateAll();
    }

    /// <summary>
    /// Identical to GetAllTraits: both call the store's GetAllTraits.
    /// </summary>
    public Task<IReadOnlyList<Trait>> GetTraits()
    {
        return _storage.GetAllTraits();
    }

    /// <summary>
    /// Forwards the non-nullable value to the wrapped store, just as the nullable overload above
    /// does.
    /// </summary>
    public Task SetCurrentCollectionMode(CollectionMode collectionMode)
    {
        return _storage.SetCurrentCollectionMode(collectionMode);
    }

    /// <summary>
    /// Same effect as UpdateMapInfo: the call goes to the store's UpdateMapInfo.
    /// </summary>
    public Task UpdateMap(MapInfo mapInfo)
    {
        return _storage.UpdateMapInfo(mapInfo);
    }

    /// <summary>
    /// Each subscription here needs a matching removal in DetachStorageNotifications. Method-group
    /// delegates compare equal by target and method, so each -= removes exactly the delegate added
    /// here.
    /// </summary>
    private void AttachStorageNotifications()
    {
        _storage.IdentifierDataChanged += WhenIdentifierDataChanges;
        _storage.IdentifierDeleted += WhenIdentifierIsDeleted;
        _storage.PlotDeleted += WhenPlotIsDeleted;
        _storage.PlotSaved += WhenPlotIsSaved;
        _storage.QuickNoteChanged += WhenQuickNotIsChanged;
        _storage.SettingChanged += WhenSettingChanges;
        _storage.TraitDataChanged += WhenTraitDataChanges;
        _storage.TraitDeleted += WhenTraitIsDeleted;
        _storage.SequenceNumberChanged += WhenSequenceNumberChanges;
    }

    private void DetachStorageNotifications()
    {
        _storage.IdentifierDataChanged -= WhenIdentifierDataChanges;
        _storage.IdentifierDeleted -= WhenIdentifierIsDeleted;
        _storage.PlotDeleted -= WhenPlotIsDeleted;
        _storage.PlotSaved -= WhenPlotIsSaved;
        _storage.QuickNoteChanged -= WhenQuickNotIsChanged;
        _storage.SettingChanged -= WhenSettingChanges;
        _storage.TraitDataChanged -= WhenTraitDataChanges;
        _storage.TraitDeleted -= WhenTraitIsDeleted;
        _storage.SequenceNumberChanged -= WhenSequenceNumberChanges;
    }

    private void InitializeCaches()
    {
        // Each factory closes over its key and ignores the AsyncLazy's cancellation token, so a
        // load that has started runs to completion whoever awaits it. The last argument differs
        // per cache, from 50000 for trait values down to 50 for setting flags.
        _traitDataCache = new ConcurrentLruCache<TraitDataKey, AsyncLazy<TraitData>>((TraitDataKey key) => new AsyncLazy<TraitData>((CancellationToken _) => _storage.GetPlotData(key)), 50000);
        _identifierDataCache = new ConcurrentLruCache<IdentifierDataKey, AsyncLazy<IdentifierData>>((IdentifierDataKey key) => new AsyncLazy<IdentifierData>((CancellationToken _) => _storage.GetIdentifierData(key)), 10000);
        _plotCache = new ConcurrentLruCache<PlotKey, AsyncLazy<Plot>>((PlotKey key) => new AsyncLazy<Plot>((CancellationToken _) => _storage.GetPlot(key)), 3000);
        _quickNoteCache = new ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<string>>(((PlotKey, RepetitiveId) key) => new AsyncLazy<string>((CancellationToken _) => _storage.GetQuickNote(key.Item1, key.Item2)), 1000);
        _hasAnyDataCache = new ConcurrentLruCache<PlotKey, AsyncLazy<bool>>((PlotKey key) => new AsyncLazy<bool>((CancellationToken _) => _storage.HasAnyData(key)), 2000);
        _hasCustomTraitDataCache = new ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>>(((PlotKey, RepetitiveId) key) => new AsyncLazy<bool>((CancellationToken _) => _storage.HasCustomTraitData(key.Item1, key.Item2)), 2000);
        _hasQuickNoteCache = new ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>>(((PlotKey, RepetitiveId) key) => new AsyncLazy<bool>((CancellationToken _) => _storage.HasQuickNote(key.Item1, key.Item2)), 1000);
        _hasGrainGageDataCache = new ConcurrentLruCache<(PlotKey, RepetitiveId), AsyncLazy<bool>>(((PlotKey, RepetitiveId) key) => new AsyncLazy<bool>((CancellationToken _) => _storage.HasAnyGrainGageData(key.Item1, key.Item2)), 2000);
        // The factory unpacks the tuple in order: Item1 is the plot, Item2 the navigation order
        // and Item3 the repetitive id, matching GetSequenceNumber's parameters.
        _lastSequenceNumberCache = new ConcurrentLruCache<(PlotKey, NavigationOrder, RepetitiveId), AsyncLazy<int?>>(((PlotKey, NavigationOrder, RepetitiveId) key) => new AsyncLazy<int?>((CancellationToken _) => _storage.GetSequenceNumber(key.Item1, key.Item2, key.Item3)), 1000);
        _hasSettingCache = new ConcurrentLruCache<string, AsyncLazy<bool>>((string settingName) => new AsyncLazy<bool>((CancellationToken _) => _storage.HasSetting(settingName)), 50);
    }

    /// <summary>
    /// The per-plot flag is removed by exact key, while the three tuple-keyed caches are scanned
    /// with a predicate on the plot part. For example, after a change on plot P, entries (P, R1)
    /// and (P, R2) are both dropped while (Q, R1) stays.
    /// </summary>
    private void InvalidateHasDataCaches(PlotKey plotKey)
    {
        _hasAnyDataCache.Invalidate(plotKey);
        _hasCustomTraitDataCache.Invalidate(((PlotKey, RepetitiveId) key) => key.Item1 == plotKey);
        _hasQuickNoteCache.Invalidate(((PlotKey, RepetitiveId) key) => key.Item1 == plotKey);
        _hasGrainGageDataCache.Invalidate(((PlotKey, RepetitiveId) key) => key.Item1 == plotKey);
    }

    /// <summary>
    /// Used when a change cannot be tied to one plot, such as a trait deletion that may remove data
    /// anywhere. It resets every has-data flag.
    /// </summary>
    private void InvalidateHasDataCaches()
    {
        _hasAnyDataCache.InvalidateAll();
        _hasCustomTraitDataCache.InvalidateAll();
        _hasGrainGageDataCache.InvalidateAll();
        _hasQuickNoteCache.InvalidateAll();
    }

    private void InvalidatePlotIfNull(PlotKey plotKey)
    {
        if (_plotCache.TryGetValue(plotKey, out var value) && value == null)
        {
            _plotCache.Invalidate(plotKey);
        }
    }

    /// <summary>
    /// Drops just the one cached identifier value named by the event key.
    /// </summary>
    private void WhenIdentifierDataChanges(object sender, PlotDataChangedEventArgs<IdentifierDataKey> e)
    {
        _identifierDataCache.Invalidate(e.DataKey);
        InvalidatePlotIfNull(e.DataKey.PlotKey);
    }

    /// <summary>
    /// Scans the whole identifier cache and drops every plot's value for the deleted identifier
    /// name.
    /// </summary>
    private void WhenIdentifierIsDeleted(object sender, IdentifierDeletedEventArgs e)
    {
        _identifierDataCache.Invalidate((IdentifierDataKey key) => key.IdentifierName == e.IdentifierName);
    }

    /// <summary>
    /// The key is copied into a local so the predicates below capture only the key. Every cache
    /// keyed by this plot is cleared, so any later read for it goes back to the store.
    /// </summary>
    private void WhenPlotIsDeleted(object sender, PlotDeletedEventArgs e)
    {
        PlotKey plotKey = e.PlotKey;
        _traitDataCache.Invalidate((TraitDataKey key) => key.PlotKey == plotKey);
        _identifierDataCache.Invalidate((IdentifierDataKey key) => key.PlotKey == plotKey);
        _quickNoteCache.Invalidate(((PlotKey, RepetitiveId) key) => key.Item1 == plotKey);
        _hasGrainGageDataCache.Invalidate(((PlotKey, RepetitiveId) pair) => pair.Item1 == plotKey);
        _lastSequenceNumberCache.Invalidate(((PlotKey, NavigationOrder, RepetitiveId) key) => key.Item1 == plotKey);
        _plotCache.Invalidate(plotKey);
        InvalidateHasDataCaches(plotKey);
    }

    /// <summary>
    /// Only the plot record is dropped. Trait values and has-data flags for the plot are left as
    /// they are.
    /// </summary>
    private void WhenPlotIsSaved(object sender, PlotSavedEventArgs e)
    {
        _plotCache.Invalidate(e.Plot.Key);
    }

    /// <summary>
    /// Drops the note text and flag for the exact pair, then resets the plot's has-data flags for
    /// all repetitive ids, since a note change can flip HasAnyData.
    /// </summary>
    private void WhenQuickNotIsChanged(object sender, QuickNoteChangedEventArgs e)
    {
        _quickNoteCache.Invalidate((e.PlotKey, e.RepetitiveId));
        _hasQuickNoteCache.Invalidate((e.PlotKey, e.RepetitiveId));
        InvalidatePlotIfNull(e.PlotKey);
        InvalidateHasDataCaches(e.PlotKey);
    }

    /// <summary>
    /// The key is fixed to RepetitiveId.Today, so cached sequence numbers stored under other
    /// repetitive ids for this plot and order are kept.
    /// </summary>
    private void WhenSequenceNumberChanges(object sender, SequenceNumberChangedEventArgs e)
    {
        _lastSequenceNumberCache.Invalidate((e.PlotKey, e.NavigationOrder, RepetitiveId.Today));
    }

    /// <summary>
    /// Only the flag for the changed name is dropped. Other setting names keep their cached
    /// answers.
    /// </summary>
    private void WhenSettingChanges(object sender, SettingChangedEventArgs e)
    {
        _hasSettingCache.Invalidate(e.Name);
    }

    /// <summary>
    /// Drops the single changed value, then resets the plot's has-data flags, because a new or
    /// cleared value can change HasAnyData and the custom-trait and grain-gage answers.
    /// </summary>
    private void WhenTraitDataChanges(object sender, PlotDataChangedEventArgs<TraitDataKey> e)
    {
        _traitDataCache.Invalidate(e.DataKey);
        InvalidatePlotIfNull(e.DataKey.PlotKey);
        InvalidateHasDataCaches(e.DataKey.PlotKey);
    }

    /// <summary>
    /// Removes that trait's values for all plots and resets every has-data flag, since the deletion
    /// is not tied to one plot.
    /// </summary>
    private void WhenTraitIsDeleted(object sender, TraitDeletedEventArgs e)
    {
        _traitDataCache.Invalidate((TraitDataKey key) => key.TraitName == e.TraitName);
        InvalidateHasDataCaches();
    }

    /// <summary>
    /// Field-region and guidance members from here on are plain pass-throughs with no caching and
    /// no invalidation.
    /// </summary>
    public Task DeleteFieldRegion(FieldRegion fieldRegion)
    {
        return _storage.DeleteFieldRegion(fieldRegion);
    }

    public Task<Polygon2D> GetAsPlantedPlotPolygon(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return _storage.GetAsPlantedPlotPolygon(plotKey, repetitiveId);
    }

    public Task<List<List<Point2D>>> GetDrivenTracks()
    {
        return _storage.GetDrivenTracks();
    }

    public Task<IReadOnlyList<FieldRegion>> GetFieldRegions()
    {
        return _storage.GetFieldRegions();
    }

    public Task<bool> GetHarvestAbLineCaptureFlag()
    {
        return _storage.GetHarvestAbLineCaptureFlag();
    }

    public Task<Point2D> GetOriginalCapturedAPoint()
    {
        return _storage.GetOriginalCapturedAPoint();
    }

    public Task<Point2D> GetOriginalCapturedBPoint()
    {
        return _storage.GetOriginalCapturedBPoint();
    }

    public Task<PlotDimension> GetPlotDimensions()
    {
        return _storage.GetPlotDimensions();
    }

    public Task<int?> GetRowsPerPlot()
    {
        return _storage.GetRowsPerPlot();
    }

    /// <summary>
    /// The configuration type is written with its full namespace, and the call is forwarded
    /// unchanged.
    /// </summary>
    public Task<ELBELIA.Gnss.Plugin.StackedPlotsConfiguration> GetStackedPlotsConfiguration()
    {
        return _storage.GetStackedPlotsConfiguration();
    }

    public Task<bool> HasABLines()
    {
        return _storage.HasABLines();
    }

    /// <summary>
    /// AB lines and plot dimensions go to the store together in one call.
    /// </summary>
    public Task SaveABLines(FieldABLine[] abLines, PlotDimension plotDimensions)
    {
        return _storage.SaveABLines(abLines, plotDimensions);
    }

    public Task SaveDrivenTracks(List<List<Point2D>> points)
    {
        return _storage.SaveDrivenTracks(points);
    }

    public Task SaveFieldRegion(FieldRegion fieldRegion)
    {
        return _storage.SaveFieldRegion(fieldRegion);
    }

    public Task SaveHarvestAbLineCaptureFlag(bool value)
    {
        return _storage.SaveHarvestAbLineCaptureFlag(value);
    }

    public Task SaveOriginalCapturedAPoint(Point2D aPoint)
    {
        return _storage.SaveOriginalCapturedAPoint(aPoint);
    }

    public Task SaveOriginalCapturedBPoint(Point2D bPoint)
    {
        return _storage.SaveOriginalCapturedBPoint(bPoint);
    }

    public Task SaveRowsPerPlot(int rowsPerPlot)
    {
        return _storage.SaveRowsPerPlot(rowsPerPlot);
    }

    public Task SetStackedPlotsConfiguration(ELBELIA.Gnss.Plugin.StackedPlotsConfiguration stackedPlotsConfiguration)
    {
        return _storage.SetStackedPlotsConfiguration(stackedPlotsConfiguration);
    }

    /// <summary>
    /// Forwarded as is, so whatever the store returns for missing lines is what the caller
    /// receives.
    /// </summary>
    public Task<FieldABLine[]> TryGetABLines()
    {
        return _storage.TryGetABLines();
    }
}
