/*
 * Saves typed plot trait values, reads and writes named map settings, and looks up plots, plot
 * data and templates for the map storage. Each typed save resolves or creates a trait of the
 * matching data type, wraps the single value in trait data and passes it to SavePlotTraitData.
 * Writes run through WrapInTransaction with a lazily built failure message, and several of them
 * then raise an event (SettingChanged, PlotDeleted, QuickNoteChanged, TemplateChanged) once the
 * write has been awaited. Reads locate records by ids that MirusTemplate builds from a plot key
 * and repetitive id, or search PlotData records by a sequence-number trait. Missing settings and
 * records fall back to null or defaults such as an empty string, an empty list or a 1x1 map info.
 */
using System;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using System.Linq;
using System.Collections.Immutable;
using System.Collections.Generic;
using ELBELIA.Devices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using Trait = ELBELIA.Alta.Map.Trait;
using Template = ELBELIA.Alta.Map.Template;
using Plot = ELBELIA.Alta.Map.Plot;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;
using Record = DorneBex.DataSync.Model.Record;
using Setting = DorneBex.DataSync.Model.Setting;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage, IGeoMapStorage
{
    #region Public Methods

    /// <inheritdoc />
    public async Task SavePlotData(DateTime value, TraitDataKey traitDataKey)
    {
        // The trait is resolved or created with the DateTime data type before the data is built,
        // so the stored value matches its trait; the trait data carries a one-element value list.
        DorneBex.DataSync.Model.Trait trait = await GetOrAddTrait(traitDataKey.TraitName, ELBELIA.Alta.Map.DataType.DateTime).ConfigureAwait(false);
        DateTimeTraitData traitData = new(trait, null, [value]);
        await SavePlotTraitData(traitData, traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SavePlotData(double value, TraitDataKey traitDataKey)
    {
        // A double is stored as DecimalTraitData on a Float trait, while an int below becomes
        // NumberTraitData on an Int trait.
        DorneBex.DataSync.Model.Trait trait = await GetOrAddTrait(traitDataKey.TraitName, ELBELIA.Alta.Map.DataType.Float).ConfigureAwait(false);
        DecimalTraitData traitData = new(trait, null, [value]);
        await SavePlotTraitData(traitData, traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SavePlotData(int value, TraitDataKey traitDataKey)
    {
        DorneBex.DataSync.Model.Trait trait = await GetOrAddTrait(traitDataKey.TraitName, ELBELIA.Alta.Map.DataType.Int).ConfigureAwait(false);
        NumberTraitData traitData = new(trait, null, [value]);
        await SavePlotTraitData(traitData, traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task SaveWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId) =>
        SavePlotData(value,
            new TraitDataKey(MirusTemplate.GetTemplateRecordTypeTraitId(
                MirusTemplate.TemplateRecordTypeTrait.PlotDataWeight), repetitiveId, plotKey));


    /// <inheritdoc />
    public Task ClearCollectionInfo() =>
        Task.WhenAll(DeleteSetting("CurrentCollectionMode"),
            DeleteSetting("CurrentMoistureCurveName"), DeleteSetting("CurrentTemplateName"));

    /// <inheritdoc />
    public Task<CollectionMode?> GetCurrentCollectionMode() => GetSetting<CollectionMode?>("CurrentCollectionMode");

    /// <inheritdoc />
    public async Task<string> GetCurrentMoistureCurveName() =>
        await GetSetting<string>("CurrentMoistureCurveName").ConfigureAwait(false) ?? string.Empty;

    /// <inheritdoc />
    public async Task<Template?> GetCurrentTemplate()
    {
        // An unset template name returns null without a template lookup.
        string? templateName = await GetSetting<string>("CurrentTemplateName").ConfigureAwait(false);
        if (templateName is null)
        {
            return null;
        }

        // This can still be null when the named template no longer exists in the Templates
        // settings.
        return await GetTemplate(templateName).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<int> GetLastSequenceNumber(NavigationOrder navigationOrder)
    {
        // Only NoteTaking and Harvest have a stored last sequence number; any other order throws
        // before storage is touched.
        string key = navigationOrder switch
        {
            NavigationOrder.NoteTaking => "CurrentNoteTakingSequenceNumber",
            NavigationOrder.Harvest => "CurrentHarvestSequenceNumber",
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder))
        };

        return GetSetting<int>(key);
    }

    /// <inheritdoc />
    public Task SetCurrentCollectionMode(CollectionMode? collectionMode) =>
        WrapInTransaction(() => SaveSettingAsync("CurrentCollectionMode", null, collectionMode), () => "Saving the current collection mode failed");

    /// <inheritdoc />
    public Task SetCurrentMoistureCurveName(string moistureCurveName) =>
        WrapInTransaction(() => SaveSettingAsync("CurrentMoistureCurveName", null, moistureCurveName), () => "Saving the current moisture curve failed");

    /// <inheritdoc />
    public Task SetCurrentTemplateName(string templateName) =>
        WrapInTransaction(() => SaveSettingAsync("CurrentTemplateName", null, templateName), () => "Saving the current template failed");


    /// <inheritdoc />
    public async Task<T> GetSetting<T>(string name, Func<string, T>? converter)
    {
        // Without a converter this defers to the typed GetSetting; with one, the project setting
        // is read as a raw string and converted here.
        if (converter is null)
        {
            return await GetSetting<T>(name).ConfigureAwait(false);
        }

        Setting? setting = await GetSetting(name, null, SettingType.Project).ConfigureAwait(false);
        string? value = setting?.GetValue<string?>();
        // A null or empty string yields default(T) and the converter is never called, so a setting
        // of "" gives default while "42" with int.Parse gives 42.
        return string.IsNullOrEmpty(value) ? default! : converter(value);
    }

    /// <inheritdoc />
    public async Task<T> GetSetting<T>(string name, Func<string, Task<T>>? converter)
    {
        if (converter is null)
        {
            return await GetSetting<T>(name).ConfigureAwait(false);
        }

        Setting? setting = await GetSetting(name, null, SettingType.Project).ConfigureAwait(false);
        string? value = setting?.GetValue<string?>();
        // Same rule as the synchronous converter overload, awaiting the converter only for a
        // non-empty value.
        return string.IsNullOrEmpty(value) ? default! : await converter(value).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> HasSetting(string name)
    {
        Setting? setting = await GetSetting(name, null, SettingType.Project).ConfigureAwait(false);
        // A setting that exists but has a null Value counts as absent.
        return setting?.Value is not null;
    }

    /// <inheritdoc />
    public async Task SaveSetting(string name, string value)
    {
        await WrapInTransaction(() => SaveSettingAsync(name, null, value), () => $"Saving the {name} setting failed")
            .ConfigureAwait(false);
        // SettingChanged is raised only after the transaction task has been awaited, so listeners
        // read the new value.
        await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AddOrUpdateExecutedNavigations(ExecutedNavigationData executedNavigationData)
    {
        IReadOnlyList<ExecutedNavigationData> existingNavigations = await GetExecutedNavigations().ConfigureAwait(false);
        List<ExecutedNavigationData> executedNavigations = existingNavigations.ToList();
        // Remove then Add moves an equal entry to the end instead of duplicating it, using the
        // equality of ExecutedNavigationData.
        _ = executedNavigations.Remove(executedNavigationData);
        executedNavigations.Add(executedNavigationData);
        // The whole list is rewritten as the single ExecutedNavigations setting.
        await WrapInTransaction(() => SaveSettingAsync("ExecutedNavigations", null, executedNavigations) ,() => "Saving executed navigations failed")
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeletePlot(PlotKey plotKey)
    {
        // The plot record id is built from range and row only, not from a repetitive id.
        Record? plotRecord = await LookupAsync<Record>(
                MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow))
            .ConfigureAwait(false);

        if (plotRecord is null)
        {
            // A missing plot returns quietly and raises no PlotDeleted event.
            return;
        }

        await WrapInTransaction(() => Delete(plotRecord), () => $"Deleting the plot failed").ConfigureAwait(false);
        // PlotDeleted is raised after the delete task has been awaited.
        await PlotDeleted.InvokeAsync(this, new PlotDeletedEventArgs(plotKey)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        await DeletePlotTraitData(MirusTemplate.TemplateRecordTypeTrait.QuickNote, plotKey, repetitiveId)
            .ConfigureAwait(false);
        // Deletion is reported as a QuickNoteChanged with an empty note, so listeners handle it
        // like clearing the text.
        await QuickNoteChanged.InvokeAsync(this,
            new QuickNoteChangedEventArgs(plotKey, string.Empty, repetitiveId)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteSetting(string name)
    {
        await WrapInTransaction(() => DeleteMapSetting(name, null, default), () => $"Deleting the {name} setting failed")
            .ConfigureAwait(false);
        await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteSubMapInfo(SubMapIdentifier name)
    {
        // A None identifier or one without a value skips the lookup entirely.
        if (name.IsNone || name.Value is null)
        {
            return;
        }

        Record? subMapInfoRecord = await LookupAsync<Record>(MirusTemplate.GetSubMapInfoRecordId(name.Value))
            .ConfigureAwait(false);

        // A missing sub map record is not an error; nothing is deleted.
        if (subMapInfoRecord is null)
        {
            return;
        }

        await WrapInTransaction(() => Delete(subMapInfoRecord), () => $"Deleting the {name} sub map failed").ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteTemplate(string templateName)
    {
        // The template is read before deletion so the change event can carry it; the delete is
        // attempted even when it was not found.
        Template? existingTemplate = await GetTemplate(templateName).ConfigureAwait(false);
        await WrapInTransaction(() => DeleteSetting("Templates", templateName), () => $"Deleting the {templateName} template failed").ConfigureAwait(false);

        if (existingTemplate is not null)
        {
            // The same template is passed as both arguments of the event.
            await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(existingTemplate, existingTemplate))
                .ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Template>> GetAllTemplates()
    {
        // All traits are loaded once and shared by every template conversion below.
        IReadOnlyList<Trait> allMirusTraits = await GetAllTraits().ConfigureAwait(false);
        IReadOnlyCollection<Setting> templateSettings = await GetSettings("Templates").ConfigureAwait(false);

        // Settings whose value does not deserialize, or whose conversion yields null, are dropped
        // by OfType.
        return templateSettings
            .Select(templateSetting => templateSetting.GetValue<InternalTemplate>()?.ToTemplate(allMirusTraits.ToList(), _logger)!)
            .OfType<Template>().ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ExecutedNavigationData>> GetExecutedNavigations()
    {
        List<ExecutedNavigationData>? settingValues = await GetSetting<List<ExecutedNavigationData>>("ExecutedNavigations").ConfigureAwait(false);
        // An unset setting gives an empty list, so callers never receive null.
        return settingValues ?? [];
    }

    /// <inheritdoc />
    public async Task<MapInfo> GetMapInfo() =>
        await GetSetting<MapInfo?>("MapInfo")
            .ConfigureAwait(false) ??
        new MapInfo(MapProjectIdentifier.Name, new MapSize(1, 1), new PlotPosition(1, 1));

    /// <inheritdoc />
    public async Task<int?> GetObserverForPlot(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // Observer data lives on the PlotData record for this plot and repetition, not on the plot
        // record.
        string id = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId);
        Record? record = await LookupAsync<Record>(id).ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        // Only the first value of the Observer trait is used; a missing trait or value gives null.
        object? value = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.Observer)?.GetValues()
            .FirstOrDefault();
        // Convert.ToInt32 accepts any convertible value, so a boxed long or a numeric string also
        // works.
        return value is not null ? Convert.ToInt32(value) : null;
    }

    /// <inheritdoc />
    public async Task<Plot?> GetPlot(PlotKey plotKey)
    {
        string id = MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow);
        Record? record = await LookupAsync<Record>(id).ConfigureAwait(false);
        // A missing plot record yields null rather than an exception.
        return record?.ToPlot(_logger);
    }

    /// <inheritdoc />
    public async Task<Plot?> GetPlot(int sequenceNumber, NavigationOrder navigationOrder)
    {
        // No record with this sequence number means no plot lookup is made.
        PlotKey? plotKey = await GetPlotKey(sequenceNumber, navigationOrder).ConfigureAwait(false);

        if (plotKey is null)
        {
            return null;
        }

        return await GetPlot(plotKey).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<PlotKey?> GetPlotKey(int sequenceNumber, NavigationOrder navigationOrder)
    {
        // Each navigation order searches its own sequence-number trait; other orders throw.
        string traitName = navigationOrder switch
        {
            NavigationOrder.NoteTaking => MirusTemplate.GetTemplateTraitId(
                MirusTemplate.TemplateRecordTypeTrait.NoteTakingSequenceNumber),
            NavigationOrder.Harvest => MirusTemplate.GetTemplateTraitId(
                MirusTemplate.TemplateRecordTypeTrait.HarvestSequenceNumber),
            _ => throw new ArgumentOutOfRangeException(nameof(navigationOrder))
        };

        // The search is limited to PlotData records whose sequence trait equals the requested
        // number exactly.
        RecordQuery recordQuery = new()
        {
            RecordTypeFilters =
            [
                MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)
            ],
            TraitFilters =
            [
                new TraitFilter(traitName, sequenceNumber)
                {
                    Comparison = Comparison.Equal
                }
            ]
        };

        IReadOnlyList<Record> quickSearch = await SearchRecords(recordQuery).ConfigureAwait(false);
        // Only the first match is used, and the plot key is parsed back from that record's id; no
        // match gives null.
        return quickSearch.Any() ? MirusTemplate.GetPlotKeyFromPlotDataRecordId(quickSearch.First().Id) : null;
    }

    /// <inheritdoc />
    public async Task<string> GetQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // Each step is null-conditional, so a missing record, trait or value ends as null and then
        // an empty string.
        string? valuesString = (await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId))
                .ConfigureAwait(false))?.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.QuickNote)?.GetValues()
            .FirstOrDefault()?.ToString();
        valuesString ??= string.Empty;

        return valuesString;
    }

    /// <inheritdoc />
    public async Task<int?> GetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder,
        RepetitiveId repetitiveId)
    {
        Record? plotDataRecord = await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId))
            .ConfigureAwait(false);
        if (plotDataRecord is null)
        {
            // No PlotData record for this plot and repetition gives null instead of a number.
            return null;
        }

        // The record picks the trait that belongs to the requested navigation order.
        return plotDataRecord.GetSequenceNumber(navigationOrder);
    }
    #endregion Public Methods
}
