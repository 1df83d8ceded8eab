/*
 * Runs record searches for plots, plot data, sub-maps, cycles and field regions, and turns the
 * results into keys, ids, counts and region objects. Each method builds a RecordQuery filtered by
 * a template record type id, and some also narrow it by record id or by a trait filter.
 * GetCycleCounts runs one count-only query for cycles and then one per cycle for sub-cycles, all
 * sharing a single QueryMetaData instance. GetFieldRegions reads the rows-per-plot setting before
 * it converts records.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DateTime = System.DateTime;

namespace ELBELIA.Alta.Storage.DataSync;

public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage, IGeoMapStorage, IMapStorage, IIdentifierStorage, ITraitStorage, ICollectionStorage, IDisposable, IMapSettingStore, ISynchronizableDataStorage, IDataStorage, DorneBex.DataSync.Template.ITemplateStorage, ITransactionalStorage
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<PlotKey>> FindPlotsByStringIdentifier(string identifierName, string filterValue, StringFilterComparison comparison)
    {
        if (string.IsNullOrWhiteSpace(identifierName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(identifierName));

        // The trait is first looked up by name as an identifier trait. If none is found, the
        // lookup falls back to the plot record type's identifier trait with that name, and if that
        // also fails the method returns an empty list.
        var identifier = await Template.GetTraitByName(identifierName, MirusTraitType.Identifier).ConfigureAwait(false);
        var identifierTraitId = identifier?.Id;
        if (identifierTraitId is null)
        {
            var identifierTrait = await Template.GetRecordTypeTrait(MirusTemplate.TemplateRecordType.Plot, MirusTraitType.Identifier, identifierName).ConfigureAwait(false);
            identifierTraitId = identifierTrait?.TraitId;
        }

        if(string.IsNullOrWhiteSpace(identifierTraitId))
            return Array.Empty<PlotKey>();

        var query = new RecordQuery
        {
            RecordTypeFilters = new[] { MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.Plot) },
            TraitFilters = new[]
            {
                new TraitFilter(identifierTraitId, filterValue)
                {
                    // An unknown comparison throws while the query is being built, before any
                    // search runs.
                    Comparison = comparison switch
                    {
                        StringFilterComparison.IsExactly => Comparison.Equal,
                        StringFilterComparison.Contains => Comparison.Contains,
                        _ => throw new ArgumentOutOfRangeException(nameof(comparison))
                    }
                }
            }
        };
        var plotRecordResults = await SearchRecords(query).ConfigureAwait(false);
        // Distinct runs before NotNull, so several records of the same plot give a single key, and
        // records without a plot key are dropped.
        return plotRecordResults.Select(plotRecord => plotRecord.GetPlotKey()).Distinct().NotNull().Cast<PlotKey>().ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RepetitiveId>> GetAllRepetitiveIds()
    {
        var plotResults = await SearchRecords(new()
        {
            RecordTypeFilters = [MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)]
        }).ConfigureAwait(false);

        // Records with no repetitive id map to RepetitiveId.None. None therefore appears at most
        // once, and the list is sorted by RepetitiveId's own ordering.
        var results = plotResults.Select(record => (RepetitiveId?)record.GetRepetitiveIdValue() ?? RepetitiveId.None).Distinct().ToList();
        results.Sort();
        return results;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SubMapInfo>> GetAllSubMapInfo()
    {
        var subMapRecordResults = await SearchRecords(new()
        {
            RecordTypeFilters = new[] { MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.SubMapInfo) }
        }).ConfigureAwait(false);

        // Records that ToSubMapInfo returns null for are dropped rather than failing the whole
        // call.
        return subMapRecordResults.Select(record => record.ToSubMapInfo(_logger)).NotNull().Cast<SubMapInfo>().ToList();
    }

    /// <inheritdoc />
    public async Task<CycleCounts> GetCycleCounts(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        // The search results are ignored; only the Count written into this metadata object is read
        // afterwards.
        var metaData = new QueryMetaData { CountOnly = true };
        await SearchRecords(new()
        {
            RecordId = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId),
            RecordTypeFilters = new[] { MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.CycleData) },
            QueryMetaData = metaData
        }).ConfigureAwait(false);
        if (!metaData.Count.HasValue || metaData.Count.Value == 0)
            return new CycleCounts(0, ImmutableDictionary<int, int>.Empty);

        // Cycles are taken to be numbered 1 through the count, so a count of 3 leads to queries
        // for cycles 1, 2 and 3.
        int cycles = (int)metaData.Count.Value;

        ImmutableDictionary<int, int>.Builder subCycleCounts = ImmutableDictionary.CreateBuilder<int, int>();
        for (int cycle = 1; cycle <= cycles; cycle++)
        {
            // The same metaData object is reused, so each query overwrites Count before it is read
            // below.
            await SearchRecords(new()
            {
                RecordId = MirusTemplate.GetCycleDataRecordId(plotKey, cycle, repetitiveId),
                RecordTypeFilters = new[] { MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.SubCycleData) },
                QueryMetaData = metaData
            }).ConfigureAwait(false);
            // A null or zero count fails this test, so such cycles are left out. For example,
            // sub-cycle counts of 2, 0 and 4 give {1: 2, 3: 4}.
            if (metaData.Count > 0)
                subCycleCounts.Add(cycle, (int)metaData.Count);
        }
        return new CycleCounts(cycles, subCycleCounts.ToImmutable());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FieldRegion>> GetFieldRegions()
    {
        var fieldRegionResults = await SearchRecords(new()
        {
            RecordTypeFilters = new[] { MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.FieldRegion) }
        }).ConfigureAwait(false);
        // When no rows-per-plot value is stored, 1 is used.
        var rowsPerPlot = await GetRowsPerPlot().ConfigureAwait(false) ?? 1;
        return fieldRegionResults.Select(record => record.ToFieldRegion(rowsPerPlot, _logger)).NotNull().Cast<FieldRegion>().ToList();
    }
}
