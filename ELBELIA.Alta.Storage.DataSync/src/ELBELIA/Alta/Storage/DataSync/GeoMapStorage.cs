/*
 * Adapts a synchronizable record store to the map-project storage interfaces, keyed by one project
 * identifier. Identifier and trait definitions are read, added and deleted through the Template
 * object, which is given this same storage. Plot values are read by looking up records whose ids
 * the static MirusTemplate helpers build from plot range and row, repetitive id and cycle numbers.
 * Deletions of definitions run inside WrapInTransaction, and the matching event is raised only
 * after the awaited storage step returns. The name "RangeRow" is handled here as a reserved
 * identifier, and a sync always pulls the template before records.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;
using Polly;
using NetTopologySuite.IO;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using Trait = ELBELIA.Alta.Map.Trait;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage, IGeoMapStorage
{
    /// <summary>
    /// 0.4572 metres is exactly 18 inches; the stack alley default below is twice this figure.
    /// </summary>
    public const double DefaultAlleyLengthMeters = 0.4572;
    public const double DefaultStackAlleyLength = 0.9144;
    public const bool DefaultHasStackedPlots = false;
    public const int DefaultPlotsPerStack = 1;
    public const int DefaultRowsPerPlot = 2;
    private static readonly TrackContractResolver TrackContractResolverInstance;
    private readonly ILogger _logger;
    private readonly GeoJsonWriter _geoJsonWriter = new();
    private static readonly ResiliencePipelineBuilder InvalidOperationRetryPipelineBuilder;

    /// <summary>
    /// Private, so callers cannot construct an instance directly; the template is built with this
    /// instance, so every template read or write goes through this store.
    /// </summary>
    private GeoMapStorage(MapProjectIdentifier mapProjectIdentifier, ILogger logger)
        : base(logger)
    {
        _logger = logger;
        Template = new MirusTemplate(this);
        MapProjectIdentifier = mapProjectIdentifier;
    }

    /// <summary>
    /// Shared by all identifier and trait members below; it is set once in the constructor and
    /// never replaced.
    /// </summary>
    internal MirusTemplate Template { get; }
    /// <summary>
    /// Returns this same object, so the blob client and the map storage share one connection state.
    /// </summary>
    public IBlobStorageClient BlobStorageClient => this;

    /// <summary>
    /// The third argument to SynchronizeAsync is always false here; push, pull and attachment
    /// pushing come from options.
    /// </summary>
    public async Task Sync(SynchronizeOptions options, CancellationToken? cancellationToken = null)
    {
        // Ensure that the template is pulled before pulling records.
        await base.PullTemplateAsync().ConfigureAwait(false);
        await SynchronizeAsync(options.Push, options.Pull, false, options.PushAttachments, cancellationToken);
    }

    /// <summary>
    /// Pulls only the Setting table; SettingChanged is not raised by this method.
    /// </summary>
    public Task SyncSettings()
    {
        return base.PullTable<Setting>();
    }

    /// <summary>
    /// In this code, identifier deletions, identifier saves and identifier-data deletions raise
    /// these events, each after its storage call has finished.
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

    /// <summary>
    /// Set once in the constructor and read-only afterwards.
    /// </summary>
    public MapProjectIdentifier MapProjectIdentifier { get; }

    /// <summary>
    /// If the lookup throws, no transaction starts and no event fires; the failure message is built
    /// by a delegate, so the string is only formatted when needed.
    /// </summary>
    public async Task DeleteIdentifier(string identifierName)
    {
        var trait = await GetIdentifierOrThrow(identifierName)
            .ConfigureAwait(false);
        await WrapInTransaction(() => Template.DeleteTrait(trait), () => $"Deleting the identifier {identifierName} failed")
            .ConfigureAwait(false);
        await IdentifierDeleted.InvokeAsync(this, new IdentifierDeletedEventArgs(identifierName))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The change event carries the key that was passed in, so subscribers can tell which plot and
    /// identifier were cleared.
    /// </summary>
    public async Task DeleteIdentifierData(IdentifierDataKey identifierDataKey)
    {
        await DeletePlotIdentifierData(identifierDataKey.IdentifierName, identifierDataKey.PlotKey)
            .ConfigureAwait(false);
        await IdentifierDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<IdentifierDataKey>(identifierDataKey))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The result always contains a RangeRow entry. If the store holds "Variety" and "Entry", the
    /// list is those two followed by the reserved RangeRow. The name check is case-sensitive, so a
    /// stored "rangerow" does not prevent the reserved one from being added.
    /// </summary>
    public async Task<IReadOnlyList<Identifier>> GetAllIdentifiers()
    {
        var identifiers = (await GetTraits(new TraitQuery()).ConfigureAwait(false)).ToIdentifierList(_logger)
            .ToList();
        if (!identifiers.Any(i => i.Name == "RangeRow"))
        {
            identifiers.Add(ReservedIdentifiers.RangeRowIdentifier);
        }

        return identifiers;
    }

    /// <summary>
    /// The template is checked first, so a stored identifier named RangeRow takes precedence over
    /// the reserved one; any other unknown name yields null.
    /// </summary>
    public async Task<Identifier?> GetIdentifier(string identifierName)
    {
        var trait = await Template.GetTraitByName(identifierName, MirusTraitType.Identifier)
            .ConfigureAwait(false);
        if (trait != null)
        {
            return trait.ToIdentifier(_logger);
        }

        if (identifierName == "RangeRow")
        {
            return ReservedIdentifiers.RangeRowIdentifier;
        }

        return null;
    }

    /// <summary>
    /// RangeRow and StdId never have stored data here, so they return null without a lookup.
    /// Otherwise the record id comes from the plot's range and row, and null is returned if the
    /// record or its cleaned trait data is missing.
    /// </summary>
    public async Task<IdentifierData?> GetIdentifierData(IdentifierDataKey identifierDataKey)
    {
        if (identifierDataKey.IdentifierName is "RangeRow" or "StdId")
        {
            return null;
        }

        var plotRecord = await LookupAsync<Record>(MirusTemplate.GetPlotRecordId(identifierDataKey.PlotKey.PlotRange,
                identifierDataKey.PlotKey.PlotRow))
            .ConfigureAwait(false);
        return plotRecord?.GetCleanTraitData(identifierDataKey)?.ToIdentifierData(identifierDataKey);
    }

    /// <summary>
    /// A missing plot record gives an empty list rather than null, so callers can enumerate the
    /// result directly.
    /// </summary>
    public async Task<IReadOnlyList<IdentifierData>> GetIdentifierDataForPlot(PlotKey plotKey)
    {
        var plotRecord = await LookupAsync<Record>(MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow))
            .ConfigureAwait(false);
        if (plotRecord == null)
        {
            return Array.Empty<IdentifierData>();
        }

        var plotDataList = await plotRecord.TraitData.Values.ToIdentifierDataList(Template, plotKey)
            .ToListAsync()
            .ConfigureAwait(false);
        return plotDataList;
    }

    /// <summary>
    /// Saving the reserved RangeRow is a silent no-op and raises no IdentifierSaved event.
    /// </summary>
    public async Task SaveIdentifier(Identifier identifier)
    {
        // ignore reserved range row identifier
        if (identifier.Name == "RangeRow")
        {
            return;
        }

        var trait = await Template.GetOrAddIdentifier(identifier)
            .ConfigureAwait(false);
        await IdentifierSaved.InvokeAsync(this, new IdentifierSavedEventArgs(identifier))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each typed overload wraps the single value in a one-element trait-data object and passes it
    /// to SavePlotIdentifierData. Double values become DecimalTraitData, and int values become
    /// NumberTraitData. The identifier must already exist, since the lookup runs first.
    /// </summary>
    public async Task SaveIdentifierData(string value, IdentifierDataKey identifierDataKey)
    {
        var trait = await GetIdentifierOrThrow(identifierDataKey.IdentifierName)
            .ConfigureAwait(false);
        var traitData = new StringTraitData(trait, null, [value]);
        await SavePlotIdentifierData(traitData, identifierDataKey.IdentifierName, identifierDataKey.PlotKey)
            .ConfigureAwait(false);
    }

    public async Task SaveIdentifierData(DateTime value, IdentifierDataKey identifierDataKey)
    {
        var trait = await GetIdentifierOrThrow(identifierDataKey.IdentifierName)
            .ConfigureAwait(false);
        var traitData = new DateTimeTraitData(trait, null, [value]);
        await SavePlotIdentifierData(traitData, identifierDataKey.IdentifierName, identifierDataKey.PlotKey)
            .ConfigureAwait(false);
    }

    public async Task SaveIdentifierData(double value, IdentifierDataKey identifierDataKey)
    {
        var trait = await GetIdentifierOrThrow(identifierDataKey.IdentifierName)
            .ConfigureAwait(false);
        var traitData = new DecimalTraitData(trait, null, [value]);
        await SavePlotIdentifierData(traitData, identifierDataKey.IdentifierName, identifierDataKey.PlotKey)
            .ConfigureAwait(false);
    }

    public async Task SaveIdentifierData(int value, IdentifierDataKey identifierDataKey)
    {
        var trait = await GetIdentifierOrThrow(identifierDataKey.IdentifierName)
            .ConfigureAwait(false);
        var traitData = new NumberTraitData(trait, null, [value]);
        await SavePlotIdentifierData(traitData, identifierDataKey.IdentifierName, identifierDataKey.PlotKey)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Saves run one at a time, and the progress callback fires once after each save. Three entries
    /// give three callbacks, and an empty dictionary gives none. If a save throws, the remaining
    /// entries are skipped and no callback fires for the failed entry.
    /// </summary>
    public async Task SaveIdentifierData(string identifierName, Dictionary<PlotKey, string> values, Action progressHandler)
    {
        foreach (var identifierData in values)
        {
            await SaveIdentifierData(identifierData.Value, new IdentifierDataKey(identifierName, identifierData.Key))
                .ConfigureAwait(false);
            progressHandler.Invoke();
        }
    }

    /// <summary>
    /// Mirrors DeleteIdentifier, but the lookup is by trait name, and TraitDeleted is raised after
    /// the transaction.
    /// </summary>
    public async Task DeleteTrait(string traitName)
    {
        var trait = await GetTraitOrThrow(traitName)
            .ConfigureAwait(false);
        await WrapInTransaction(() => Template.DeleteTrait(trait), () => $"Deleting the trait {traitName} failed")
            .ConfigureAwait(false);
        await TraitDeleted.InvokeAsync(this, new TraitDeletedEventArgs(traitName))
            .ConfigureAwait(false);
    }

    public async Task DeletePlotData(TraitDataKey traitDataKey)
    {
        await DeletePlotTraitData(traitDataKey)
            .ConfigureAwait(false);
        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(traitDataKey))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Grain gage values are read from the plot data record with RepetitiveId.None. A missing
    /// record yields an object with three null fields, so the result itself is never null.
    /// </summary>
    public async Task<GrainGageData> GetAllGrainGageData(PlotKey plotKey)
    {
        var plotRecordId = MirusTemplate.GetPlotDataRecordId(plotKey, RepetitiveId.None);
        var plotDataRecord = await LookupAsync<Record>(plotRecordId)
            .ConfigureAwait(false);
        return plotDataRecord == null ? new GrainGageData(null, null, null) : plotDataRecord.GetGrainGageData();
    }

    /// <summary>
    /// The QuickNote template trait is removed by a case-insensitive id comparison before
    /// conversion, so it never appears among the user-visible traits.
    /// </summary>
    public async Task<IReadOnlyList<Trait>> GetAllTraits()
    {
        var traits = await GetTraits(new TraitQuery()).ConfigureAwait(false);
        var quickNoteId = MirusTemplate.GetTemplateTraitId(MirusTemplate.TemplateRecordTypeTrait.QuickNote);
        var quickNoteExclusion = traits.Where(t => !t.Id.EqualsIgnoreCase(quickNoteId));
        return quickNoteExclusion.ToMirusTraitList(_logger)
            .ToList();
    }

    /// <summary>
    /// Cycle numbers start at 1; 0 or any negative value throws and points the caller to
    /// GetPlotData, which reads the non-cycle record.
    /// </summary>
    public async Task<TraitData?> GetCycleData(TraitDataKey traitDataKey, int cycleNumber)
    {
        if (cycleNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cycleNumber), "Use GetPlotData instead");
        }

        var recordId = MirusTemplate.GetCycleDataRecordId(traitDataKey.PlotKey, cycleNumber, traitDataKey.RepetitiveId);
        var cycleDataRecord = await LookupAsync<Record>(recordId)
            .ConfigureAwait(false);

        if (cycleDataRecord == null)
        {
            return null;
        }

        // Null is returned both when the record is missing and when it holds no cleaned data for
        // the key; otherwise the last-modified user is attached to the result.
        var lastModifiedUser = await GetLastModifiedUser(cycleDataRecord)
            .ConfigureAwait(false);
        return cycleDataRecord.GetCleanTraitData(traitDataKey)?.ToTraitData(traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId, lastModifiedUser);
    }

    /// <summary>
    /// Same lookup, null checks and user attachment as GetCycleData, but the record id uses only
    /// the plot and repetitive id.
    /// </summary>
    public async Task<TraitData?> GetPlotData(TraitDataKey traitDataKey)
    {
        var recordId = MirusTemplate.GetPlotDataRecordId(traitDataKey.PlotKey, traitDataKey.RepetitiveId);
        var plotDataRecord = await LookupAsync<Record>(recordId)
            .ConfigureAwait(false);

        if (plotDataRecord == null)
        {
            return null;
        }

        var lastModifiedUser = await GetLastModifiedUser(plotDataRecord)
            .ConfigureAwait(false);
        return plotDataRecord.GetCleanTraitData(traitDataKey)?.ToTraitData(traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId, lastModifiedUser);
    }

    /// <summary>
    /// The cycle and sub-cycle numbers are not range-checked here; they go straight into the record
    /// id.
    /// </summary>
    public async Task<TraitData?> GetSubCycleData(TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var recordId = MirusTemplate.GetSubCycleDataRecordId(traitDataKey.PlotKey, cycleNumber, subCycleNumber, traitDataKey.RepetitiveId);
        var subCycleDataRecord = await LookupAsync<Record>(recordId)
            .ConfigureAwait(false);

        if (subCycleDataRecord == null)
        {
            return null;
        }

        var lastModifiedUser = await GetLastModifiedUser(subCycleDataRecord)
            .ConfigureAwait(false);
        return subCycleDataRecord.GetCleanTraitData(traitDataKey)?.ToTraitData(traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId, lastModifiedUser);
    }

    public async Task<double?> GetMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var recordId = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(recordId).ConfigureAwait(false);
        if (plotDataRecord == null)
        {
            return null;
        }

        var cleanTraitData = plotDataRecord
            .GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotDataMoisture);
        var moistureValueObject = cleanTraitData
            ?.GetValues()
            .FirstOrDefault();
        return moistureValueObject != null ? Convert.ToDouble(moistureValueObject) : null;
    }

    /// <summary>
    /// An unknown trait name gives an empty list. Otherwise plot data records whose value for this
    /// trait is not null or empty are searched.
    /// </summary>
    public async Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string repetitiveTraitName, bool includeToday)
    {
        var traits = await Template.GetTraitByName(repetitiveTraitName, MirusTraitType.Trait)
            .ConfigureAwait(false);
        if (traits is null)
        {
            return Array.Empty<RepetitiveId>();
        }

        var recordQuery = new RecordQuery
        {
            RecordTypeFilters = [MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)],
            TraitFilters =
            [
                new TraitFilter(traits.Id, null)
                {
                    Comparison = Comparison.IsNotNullOrEmpty
                }
            ]
        };
        var records = await SearchRecords(recordQuery).ConfigureAwait(false);
        // A missing repetitive id is replaced by RepetitiveId.None, and then only ids whose
        // HasValue is true are kept. Distinct collapses repeats, so two records dated the same day
        // count once.
        var repetitiveIds = records.Select(@record => (RepetitiveId?)@record.GetRepetitiveIdValue() ?? RepetitiveId.None)
            .Where(repetitiveId => repetitiveId.HasValue)
            .Distinct()
            .ToList();

        // Today is added only when requested and not already present. Sorting runs afterwards, so
        // Today takes its ordered place instead of always being last.
        var today = RepetitiveId.Today;
        if (includeToday && !repetitiveIds.Contains(today))
        {
            repetitiveIds.Add(today);
        }

        repetitiveIds.Sort();

        return repetitiveIds;
    }

    /// <summary>
    /// The query pairs the plot record id with the PlotData record type, and the same repetitive-id
    /// extraction as GetRepetitiveIds is used.
    /// </summary>
    public async Task<RepetitiveId> GetLatestRepetitiveId(PlotKey plotKey)
    {
        var recordQuery = new RecordQuery
        {
            RecordId = MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow),
            RecordTypeFilters = [MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)]
        };
        var records = await SearchRecords(recordQuery).ConfigureAwait(false);
        var repetitiveIds = records.Select(@record => @record.GetRepetitiveIdValue())
            .Where(repetitiveId => repetitiveId.HasValue)
            .Distinct()
            .ToList();

        // With no matching records, or none carrying a value, RepetitiveId.None is returned
        // instead of letting Max throw on an empty sequence.
        if (repetitiveIds.Count == 0)
        {
            return RepetitiveId.None;
        }

        // The largest underlying value wins and is cast back to RepetitiveId; ties cannot occur
        // because of Distinct.
        return (RepetitiveId)repetitiveIds.Where(x => x.HasValue)
            .Max(x => x!.Value);
    }
}
