/*
 * Writes trait data into a plot's sub-cycle records and creates any missing parent records along
 * the way. A sub-cycle record links to a cycle record, and a cycle record links to a plot data
 * record. Each missing parent is inserted before its child is built, so every link targets a
 * stored record. The record work runs inside WrapWithInvalidOperationRetry. The static constructor
 * builds a shared retry strategy for InvalidOperationException. The file also holds helpers for
 * reading settings, parsing A-B lines with map-size defaults and parsing nullable booleans, plus a
 * JSON contract resolver for points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Polly;
using Polly.Retry;
using Point2D = DorneBex.Gis.Geometry.Point2D;
using SubMapInfo = ELBELIA.Alta.Map.SubMapInfo;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage
{
    /// <summary>
    /// Saves <paramref name="traitData"/> to the sub-cycle data specified by <paramref name="traitDataKey"/>.
    /// </summary>
    private async Task SaveSubCycleTraitData(TraitDataBase traitData, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber)
    {
        // The lookup, the create-or-update choice and the write all run as one unit inside the
        // wrapper, and the second lambda supplies the failure message text.
        await WrapWithInvalidOperationRetry(async () =>
            {
                var id = MirusTemplate.GetSubCycleDataRecordId(traitDataKey.PlotKey, cycleNumber, subCycleNumber,
                    traitDataKey.RepetitiveId);

                var subCycleDataRecord = await LookupAsync<Record>(id).ConfigureAwait(false);

                // The trait is resolved, or added, under the SubCycleData record type by its name.
                // A null result is thrown as InvalidOperationException, which is the exception
                // type the retry strategy handles.
                var dataRecordTypeTrait =
                    await Template
                        .GetOrAddRecordTypeTrait(MirusTemplate.TemplateRecordType.SubCycleData, MirusTraitType.Trait,
                            traitDataKey.TraitName)
                        .ConfigureAwait(false);

                if (dataRecordTypeTrait == null)
                {
                    throw new InvalidOperationException(
                        $"The {traitDataKey.TraitName} record type trait could not be found.");
                }

                // No record exists yet, so CreateSubCycleDataRecord builds one and inserts any
                // missing cycle and plot parents. The new trait is then attached with With before
                // the single Insert.
                if (subCycleDataRecord == null)
                {
                    // Record doesn't exist yet.
                    var newSubCycleDataRecord =
                        (await CreateSubCycleDataRecord(traitDataKey.PlotKey, cycleNumber, subCycleNumber,
                            traitDataKey.RepetitiveId).ConfigureAwait(false)).With(dataRecordTypeTrait, traitData);

                    await Insert(newSubCycleDataRecord).ConfigureAwait(false);
                    await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(traitDataKey))
                        .ConfigureAwait(false);
                    return;
                }

                Record updatedDataRecord;

                // An existing record is looked up by trait name. A trait already present has its
                // data replaced, and otherwise the trait is appended to the record.
                if (subCycleDataRecord.TraitData.ContainsKey(traitDataKey.TraitName))
                {
                    updatedDataRecord = subCycleDataRecord.ReplaceTraitData(dataRecordTypeTrait, traitData);
                }
                else
                {
                    updatedDataRecord = subCycleDataRecord.With(dataRecordTypeTrait, traitData);
                }

                await Update(updatedDataRecord).ConfigureAwait(false);
            },
            () => { return "Saving sub-cycle trait data failed"; }).ConfigureAwait(false);

        // This line is reached only after the wrapper completes without throwing, so a failed save
        // raises no change event here.
        await TraitDataChanged.InvokeAsync(this, new PlotDataChangedEventArgs<TraitDataKey>(traitDataKey))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The harvest sequence number is stored as plot-level data, keyed by the HarvestSequenceNumber
    /// template trait id, the plot and the repetitive id.
    /// </summary>
    private Task SaveHarvestSequenceNumber(PlotKey plotKey, int value, RepetitiveId repetitiveId)
    {
        return SavePlotData(value,
            new TraitDataKey(
                MirusTemplate.GetTemplateRecordTypeTraitId(MirusTemplate.TemplateRecordTypeTrait
                    .HarvestSequenceNumber), repetitiveId, plotKey));
    }

    /// <summary>
    /// Same pattern as the harvest sequence number, but under the NoteTakingSequenceNumber template
    /// trait id.
    /// </summary>
    private Task SaveNoteTakingSequenceNumber(PlotKey plotKey, int value, RepetitiveId repetitiveId)
    {
        return SavePlotData(value,
            new TraitDataKey(
                MirusTemplate.GetTemplateRecordTypeTraitId(MirusTemplate.TemplateRecordTypeTrait
                    .NoteTakingSequenceNumber), repetitiveId, plotKey));
    }

    /// <summary>
    /// Builds the cycle data record without inserting it, so the caller must call Insert. A missing
    /// plot data record is created and inserted first, so the link trait refers to a stored record.
    /// </summary>
    private async Task<Record> CreateCycleDataRecord(PlotKey plotKey, int cycleNumber, RepetitiveId repetitiveId)
    {
        var record = await WrapWithInvalidOperationRetry(async () =>
            {
                var plotDataRecord = await LookupAsync<Record>(
                    MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId)).ConfigureAwait(false);

                if (plotDataRecord == null)
                {
                    plotDataRecord = await CreatePlotDataRecord(plotKey, repetitiveId).ConfigureAwait(false);
                    await Insert(plotDataRecord).ConfigureAwait(false);
                }

                // The record carries two traits. One is a link to the plot data record, and the
                // other is the cycle number as a one-element long array, so cycle 3 is stored as
                // {3}.
                Dictionary<RecordTypeTrait, TraitDataBase> trackRecordDataDictionary =
                    new()
                    {
                        {
                            await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait
                                .CycleDataToPlotDataLink).ConfigureAwait(false),
                            new LinkTraitData(await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.PlotDataLink).ConfigureAwait(false), plotDataRecord)
                        },
                        {
                            await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.CycleNumber).ConfigureAwait(false),
                            new NumberTraitData(await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.CycleNumber).ConfigureAwait(false), null, new long[] {cycleNumber})
                        }
                    };


                var cycleDataRecordId = MirusTemplate.GetCycleDataRecordId(plotKey, cycleNumber, repetitiveId);
                var record = new Record(cycleDataRecordId,
                    await Template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.CycleData).ConfigureAwait(false),
                    traitData: trackRecordDataDictionary, id: cycleDataRecordId);


                return record;
            },
            () => { return "Creating a cycle data record failed"; }).ConfigureAwait(false);


        return record;
    }

    /// <summary>
    /// Mirrors CreateCycleDataRecord one level down. On empty storage, one call inserts a plot
    /// record and then a cycle record, and returns the sub-cycle record unsaved for its caller to
    /// insert.
    /// </summary>
    private async Task<Record> CreateSubCycleDataRecord(PlotKey plotKey, int cycleNumber, int subCycleNumber,
        RepetitiveId repetitiveId)
    {
        var record = await WrapWithInvalidOperationRetry(async () =>
            {
                var cycleDataRecord = await LookupAsync<Record>(
                    MirusTemplate.GetCycleDataRecordId(plotKey, cycleNumber, repetitiveId)).ConfigureAwait(false);

                if (cycleDataRecord == null)
                {
                    cycleDataRecord = await CreateCycleDataRecord(plotKey, cycleNumber, repetitiveId).ConfigureAwait(false);
                    await Insert(cycleDataRecord).ConfigureAwait(false);
                }

                // The link trait points at the cycle record, and the sub-cycle number is stored as
                // a one-element long array.
                Dictionary<RecordTypeTrait, TraitDataBase> trackRecordDataDictionary =
                    new()
                    {
                        {
                            await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait
                                .SubCycleDataToCycleDataLink).ConfigureAwait(false),
                            new LinkTraitData(await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.CycleDataLink).ConfigureAwait(false), cycleDataRecord)
                        },
                        {
                            await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait
                                .SubCycleNumber).ConfigureAwait(false),
                            new NumberTraitData(await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.SubCycleNumber).ConfigureAwait(false), null, new long[] {subCycleNumber})
                        }
                    };

                var recordId = MirusTemplate.GetSubCycleDataRecordId(plotKey, cycleNumber, subCycleNumber, repetitiveId);
                var record = new Record(recordId,
                    await Template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.SubCycleData).ConfigureAwait(false),
                    traitData: trackRecordDataDictionary, id: recordId);

                return record;
            },
            () => { return "Creating a cycle data record failed"; }).ConfigureAwait(false);


        return record;
    }

    /// <summary>
    /// Returns default when the key is null or empty, when no setting exists, or when reading or
    /// deserializing throws (after logging the error). Because T is unconstrained, a missing int
    /// setting yields 0, not null.
    /// </summary>
    private async Task<T?> TryGetSetting<T>(string settingKey)
    {
        if (string.IsNullOrEmpty(settingKey) || !(await HasSetting(settingKey).ConfigureAwait(false)))
        {
            return default;
        }

        try
        {
            return await GetSetting<T>(settingKey, JsonConvert.DeserializeObject<T>).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,"Error getting map setting.");
            return default;
        }
    }

    /// <summary>
    /// A null or empty string yields null. Row and Range below 1 become 1, and RangesDeep and
    /// RowsWide below 1 take the map size. For example, RowsWide 0 with mapSize.RowsWide 12 becomes
    /// 12, while Row -2 becomes 1.
    /// </summary>
    private static FieldABLine? DeserializeAbLine(string s, MapSize mapSize)
        {
            var abLine = !string.IsNullOrEmpty(s) ? JsonConvert.DeserializeObject<FieldABLine>(s) : null;

            if (abLine == null)
            {
                return abLine;
            }

            if (abLine.Row < 1)
            {
                abLine.Row = 1;
            }

            if (abLine.Range < 1)
            {
                abLine.Range = 1;
            }

            if (abLine.RangesDeep < 1)
            {
                abLine.RangesDeep = mapSize.RangesDeep;
            }

            if (abLine.RowsWide < 1)
            {
                abLine.RowsWide = mapSize.RowsWide;
            }

            return abLine;
        }

        /// <summary>
        /// Applies the same defaults as DeserializeAbLine to each element of a JSON array. A null
        /// or empty string returns null.
        /// </summary>
        private static FieldABLine[]? DeserializeAbLines(string s, MapSize mapSize)
        {
            var abLines = string.IsNullOrEmpty(s) ? null : JsonConvert.DeserializeObject<FieldABLine[]>(s);

            if (abLines == null)
            {
                return null;
            }

            // set defaults so that existing A-B lines show correctly when not used to create A-B lines
            foreach (var abLine in abLines)
            {
                if (abLine.Row < 1)
                {
                    abLine.Row = 1;
                }

                if (abLine.Range < 1)
                {
                    abLine.Range = 1;
                }

                if (abLine.RangesDeep < 1)
                {
                    abLine.RangesDeep = mapSize.RangesDeep;
                }

                if (abLine.RowsWide < 1)
                {
                    abLine.RowsWide = mapSize.RowsWide;
                }
            }

            return abLines;
        }

        /// <summary>
        /// A null or empty string gives null. Any other text goes to Convert.ToBoolean, which
        /// accepts "true" or "false" in any letter case and throws FormatException on anything
        /// else.
        /// </summary>
        private static bool? NullableBoolConverter(string s)
        {
            return !string.IsNullOrEmpty(s) ? Convert.ToBoolean(s) : null;
        }

    /// <summary>
    /// The explicit interface member forwards to the class's own SyncUserTable with the same token.
    /// </summary>
    Task ICloudMapStorage.SyncUserTable(CancellationToken token)
    {
        return SyncUserTable(token);
    }

    /// <summary>
    /// Any type assignable to Point2D is described with Point2D's own properties, so members added
    /// by derived types are not serialized. Only writable properties are kept.
    /// </summary>
    private class TrackContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base
                .CreateProperties(typeof(Point2D).IsAssignableFrom(type) ? typeof(Point2D) : type,
                    memberSerialization).Where(p => p.Writable).ToList();
        }
    }
    
    /// <summary>
    /// The explicit interface member exposes the base class's disposal flag.
    /// </summary>
    bool IMapStorage.IsDisposed => base.IsDisposed;

    /// <summary>
    /// DebuggerHidden makes the debugger step over this forwarder to the base DeleteSetting.
    /// </summary>
    [DebuggerHidden]
    private Task DeleteMapSetting(string primaryKey, string? secondaryKey = null, SettingType type = default) =>
        base.DeleteSetting(primaryKey, secondaryKey, type);

    

    /// <summary>
    /// Runs once before the type is first used, setting the shared resolver instance and the retry
    /// pipeline builder for all instances.
    /// </summary>
    static GeoMapStorage()
    {
        TrackContractResolverInstance = new TrackContractResolver();

        var pipelineBuilder = new ResiliencePipelineBuilder();

        // The strategy handles only InvalidOperationException. With 4 retries an operation gets at
        // most 5 attempts, with a 200 ms delay before each retry.
        var retryStrategyOptions = new RetryStrategyOptions
        {
            ShouldHandle = new PredicateBuilder().Handle<InvalidOperationException>(),
            MaxRetryAttempts = 4,
            Delay = TimeSpan.FromMilliseconds(200)
        };

        InvalidOperationRetryPipelineBuilder = pipelineBuilder.AddRetry(retryStrategyOptions);
    }

    /// <summary>
    /// Conversion is delegated to the record's ToSubMapInfo extension, which is passed this
    /// instance's logger.
    /// </summary>
    private SubMapInfo ConvertToSubMapInfo(Record record)
    {
        return record.ToSubMapInfo(_logger);
    }
}
