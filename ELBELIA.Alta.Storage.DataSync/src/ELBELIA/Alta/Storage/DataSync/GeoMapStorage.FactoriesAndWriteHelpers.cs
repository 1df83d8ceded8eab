/*
 * Gathers the GeoMapStorage factory methods, AB line lookup, trait lookups and the helpers that
 * add, replace or delete identifier and trait values on plot, plot data and cycle data records.
 * Factories build the storage with a logger named after the project, create or open the backing
 * store, then store or cache the template before returning it. Each write looks up a record by an
 * id from MirusTemplate, resolves the matching record type trait through Template, and inserts or
 * updates a derived record. Writes run inside a committed transaction or a retry pipeline, and
 * both wrappers turn failures into StorageException. Save helpers raise IdentifierDataChanged or
 * TraitDataChanged after writing.
 */
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Polly;
using System.Collections.Immutable;
using Trait = DorneBex.DataSync.Model.Trait;
using TraitData = ELBELIA.Alta.Map.TraitData;
using TraitDataKey = ELBELIA.Alta.Map.TraitDataKey;
using DataType = ELBELIA.Alta.Map.DataType;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage, IGeoMapStorage, IMapStorage, IIdentifierStorage, ITraitStorage, ICollectionStorage, IDisposable, IMapSettingStore, ISynchronizableDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
{
    #region Public methods
    /// <summary>
    /// Sources are tried in order and the first one present wins: field regions, then the "ABLines"
    /// setting, then the single "ABLine" setting. If none exist, the result is an empty array,
    /// never null.
    /// </summary>
    public async Task<FieldABLine[]> TryGetABLines()
    {
        var fieldRegions = await GetFieldRegions().ConfigureAwait(false);
        // With at least one field region, each region gives one AB line, and the settings are not
        // read.
        if (fieldRegions.Any())
            return fieldRegions.Select(fieldRegion => fieldRegion.ABLine).ToArray();

        // Map info is read before either setting because both deserializers need the map size to
        // rebuild the lines.
        var mapInfo = await GetMapInfo().ConfigureAwait(false);

        if (await HasSetting("ABLines").ConfigureAwait(false))
        {
            var fieldABLines = await this.GetSetting("ABLines", s => DeserializeAbLines(s, mapInfo.MapSize)).ConfigureAwait(false);
            // A null from deserialization yields an empty array rather than falling through to the
            // "ABLine" setting.
            return fieldABLines ?? Array.Empty<FieldABLine>();
        }

        if (await HasSetting("ABLine").ConfigureAwait(false))
        {
            var fieldAbLine = await this.GetSetting("ABLine", s => DeserializeAbLine(s, mapInfo.MapSize)).ConfigureAwait(false);
            // A single stored line is wrapped in a one-element array so both setting formats
            // return the same shape.
            return fieldAbLine is null ? Array.Empty<FieldABLine>() : new[] { fieldAbLine };
        }

        return Array.Empty<FieldABLine>();
    }
    #endregion

    #region IRecordUpdate
    private async Task<MirusUser?> GetLastModifiedUser(Record record)
    {
        // Returns null when the record has no updating user; otherwise only the user's name and
        // email are copied into a MirusUser.
        return await record.FetchUpdatedBy().ConfigureAwait(false) is { } projectUser
            ? new MirusUser(projectUser.Name, projectUser.Email)
            : null;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// DateTime falls back to DateTime.Now, Float and Int to 0, and String to empty when the
    /// value is missing. Any other DataType throws.
    /// </summary>
    private TraitDataBase ConvertToTraitData(Trait trait, TraitData traitData)
    {
        // Float maps to DecimalTraitData and Int to NumberTraitData; the trait passed in is
        // attached to the result unchanged.
        return traitData.DataType switch
        {
            DataType.DateTime => new DateTimeTraitData(trait, null, traitData.DateTimeValue ?? DateTime.Now),
            DataType.Float => new DecimalTraitData(trait, null, traitData.DecimalValue.GetValueOrDefault()),
            DataType.Int => new NumberTraitData(trait, null, traitData.NumericValue.GetValueOrDefault()),
            DataType.String => new StringTraitData(trait, null, traitData.StringValue ?? string.Empty),
            _ => throw new InvalidOperationException("Invalid Trait DataType")
        };
    }

    /// <summary>
    /// The base class is disposed first, then the template, and Disposed is raised last, so
    /// handlers see a fully disposed storage. Only an explicit dispose does the last two steps.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Template.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Silently does nothing when no plot data record exists for this plot and repetition. The
    /// template trait is resolved from the given template entry, not by name.
    /// </summary>
    private async Task DeletePlotTraitData(MirusTemplate.TemplateRecordTypeTrait templateRecordTypeTrait, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId)).ConfigureAwait(false) is not { } plotDataRecord)
            return;

        var traitRecordTypeTrait = await Template.GetTemplateRecordTypeTrait(templateRecordTypeTrait).ConfigureAwait(false);
        var updatedRecord = plotDataRecord.WithTraitDataDeleted(traitRecordTypeTrait);
        // The record is replaced as a whole with a copy that lacks this trait's value, inside a
        // committed transaction.
        await WrapInTransaction(() => Update(updatedRecord), () => "Deleting plot trait data failed").ConfigureAwait(false);
    }

    private async ValueTask<Trait> GetIdentifierOrThrow(string identifierName)
    {
        // Only traits of identifier kind match, so a regular trait with the same name is not
        // returned.
        return await Template.GetTraitByName(identifierName, MirusTraitType.Identifier).ConfigureAwait(false)
               ?? throw new ArgumentException($"A matching storage trait was not found for the map identifier with name {identifierName}", nameof(identifierName));
    }

    private async ValueTask<Trait> GetTraitOrThrow(string traitName)
    {
        // Only traits of regular trait kind match; identifiers with the same name are ignored.
        return await Template.GetTraitByName(traitName, MirusTraitType.Trait).ConfigureAwait(false)
               ?? throw new ArgumentException($"A matching storage trait was not found for the map trait with name {traitName}", nameof(traitName));
    }

    private async ValueTask<Trait> GetOrAddTrait(string traitName, DataType dataType)
    {
        // An existing trait is returned without touching storage, and no warning is logged.
        if (await Template.GetTraitByName(traitName, MirusTraitType.Trait).ConfigureAwait(false) is { } trait)
            return trait;

        var traitInfo = new ELBELIA.Alta.Map.Trait(traitName, dataType);
        await SaveTrait(traitInfo).ConfigureAwait(false);
        _logger.LogWarning("A new storage trait was automatically created for the map trait with name {TraitName}", traitName);
        // The trait is re-read after saving so the caller gets the template's own instance; if the
        // save did not make it findable, this throws ArgumentException.
        return await GetTraitOrThrow(traitName).ConfigureAwait(false);
    }
    #endregion

    #region Public static methods
    /// <summary>
    /// The category is the project name cut to 20 characters with dots replaced by underscores. For
    /// example, "Farm.North.Plots.Spring" (23 characters) becomes "Farm.North.Plots.Spr" and then
    /// "Farm_North_Plots_Spr".
    /// </summary>
    private static ILogger GetStorageLogger(MapProjectIdentifier projectIdentifier, ILoggerFactory loggerFactory)
    {
        var categoryName = projectIdentifier.Name;
        if (categoryName.Length > 20) categoryName = categoryName[..20];
        categoryName = categoryName.Replace('.', '_');
        return loggerFactory.CreateLogger(categoryName);
    }

    public static async Task<GeoMapStorage> CreateLocal(LocalStorageInfo storageInfo, IProjectUser projectUser, IAuthorizationTokenProvider tokenProvider, ILoggerFactory loggerFactory)
    {
        // Input should already be validated, because
        // - every usecase checks for validation errors
        // - time since validation is very slight
        var mapProjectIdentifier = storageInfo.ToMapProjectIdentifier();
        var mapStorage = new GeoMapStorage(mapProjectIdentifier, GetStorageLogger(mapProjectIdentifier, loggerFactory));
        // Differs from CreateFromCloud only in the final Create flag and in storing rather than
        // caching the template.
        await mapStorage.Create(storageInfo, projectUser, null, tokenProvider, false).ConfigureAwait(false);
        await mapStorage.Template.StoreTemplate().ConfigureAwait(false); //Store template so that the map becomes instantly usable after creation
        return mapStorage;
    }

    /// <summary>
    /// Create a new storage from a cloud project. The template is not stored, only cached.
    /// </summary>
    public static async Task<GeoMapStorage> CreateFromCloud(LocalStorageInfo storageInfo, IProjectUser projectUser, IAuthorizationTokenProvider tokenProvider, ILoggerFactory loggerFactory)
    {
        // The template is only cached here, so nothing is written to the template until a later
        // call stores it.
        var mapProjectIdentifier = storageInfo.ToMapProjectIdentifier();
        var mapStorage = new GeoMapStorage(mapProjectIdentifier, GetStorageLogger(mapProjectIdentifier, loggerFactory));
        await mapStorage.Create(storageInfo, projectUser, null, tokenProvider, true).ConfigureAwait(false);
        await mapStorage.Template.CacheTemplate().ConfigureAwait(false);
        return mapStorage;
    }
    #endregion

    #region Static methods
    public static async Task<GeoMapStorage> Open(LocalStorageInfo localStorageInfo, IProjectUser projectUser, IAuthorizationTokenProvider authorizationTokenProvider, ILoggerFactory loggerFactory)
    {
        // The identifier is built directly from Name and ProjectId rather than through
        // ToMapProjectIdentifier as the create paths do.
        var projectIdentifier = new MapProjectIdentifier(localStorageInfo.Name, localStorageInfo.ProjectId);
        var mapStorage = new GeoMapStorage(projectIdentifier, GetStorageLogger(projectIdentifier, loggerFactory));
        await mapStorage.Open(localStorageInfo, projectUser, authorizationTokenProvider).ConfigureAwait(false);
        await mapStorage.Template.CacheTemplate().ConfigureAwait(false);
        return mapStorage;
    }

    /// <summary>
    /// Same sequence as Open, but on a copy of the storage info with Mode set to "ro"; the caller's
    /// instance is unchanged.
    /// </summary>
    public static async Task<GeoMapStorage> OpenReadOnly(LocalStorageInfo localStorageInfo, IProjectUser projectUser, IAuthorizationTokenProvider authorizationTokenProvider, ILoggerFactory loggerFactory)
    {
        var projectIdentifier = new MapProjectIdentifier(localStorageInfo.Name, localStorageInfo.ProjectId);
        var mapStorage = new GeoMapStorage(projectIdentifier, GetStorageLogger(projectIdentifier, loggerFactory));
        // The with expression copies the record, so only the opened store sees the read-only mode.
        await mapStorage.Open(localStorageInfo with { Mode = "ro" }, projectUser, authorizationTokenProvider).ConfigureAwait(false);
        await mapStorage.Template.CacheTemplate().ConfigureAwait(false);
        return mapStorage;
    }
    #endregion

    #region ICollectionStorage
    /// <summary>
    /// Both the plot record and the identifier's record type trait must exist; if either is
    /// missing, nothing is changed and no error is raised.
    /// </summary>
    private async Task DeletePlotIdentifierData(string identifierName, PlotKey plotKey)
    {
        if (await LookupAsync<Record>(MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow)).ConfigureAwait(false) is not { } plotRecord)
            return;

        if (await Template.GetRecordTypeTrait(MirusTemplate.TemplateRecordType.Plot, MirusTraitType.Identifier, identifierName).ConfigureAwait(false) is not { } recordTypeTrait)
            return;

        var updatedRecord = plotRecord.WithTraitDataDeleted(recordTypeTrait);
        await WrapInTransaction(() => Update(updatedRecord), () => "Deleting plot identifier data failed").ConfigureAwait(false);
    }

    /// <summary>
    /// Returns without changes when the plot data record, the trait, or the trait's plot data
    /// record type entry is missing. The trait is looked up by name before its record type entry is
    /// resolved.
    /// </summary>
    private async Task DeletePlotTraitData(TraitDataKey traitDataKey)
    {
        if (await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(traitDataKey.PlotKey, traitDataKey.RepetitiveId)).ConfigureAwait(false) is not { } plotDataRecord)
            return;

        if (await Template.GetTraitByName(traitDataKey.TraitName, MirusTraitType.Trait).ConfigureAwait(false) is null) return;
        if (await Template.GetRecordTypeTrait(MirusTemplate.TemplateRecordType.PlotData, MirusTraitType.Trait, traitDataKey.TraitName).ConfigureAwait(false) is not { } recordTypeTrait)
            return;

        var updatedRecord = plotDataRecord.WithTraitDataDeleted(recordTypeTrait);
        await WrapInTransaction(() => Update(updatedRecord), () => "Deleting plot trait data failed").ConfigureAwait(false);
    }

    /// <summary>
    /// True only means the plot data record exists; a record whose values were all deleted still
    /// counts.
    /// </summary>
    public async Task<bool> HasAnyData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotDataRecord = await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId));
        return plotDataRecord != null;
    }

    /// <summary>
    /// Cycle numbers start at 1; for example, cycleNumber 0 throws before any storage access, since
    /// plot-level values go through the plot data path instead.
    /// </summary>
    private async Task SaveCycleTraitData(TraitDataBase traitData, TraitDataKey traitDataKey, int cycleNumber)
    {
        if (cycleNumber <= 0) throw new ArgumentOutOfRangeException(nameof(cycleNumber), "Use SavePlotData instead");

        await WrapWithInvalidOperationRetry(async () =>
        {
            // The lookup, the template entry and the write all run inside the retry, so each
            // attempt re-reads the current record instead of reusing a stale one.
            var cycleDataRecordId = MirusTemplate.GetCycleDataRecordId(traitDataKey.PlotKey, cycleNumber, traitDataKey.RepetitiveId);
            var cycleDataRecord = await LookupAsync<Record>(cycleDataRecordId).ConfigureAwait(false);
            // The cycle data record type entry is created on demand, unlike the delete paths,
            // which give up when it is missing.
            var dataRecordTypeTrait = await Template.GetOrAddRecordTypeTrait(MirusTemplate.TemplateRecordType.CycleData, MirusTraitType.Trait, traitDataKey.TraitName).ConfigureAwait(false);
            if (cycleDataRecord == null)
            {
                // A missing record is created with this value already set, so one insert writes
                // both the record and its first value.
                var initialValue = (await CreateCycleDataRecord(traitDataKey.PlotKey, cycleNumber, traitDataKey.RepetitiveId).ConfigureAwait(false))
                    .With(dataRecordTypeTrait, traitData);
                await Insert(initialValue).ConfigureAwait(false);
            }
            else if (cycleDataRecord.TraitData.ContainsKey(traitDataKey.TraitName))
            {
                var recordInfo = cycleDataRecord.ReplaceTraitData(dataRecordTypeTrait, traitData);
                await Update(recordInfo).ConfigureAwait(false);
            }
            else
            {
                var recordInfo = cycleDataRecord.With(dataRecordTypeTrait, traitData);
                await Update(recordInfo).ConfigureAwait(false);
            }
        }, () => "Saving cycle trait data failed").ConfigureAwait(false);

        // Raised once, after the retried write finishes without error.
        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(traitDataKey)).ConfigureAwait(false);
    }

    private async Task WrapInTransaction(Func<Task> operation, Func<string> errorMessage)
    {
        try
        {
            // The operation's own exceptions escape the delegate, so only a successful run reaches
            // the commit.
            await DoInTransaction(async _ =>
            {
                await operation().ConfigureAwait(false);
                return TransactionCompletionBehavior.Commit;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not StorageException)
        {
            if (TransformIntoStorageException(ex, errorMessage) is { } storageException)
            {
                throw storageException;
            }
        }
    }

    /// <summary>
    /// The message is a delegate so the text is only built when a failure is reported. Apart from
    /// the tolerated "not an error" case, this method throws the StorageException itself rather
    /// than returning it.
    /// </summary>
    private StorageException? TransformIntoStorageException(Exception ex, Func<string> errorMessage, bool ignoreNotAnError = true)
    {
        if (FindSQLiteException(ex) is { } sqliteError)
        {
            // when storing to the database datasync library sometimes reports "not an error"
            // in such cases we should just work around the issue.
            if ((sqliteError.SqliteMessage == "not an error") && ignoreNotAnError)
            {
                _logger.LogWarning("Worked around SQLiteStore bug: operation succeeded but library reported 'not an error'. ");
                return null; // no exception
            }

            // The SQLite message is appended so the cause survives, and the original exception is
            // kept as inner exception.
            throw new StorageException(errorMessage() + " due to sql error: " + sqliteError.SqliteMessage, ex);
        }
        else
        {
            throw new StorageException(errorMessage(), ex);
        }
    }

    private static SQLiteException? FindSQLiteException(Exception ex)
    {
        // Walks the InnerException chain from the outermost exception and returns the first
        // SQLiteException found, or null when the chain has none.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is SQLiteException sqliteException)
            {
                return sqliteException;
            }
        }
        return null;
    }

    private async Task WrapWithInvalidOperationRetry(Func<Task> operation, Func<string> errorMessage)
    {
        try
        {
            // The guard runs once before the retries, so a failure here is not retried and is
            // converted like any other error.
            GuardUpdateAgainstForeignTransaction();
            // A new pipeline is built on each call, and the builder decides which failures are
            // retried and how often.
            var retryPolicy = InvalidOperationRetryPipelineBuilder.Build();
            await retryPolicy.ExecuteAsync(async _ =>
            {
                await operation().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not StorageException)
        {
            if (TransformIntoStorageException(ex, errorMessage) is { } storageException)
            {
                throw storageException;
            }
        }
    }

    /// <summary>
    /// Same flow as the void overload, but a "not an error" report is not tolerated, because no
    /// valid result exists to return.
    /// </summary>
    private async Task<T> WrapWithInvalidOperationRetry<T>(Func<Task<T>> operation, Func<string> errorMessage)
    {
        try
        {
            GuardUpdateAgainstForeignTransaction();
            var retryPolicy = InvalidOperationRetryPipelineBuilder.Build();
            return await retryPolicy.ExecuteAsync(async _ =>
            {
                return await operation().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not StorageException)
        {
            if (TransformIntoStorageException(ex, errorMessage, false) is { } storageException)
            {
                throw storageException;
            }
            // Compiler is not aware of abort via exception in TransformIntoStorageException
            // Method doesn't really succeed, but we cannot give back a valid result either
            throw new StorageException(errorMessage(), ex);
        }
    }

    private async Task SavePlotIdentifierData(TraitDataBase traitData, string identifierName, PlotKey plotKey)
    {
        await WrapWithInvalidOperationRetry(async () =>
        {
            var plotRecordId = MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow);
            Record? plotRecord = await LookupAsync<Record>(plotRecordId).ConfigureAwait(false);

            // A missing plot is first created as Active, then read back so the identifier can be
            // written onto the stored record.
            if (plotRecord == null)
            {
                await SavePlot(new ELBELIA.Alta.Map.Plot(plotKey) { Status = PlotStatus.Active }).ConfigureAwait(false);
                plotRecord = await LookupAsync<Record>(plotRecordId).ConfigureAwait(false);
            }

            if (plotRecord == null) throw new InvalidOperationException("Plot record must be created before saving identifier data.");

            // The identifier itself must already exist in the template; only its plot record type
            // entry is created on demand.
            if (await Template.GetTraitByName(identifierName, MirusTraitType.Identifier).ConfigureAwait(false) is not { } trait)
                throw new ArgumentException("The specified identifier was not found.", nameof(identifierName));

            var recordTypeTrait = await Template.GetOrAddRecordTypeTrait(MirusTemplate.TemplateRecordType.Plot, MirusTraitType.Identifier, identifierName).ConfigureAwait(false);

            // An existing value is replaced; otherwise it is added. Either way the whole record is
            // written with Update.
            Record updatedRecord = plotRecord.TraitData.ContainsKey(identifierName)
                ? plotRecord.ReplaceTraitData(recordTypeTrait, traitData)
                : plotRecord.With(recordTypeTrait, traitData);

            await Update(updatedRecord).ConfigureAwait(false);
        }, () => "Saving plot identifier data failed").ConfigureAwait(false);

        // The event key carries only the identifier name and the plot, since identifiers have no
        // repetition.
        await IdentifierDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<IdentifierDataKey>(new IdentifierDataKey(identifierName, plotKey))).ConfigureAwait(false);
    }

    private async Task SavePlotTraitData(TraitDataBase traitData, string traitName, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        await WrapWithInvalidOperationRetry(async () =>
        {
            // The plot data record is keyed by plot and repetition, so each repetition keeps its
            // own set of trait values.
            var plotDataRecordId = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId);
            var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
            var dataRecordTypeTrait = await Template.GetOrAddRecordTypeTrait(MirusTemplate.TemplateRecordType.PlotData, MirusTraitType.Trait, traitName).ConfigureAwait(false);
            if (plotDataRecord == null)
            {
                // As with cycle data, a missing record is inserted together with its first value
                // in a single write.
                var initialValue = (await CreatePlotDataRecord(plotKey, repetitiveId).ConfigureAwait(false))
                    .With(dataRecordTypeTrait, traitData);
                await Insert(initialValue).ConfigureAwait(false);
                await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(new TraitDataKey(traitName, repetitiveId, plotKey))).ConfigureAwait(false);
            }
            else if (plotDataRecord.TraitData.ContainsKey(traitName))
            {
                var recordInfo = plotDataRecord.ReplaceTraitData(dataRecordTypeTrait, traitData);
                await Update(recordInfo).ConfigureAwait(false);
            }
            else
            {
                var recordInfo = plotDataRecord.With(dataRecordTypeTrait, traitData);
                await Update(recordInfo).ConfigureAwait(false);
            }
        }, () => "Saving plot trait data failed").ConfigureAwait(false);

        // Raised after the retried write completes, for the same trait, repetition and plot that
        // were written.
        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(new TraitDataKey(traitName, repetitiveId, plotKey))).ConfigureAwait(false);
    }
    #endregion
}
