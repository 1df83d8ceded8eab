using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class NewMapTests
{
    [Fact]
    public async Task FourRowMapFromTheWizardIsCreatedWithItsFillerPlotsStored()
    {
        var map = new MemoryMapStorage();
        CreateMapRequest? created = null;
        // CreateNewMap keeps the request and runs its OnMapCreated callback itself, so every write
        // made in the callback reaches `map` before the awaited identifier is returned. The
        // identifier is built from the request's map name and project id.
        var projects = StandIn.Create<IMapProjectManager>(new()
        {
            ["CreateNewMap"] = a =>
            {
                created = (CreateMapRequest)a[0]!;
                return created.OnMapCreated!(map.Storage, StandIn.Create<IProgressNotifier>([]))
                    .ContinueWith(_ => new MapProjectIdentifier(created.MapInfo.Name, created.ProjectId));
            },
        });

        // The factory lambda builds each request with null as its second argument.
        var id = await new MapCreate(projects).CreateFourRow("Trial 7", "north field", 2, 4, 1, 1, 1, 1,
            (info, onCreated) => new CreateMapRequest(info, null, onCreated));

        Assert.Equal("Trial 7", id.Name);
        Assert.Equal(MapType.FourRow, created!.MapInfo.MapType);
        Assert.Equal(new MapSize(2, 4), created.MapInfo.MapSize);
        Assert.Equal(20, created.ProjectId.Length);
        Assert.Contains(map.Identifiers, i => i.Name == ReservedIdentifiers.RangeRowIdentifier.Name);
        // A 2 by 4 map ends up with four stored plots, each with Filler status.
        Assert.Equal(4, map.Plots.Count);
        Assert.All(map.Plots, p => Assert.Equal(PlotStatus.Filler, p.Status));
    }

    [Fact]
    public void SubMapStartAboveTheEndIsAcceptedOnceTheEndIsRaised()
    {
        var projects = StandIn.Create<IMapProjectManager>([]);
        // The object initializer sets the ending range and plot to 10 inside a 20 by 20 parent
        // before the starting range is changed.
        var viewModel = new NewMapSubmapViewModel(new MapCreate(projects), projects, NullLogger<NewMapSubmapViewModel>.Instance)
        {
            ParentMapRangesDeep = 20,
            ParentMapPlotsWide = 20,
            EndingRange = 10,
            EndingPlot = 10,
        };

        // A start of 12 above an end of 10 is an error. Raising only the end to 15 must clear it,
        // so the error on the start has to be re-evaluated when the end changes.
        viewModel.StartingRange = 12;
        Assert.True(viewModel.HasErrors);
        viewModel.EndingRange = 15;

        Assert.False(viewModel.HasErrors);
        Assert.True(viewModel.OkCommand.CanExecute(null));
    }
}
