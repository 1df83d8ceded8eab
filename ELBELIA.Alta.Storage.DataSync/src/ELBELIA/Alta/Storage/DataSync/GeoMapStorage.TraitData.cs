/*
 * Reads and writes per-plot trait values held as data sync records. Each plot and repetitive id
 * maps to one plot-data record, and cycle and sub-cycle values go to their own records keyed by
 * cycle number. Reads either look up that single record by id or search all plot-data records
 * under the plot's record id. Bulk writes group incoming values by repetitive id, load or create
 * the record, merge each trait into it, and insert or update it. Only after every group is written
 * do they raise TraitDataChanged once per incoming value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Point = NetTopologySuite.Geometries.Point;
using Trait = ELBELIA.Alta.Map.Trait;
using DataType = ELBELIA.Alta.Map.DataType;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using Polly;
using static ELBELIA.Alta.Storage.DataSync.MirusTemplate;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, IMapSettingStore, IGeoMapStorage, ICloudMapStorage
{
    #region ---------- Public Entities - Property Data ----------

    /// <summary>
    /// Searches every PlotData record under the plot and takes the one with the largest repetitive
    /// id value. It then returns that record's sequence number for the given navigation order.
    /// </summary>
    public async Task<int?> GetLatestSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder)
    {
        var query = new RecordQuery
        {
            RecordId = GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow),
            RecordTypeFilters = [GetRecordTypeId(TemplateRecordType.PlotData)]
        };

        var results = await SearchRecords(query).ConfigureAwait(false);

        // An empty search means no data has been saved for the plot yet, so null is returned
        // instead of a sequence number.
        if (!results.Any())
        {
            return null;
        }

        var latestPlotDataRecord = results.MaxBy(static record => record.GetRepetitiveIdValue());

        return latestPlotDataRecord?.GetSequenceNumber(navigationOrder);
    }

    /// <summary>
    /// Looks up the single plot-data record for this plot and repetitive id and reads the test
    /// weight trait. A missing record, a missing or deleted trait, or an empty value array all give
    /// null.
    /// </summary>
    public async Task<double?> GetTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord is null)
        {
            return null;
        }

        var weightTraitData = plotDataRecord.GetCleanTraitData(TemplateRecordTypeTrait.PlotDataTestWeight);
        if (weightTraitData is not null && ((object[])weightTraitData.GetValues()).FirstOrDefault() is { } value)
        {
            return Convert.ToDouble(value);
        }

        return null;
    }

    public async Task<Trait> GetTrait(string traitName)
    {
        // The ?. below makes an unknown trait name return null rather than throw.
        var dataSyncTrait = await Template.GetTraitByName(traitName, MirusTraitType.Trait).ConfigureAwait(false);
        return dataSyncTrait?.ToMirusTrait(_logger);
    }

    /// <summary>
    /// Uses the same PlotData search as GetLatestSequenceNumber but flattens every matching record
    /// into one list. A plot with no records yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TraitData>> GetTraitDataForPlot(PlotKey plotKey)
    {
        var query = new RecordQuery
        {
            RecordId = GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow),
            RecordTypeFilters = [GetRecordTypeId(TemplateRecordType.PlotData)]
        };

        var results = await SearchRecords(query).ConfigureAwait(false);

        var mirusTraitDataList = await results.ToAsyncEnumerable().SelectManyAwait(async plotDataRecord =>
        {
            // A record without a repetitive id value is reported under RepetitiveId.None, so its
            // values are still returned.
            var repetitiveId = plotDataRecord.GetRepetitiveIdValue() is { } value
                ? (RepetitiveId)value
                : RepetitiveId.None;

            // SelectManyAwait awaits each record's user lookup before moving to the next, so
            // records are processed one at a time in search order.
            var lastModifiedUser = await GetLastModifiedUser(plotDataRecord).ConfigureAwait(false);

            return plotDataRecord.TraitData.Values.ToTraitDataList(Template, plotKey, repetitiveId, lastModifiedUser);
        })
        .ToListAsync()
        .ConfigureAwait(false);
        
        return mirusTraitDataList;
    }

    public async Task<double?> GetWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord is null)
        {
            return null;
        }

        var weightTraitData = plotDataRecord.GetCleanTraitData(TemplateRecordTypeTrait.PlotDataWeight);
        if (weightTraitData is not null && ((object[])weightTraitData.GetValues()).FirstOrDefault() is { } value)
        {
            return Convert.ToDouble(value);
        }

        return null;
    }

    /// <summary>
    /// Needs the record to exist and all three of moisture, test weight and weight to be present.
    /// If any one is missing, the result is false.
    /// </summary>
    public async Task<bool> HasAllGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId)
            .ConfigureAwait(false);
        if (plotDataRecord is null)
        {
            return false;
        }
            
        var grainGageData = plotDataRecord.GetGrainGageData();
        return grainGageData is not null &&
            grainGageData.MoistureData.HasValue &&
            grainGageData.TestWeightData.HasValue &&
            grainGageData.WeightData.HasValue;
    }

    /// <summary>
    /// Builds the full trait data list, including a last-modified-user lookup per record, only to
    /// test whether it has at least one entry.
    /// </summary>
    public async Task<bool> HasAnyData(PlotKey plotKey)
    {
        var traitList = await GetTraitDataForPlot(plotKey).ConfigureAwait(false);
        return traitList.Any();
    }

    /// <summary>
    /// Unlike HasAllGrainGageData, this is true as soon as any one of the three grain gage values
    /// is present.
    /// </summary>
    public async Task<bool> HasAnyGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord is null)
        {
            return false;
        }
            
        var grainGageData = plotDataRecord.GetGrainGageData();
        return grainGageData.MoistureData.HasValue ||
            grainGageData.TestWeightData.HasValue ||
            grainGageData.WeightData.HasValue;
    }

    /// <summary>
    /// Passes the names of all custom traits in the template. With no custom traits, the name array
    /// is empty and the result is false.
    /// </summary>
    public Task<bool> HasCustomTraitData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return HasDataForAnyTrait(
            plotKey,
            repetitiveId,
            Template.GetCustomTraits().Select(trait => trait.Name).ToArray());
    }

    /// <summary>
    /// Every named trait must have clean data in the record. With no names at all, All over an
    /// empty array gives true whenever the record exists.
    /// </summary>
    public async Task<bool> HasDataForAllTraits(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traitNames)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord == null)
        {
            return false;
        }

        return traitNames.All(traitName => plotDataRecord.GetCleanTraitData(traitName) is not null);
    }

    /// <summary>
    /// At least one named trait must have clean data. With no names, Any gives false even when the
    /// record exists.
    /// </summary>
    public async Task<bool> HasDataForAnyTrait(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traitNames)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord == null)
        {
            return false;
        }

        return traitNames.Any(traitName => plotDataRecord.GetCleanTraitData(traitName) is not null);
    }

    /// <summary>
    /// Turns the excluded names into trait ids and looks for any non-deleted Mirus trait entry
    /// whose id is not among them. For example, excluding only Moisture gives true if the record
    /// also holds a live Height value.
    /// </summary>
    public async Task<bool> HasDataForTraitsOtherThan(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traitNames)
    {
        string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
        var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        if (plotDataRecord == null)
        {
            return false;
        }

        // Select is lazy, so the ids are regenerated for each Contains call below rather than
        // computed once.
        var traitIds = traitNames.Select(GenerateTraitId);
        return plotDataRecord.TraitData.Values.Any(d =>
            Template.IsMirusTraitData(d)
            && !d.Deleted
            && !traitIds.Contains(d.TraitId));
    }

    /// <summary>
    /// True exactly when the matching getter yields a value. The same pattern holds for test weight
    /// and weight below.
    /// </summary>
    public async Task<bool> HasMoistureData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var value = await GetMoistureData(plotKey, repetitiveId).ConfigureAwait(false);
        return value is not null;
    }

    public async Task<bool> HasTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var value = await GetTestWeightData(plotKey, repetitiveId).ConfigureAwait(false);
        return value is not null;
    }

    public async Task<bool> HasWeightData(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var value = await GetWeightData(plotKey, repetitiveId).ConfigureAwait(false);
        return value is not null;
    }

    /// <summary>
    /// The single-value cycle overloads each resolve or create the trait with the data type
    /// matching the argument type, wrap the value in a one-element trait data, and hand it to
    /// SaveCycleTraitData.
    /// </summary>
    public async Task SaveCycleData(string value, TraitDataKey traitDataKey, int cycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.String).ConfigureAwait(false);
        var traitData = new StringTraitData(trait, null, [value]);
        await SaveCycleTraitData(traitData, traitDataKey, cycleNumber).ConfigureAwait(false);
    }

    public async Task SaveCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.DateTime).ConfigureAwait(false);
        var traitData = new DateTimeTraitData(trait, null, [value]);
        await SaveCycleTraitData(traitData, traitDataKey, cycleNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// A double is stored under DataType.Float as DecimalTraitData, and an int under DataType.Int
    /// as NumberTraitData.
    /// </summary>
    public async Task SaveCycleData(double value, TraitDataKey traitDataKey, int cycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.Float).ConfigureAwait(false);
        var traitData = new DecimalTraitData(trait, null, [value]);
        await SaveCycleTraitData(traitData, traitDataKey, cycleNumber).ConfigureAwait(false);
    }

    public async Task SaveCycleData(int value, TraitDataKey traitDataKey, int cycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.Int).ConfigureAwait(false);
        var traitData = new NumberTraitData(trait, null, [value]);
        await SaveCycleTraitData(traitData, traitDataKey, cycleNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one cycle record per repetitive id found in the input, then notifies listeners per
    /// item. The input is enumerated twice, once by GroupBy and once for the events, so a lazy
    /// sequence is evaluated twice.
    /// </summary>
    public async Task SaveCycleData(PlotKey plotKey, int cycleNumber, IEnumerable<TraitData> bulkCycleData)
    {
        var groupedByRepetitiveId = bulkCycleData.GroupBy(d => d.RepetitiveId);
        foreach (var group in groupedByRepetitiveId)
        {
            var repetitiveId = group.Key;
            // cycleNumber is the same for every group, so a zero or negative value skips all
            // groups. Nothing is written, but the change events below are still raised for each
            // item.
            if (cycleNumber <= 0)
            {
                continue;
            }

            // The lookup, merge and write all sit inside the delegate. Any repeat therefore starts
            // again from a fresh lookup instead of reusing a record from a failed attempt.
            await WrapWithInvalidOperationRetry(
                async () =>
                {
                    string cycleDataRecordId = GetCycleDataRecordId(plotKey, cycleNumber, repetitiveId);
                    var cycleDataRecord = await LookupAsync<Record>(cycleDataRecordId).ConfigureAwait(false);
                    var isNew = false;

                    // A missing record is built in memory here. It is not stored until the Insert
                    // below.
                    if (cycleDataRecord is null)
                    {
                        cycleDataRecord = await CreateCycleDataRecord(plotKey, cycleNumber, repetitiveId).ConfigureAwait(false);
                        isNew = true;
                    }

                    foreach (var traitData in group)
                    {
                        var dataSyncTrait = await GetOrAddTrait(traitData.TraitName, traitData.DataType).ConfigureAwait(false);

                        // Registers the trait on the CycleData record type so the record can carry
                        // it. GetOrAddTrait above makes sure the trait itself exists first.
                        var recordTypeTrait = await Template.GetOrAddRecordTypeTrait(
                                TemplateRecordType.CycleData,
                                MirusTraitType.Trait,
                                traitData.TraitName)
                            .ConfigureAwait(false);
                        var newTraitData = ConvertToTraitData(dataSyncTrait, traitData);
                        // Record methods return a new record, so the result must be reassigned.
                        // Entries are keyed by trait name, and a second entry with the same name
                        // in one group goes through ReplaceTraitData.
                        cycleDataRecord = cycleDataRecord.TraitData.ContainsKey(traitData.TraitName)
                            ? cycleDataRecord.ReplaceTraitData(recordTypeTrait, newTraitData)
                            : cycleDataRecord.With(recordTypeTrait, newTraitData);
                    }

                    // isNew decides between Insert and Update. A record created in this attempt
                    // has never been stored, so it must be inserted rather than updated.
                    if (isNew)
                    {
                        await Insert(cycleDataRecord).ConfigureAwait(false);
                    }
                    else
                    {
                        await Update(cycleDataRecord).ConfigureAwait(false);
                    }
                },
                () => $"Bulk saving cycle property data failed")
                .ConfigureAwait(false);
        }

        // Events fire only after every group has been written, once per input item and in input
        // order, even when several items share a record.
        foreach (var dataIn in bulkCycleData)
        {
            await TraitDataChanged.InvokeAsync(
                this,
                new(new(dataIn.TraitName, dataIn.RepetitiveId, plotKey))).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same flow as the bulk cycle save, but it targets plot-data records and has no cycle number
    /// check, so every group is written.
    /// </summary>
    public async Task SavePlotData(PlotKey plotKey, IEnumerable<TraitData> bulkPlotData)
    {
        var groupedByRepetitiveId = bulkPlotData.GroupBy(d => d.RepetitiveId);
        foreach (var group in groupedByRepetitiveId)
        {
            var repetitiveId = group.Key;
            
            await WrapWithInvalidOperationRetry(
                async () =>
                {
                    string plotDataRecordId = GetPlotDataRecordId(plotKey, repetitiveId);
                    var plotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
                    var isNew = false;

                    if (plotDataRecord is null)
                    {
                        plotDataRecord = await CreatePlotDataRecord(plotKey, repetitiveId).ConfigureAwait(false);
                        isNew = true;
                    }

                    foreach (var plotData in group)
                    {
                        var dataSyncTrait = await GetOrAddTrait(plotData.TraitName, plotData.DataType).ConfigureAwait(false);

                        var recordTypeTrait = await Template.GetOrAddRecordTypeTrait(
                                TemplateRecordType.PlotData,
                                MirusTraitType.Trait,
                                plotData.TraitName)
                            .ConfigureAwait(false);
                        var newTraitData = ConvertToTraitData(dataSyncTrait, plotData);
                        // Plot-data records are also replaced rather than mutated, so the merged
                        // record is reassigned on each trait.
                        plotDataRecord = plotDataRecord.TraitData.ContainsKey(plotData.TraitName)
                            ? plotDataRecord.ReplaceTraitData(recordTypeTrait, newTraitData)
                            : plotDataRecord.With(recordTypeTrait, newTraitData);
                    }

                    // A record created in this attempt is inserted, while one found by the lookup
                    // is updated in place.
                    if (isNew)
                    {
                        await Insert(plotDataRecord).ConfigureAwait(false);
                    }
                    else
                    {
                        await Update(plotDataRecord).ConfigureAwait(false);
                    }
                },
                () => "Bulk saving plot property data failed")
                .ConfigureAwait(false);
        }

        // Listeners are told about each item separately, after all records for the plot are
        // stored.
        foreach (var dataIn in bulkPlotData)
        {
            await TraitDataChanged.InvokeAsync(
                this,
                new(new(dataIn.TraitName, dataIn.RepetitiveId, plotKey))).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the key from the template's moisture trait id, in the order trait, repetitive id,
    /// plot. It then reuses the single-value plot save with a double.
    /// </summary>
    public Task SaveMoistureData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return SavePlotData(
            value,
            new(GetTemplateRecordTypeTraitId(TemplateRecordTypeTrait.PlotDataMoisture), repetitiveId, plotKey));
    }

    /// <summary>
    /// The sub-cycle overloads mirror the cycle ones, using the same type mapping, and also pass
    /// the sub-cycle number to SaveSubCycleTraitData.
    /// </summary>
    public async Task SaveSubCycleData(string value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.String).ConfigureAwait(false);
        var traitData = new StringTraitData(trait, null, [value]);
        await SaveSubCycleTraitData(traitData, traitDataKey, cycleNumber, subCycleNumber).ConfigureAwait(false);
    }

    public async Task SaveSubCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.DateTime).ConfigureAwait(false);
        var traitData = new DateTimeTraitData(trait, null, [value]);
        await SaveSubCycleTraitData(traitData, traitDataKey, cycleNumber, subCycleNumber).ConfigureAwait(false);
    }

    public async Task SaveSubCycleData(double value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.Float).ConfigureAwait(false);
        var traitData = new DecimalTraitData(trait, null, [value]);
        await SaveSubCycleTraitData(traitData, traitDataKey, cycleNumber, subCycleNumber).ConfigureAwait(false);
    }

    public async Task SaveSubCycleData(int value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.Int).ConfigureAwait(false);
        var traitData = new NumberTraitData(trait, null, [value]);
        await SaveSubCycleTraitData(traitData, traitDataKey, cycleNumber, subCycleNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as SaveMoistureData but keyed by the template's test weight trait id.
    /// </summary>
    public Task SaveTestWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        return SavePlotData(
            value,
            new(GetTemplateRecordTypeTraitId(TemplateRecordTypeTrait.PlotDataTestWeight), repetitiveId, plotKey));
    }

    /// <summary>
    /// Adds or updates the trait in the template first. TraitSaved then fires with the caller's
    /// trait object after the template call completes.
    /// </summary>
    public async Task SaveTrait(Trait mirusTrait)
    {
        var dataSyncTrait = await Template.AddOrUpdateTrait(mirusTrait).ConfigureAwait(false);

        await TraitSaved.InvokeAsync(this, new(mirusTrait)).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a String trait if needed and stores the one value. The key is split into trait name,
    /// plot key and repetitive id for SavePlotTraitData.
    /// </summary>
    public async Task SavePlotData(string value, TraitDataKey traitDataKey)
    {
        var trait = await GetOrAddTrait(traitDataKey.TraitName, DataType.String).ConfigureAwait(false);
        var traitData = new StringTraitData(trait, null, [value]);
        await SavePlotTraitData(traitData, traitDataKey.TraitName, traitDataKey.PlotKey, traitDataKey.RepetitiveId).ConfigureAwait(false);
    }

    #endregion
}
