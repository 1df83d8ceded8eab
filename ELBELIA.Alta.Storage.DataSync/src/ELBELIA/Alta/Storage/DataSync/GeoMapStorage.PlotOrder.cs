/*
 * Lists plot keys from stored plot data records, keeping one record per plot link and ordering the
 * result by a caller-supplied navigation order. The sequence-order method reuses that list. A
 * private check reports whether a plot's data record for a given repetitive id holds any trait
 * accepted by the template's Mirus-trait test. A per-type converter slot and a template record
 * shape complete the file.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
// ReSharper disable InconsistentNaming
// ReSharper disable FunctionComplexityOverflow

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage
{
    public async ValueTask<IReadOnlyList<PlotKey>> GetPlotKeysForAllPlots(NavigationOrder navigationOrder = new())
    {
        var plotDataRecords = await SearchRecords(new RecordQuery { RecordTypeFilters = [MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)] }).ConfigureAwait(false);
        // No plot data means nothing to group or sort, so an empty list is returned early.
        if (!plotDataRecords.Any())
            return [];

        // Records sharing a cleaned plot link form one group, and only the highest repetitive id
        // survives; for example, ids 1 and 2 for one plot keep 2. The list is sorted in place
        // before ids become plot keys, and ids yielding no key are removed before the cast.
        return plotDataRecords
            .GroupBy(plotDataRecord => plotDataRecord.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotDataToPlotLink))
            .Select(plotDataRecords => plotDataRecords.MaxBy(static record => record.GetRepetitiveIdValue()))
            .OfType<Record>()
            .ToList()
            .Also(it => it.Sort((lhs, rhs) => MirusTemplate.ComparePlotDataRecords(lhs, rhs, navigationOrder)))
            .Select(plotDataRecord => MirusTemplate.GetPlotKeyFromPlotDataRecordId(plotDataRecord.Id))
            .NotNull()
            .Cast<PlotKey>()
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PlotKey>> GetPlotsInSequenceOrder(NavigationOrder navigationOrder)
    {
        // Awaiting here turns the ValueTask result into the Task this signature requires.
        return await GetPlotKeysForAllPlots(navigationOrder).ConfigureAwait(false);
    }

    private async ValueTask<bool> HasReachedPlotDataPerKeyThreshold(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var plotDataRecordId = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId);
        var currentPlotDataRecord = await LookupAsync<Record>(plotDataRecordId).ConfigureAwait(false);
        // A missing record and a record without a matching trait both give false.
        return currentPlotDataRecord?.TraitData.Values.Any(static t => MirusTemplate.IsIdForMirusTrait(t.TraitId)) ?? false;
    }

    private static class DeserializerCache<T>
    {
        /// <summary>
        /// Being static in a generic class, each type argument gets its own slot, which stays null
        /// until assigned.
        /// </summary>
        public static Func<string, T>? converter;
    }
}

public record InternalTemplate
{
    /// <summary>
    /// The null-forgiving defaults leave these properties null until a caller or deserializer sets
    /// them.
    /// </summary>
    public IList<string> CustomTraits { get; set; } = null!;
    public Dictionary<string, string[]> DataSourcesAndDependencies { get; set; } = null!;
    public string Description { get; set; } = null!;
    public string Name { get; set; } = null!;
}
