using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// Creates maps of each layout and sub-maps through the map project manager; registered as
/// transient.
/// </summary>
[DorneBex.Core.Injectable(DorneBex.Core.InjectAs.Transient)]
public class MapCreate
{
    private readonly IMapProjectManager _mapProjectManager;
    public MapCreate(IMapProjectManager mapProjectManager)
    {
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
    }

    /// <summary>
    /// Creates a map with the Range Row type.
    /// </summary>
    /// <param name="name">The name of the map to create.</param>
    /// <param name="description">The description of the map to create.</param>
    /// <param name="rangesDeep">The range size.</param>
    /// <param name="plotsWide">The plot size.</param>
    public async Task<MapProjectIdentifier> CreateRangeRow(
        string name,
        string description,
        int rangesDeep, int plotsWide,
        int rangeIncrement, int plotIncrement,
        int startingRange, int startingPlot,
        Func<Map.MapInfo, Func<Storage.Map.IMapStorage, IProgressNotifier, Task>, Storage.Map.CreateMapRequest> mapRequestBuilder)
    {
        var info = new Map.MapInfo(name, new Map.MapSize(rangesDeep, plotsWide), new Map.PlotPosition(startingRange, startingPlot))
        {
            MapType = Map.MapType.RangeRow,
            LayoutPattern = Navigation.LayoutPattern.Sequential,
            Description = description,
            RangeIncrement = rangeIncrement,
            RowIncrement = plotIncrement
        };

        // Project creation runs on a worker thread; after the map is created the callback saves
        // the range/row identifier into its storage.
        return await Task.Run(() => _mapProjectManager.CreateNewMap(mapRequestBuilder(info, (s, _) => s.SaveIdentifier(Map.ReservedIdentifiers.RangeRowIdentifier))));
    }

    /// <summary>
    /// Creates a map with Four Row type.
    /// </summary>
    /// <param name="name">The name of the map to create.</param>
    /// <param name="description">The description of the map to create.</param>
    /// <param name="rangesDeep">The range size.</param>
    /// <param name="plotsWide">The plot size.</param>
    public async Task<MapProjectIdentifier> CreateFourRow(
        string name,
        string description,
        int rangesDeep, int plotsWide,
        int rangeIncrement, int plotIncrement,
        int startingRange, int startingPlot,
        Func<Map.MapInfo, Func<Storage.Map.IMapStorage, IProgressNotifier, Task>, Storage.Map.CreateMapRequest> mapRequestBuilder)
    {
        var info = new Map.MapInfo(name, new Map.MapSize(rangesDeep, plotsWide), new Map.PlotPosition(startingRange, startingPlot))
        {
            MapType = Map.MapType.FourRow,
            LayoutPattern = Navigation.LayoutPattern.Sequential,
            Description = description,
            RangeIncrement = rangeIncrement,
            RowIncrement = plotIncrement
        };

        var systemMapInfo = await Task.Run(() => _mapProjectManager.CreateNewMap(mapRequestBuilder(info,
            async (s, n) =>
            {
                // The identifier is saved before plot records are generated, and generation
                // receives the creation progress notifier.
                await s.SaveIdentifier(Map.ReservedIdentifiers.RangeRowIdentifier);
                await FourRowGenerationViewModel.GeneratePlotRecords(new FourRowSetup(s, info), n);
            })));
        return systemMapInfo;
    }


    /// <summary>
    /// Creates a map with the Standard Plot Id type.
    /// </summary>
    /// <param name="name">The name of the map to create.</param>
    /// <param name="description">The description of the map to create.</param>
    /// <param name="rangesDeep">The range size.</param>
    /// <param name="plotsWide">The plot size.</param>
    /// <param name="startingPlotId">The starting id of the plot.</param>
    /// <param name="plotsPerReplication">The number of plots per replication.</param>
    /// <param name="replicationIncrement">The value the plot ID total increases for each replication.</param>
    /// <param name="plotIncrement">The value the plot ID total increment within each replication.</param>
    /// <param name="pattern">The layout pattern.</param>
    /// <param name="direction">The layout direction.</param>
    public async Task<MapProjectIdentifier> CreateStandardPlotId(
        string name,
        string description,
        int rangesDeep, int plotsWide,
        int startingPlotId, int plotsPerReplication,
        int replicationIncrement, int plotIncrement,
        Navigation.LayoutPattern pattern, Navigation.PatternDirection direction,
        Func<Map.MapInfo, Func<Storage.Map.IMapStorage, IProgressNotifier, Task>, Storage.Map.CreateMapRequest> mapRequestBuilder)
    {
        // Plot-id maps always start at position 1,1; numbering comes from the starting plot id,
        // per-rep count and increments instead.
        var info = new Map.MapInfo(name, new Map.MapSize(rangesDeep, plotsWide), new Map.PlotPosition(1, 1))
        {
            MapType = Map.MapType.PlotId,
            Description = description,
            StartingPlotIdentifier = startingPlotId,
            PlotsPerRep = plotsPerReplication,
            RepIncrement = replicationIncrement,
            PlotIncrement = plotIncrement,
            LayoutPattern = pattern,
            PatternDirection = direction
        };

        var systemMapInfo = await Task.Run(() => _mapProjectManager.CreateNewMap(mapRequestBuilder(info, async (s, _) =>
        {
            // Both the range/row and standard plot-id identifiers are saved, in this order.
            await s.SaveIdentifier(Map.ReservedIdentifiers.RangeRowIdentifier);
            await s.SaveIdentifier(Map.ReservedIdentifiers.StandardPlotIdIdentifier);
        })));
        return systemMapInfo;
    }


    /// <summary>
    /// Adds a Range Row sub-map covering the rectangle from the starting to the ending range and
    /// plot of an existing map.
    /// </summary>
    public async Task<SubMapIdentifier> CreateSubMap(
        SystemMapInfo parentMapInfo,
        string name,
        string? description,
        int startingRange,
        int startingPlot,
        int endingRange,
        int endingPlot)
    {
        var start = new Map.PlotPosition(startingRange, startingPlot);
        var end = new Map.PlotPosition(endingRange, endingPlot);
        // The sub-map identifier comes straight from the name, so the returned identifier equals
        // the given name.
        var info = new Map.SubMapInfo((SubMapIdentifier)name, Map.SubMapType.RangeRow, start, end)
        {
            Description = description
        };

        await Task.Run(async () =>
        {
            // The parent project is opened at its top level; disposing the access after saving
            // releases it.
            using var mapAccess = await _mapProjectManager.OpenMapProject(parentMapInfo.ProjectIdentifier, SubMapIdentifier.None);
            await mapAccess.Storage.SaveSubMapInfo(info);
        });

        return info.Identifier;
    }
}
