/*
 * Checks three map-storage behaviours. A CachedMapStorage over a StandIn whose handlers share the
 * captured `stored` variable, so a save changes what later reads return. Map bounds derived from a
 * map's size and origin. RepetitiveId values that ignore the time of day.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Core.Tests;

public class MapStorageTests
{
    [Fact]
    public async Task TraitValueReadAfterABulkPlotSaveIsTheSavedOne()
    {
        var plot = new PlotKey(1, 1);
        var stored = TraitData.Create(plot, "Height", 1.5);
        // Both handlers close over `stored`. SavePlotData replaces it with the single element of
        // its second argument, and GetPlotData returns whatever it currently holds.
        var cached = new CachedMapStorage(StandIn.Create<IGeoMapStorage>(new()
        {
            ["GetPlotData"] = _ => Task.FromResult(stored),
            ["SavePlotData"] = a => { stored = ((IEnumerable<TraitData>)a[1]!).Single(); return Task.CompletedTask; },
        }));
        // This first read goes through the cache before the save, so the last assertion checks
        // that the bulk save is not hidden by the value read here.
        Assert.Equal(1.5, (await cached.GetPlotData(new TraitDataKey("Height", plot)))?.DecimalValue);

        await cached.SavePlotData(plot, [TraitData.Create(plot, "Height", 2.25)]);

        Assert.Equal(2.25, (await cached.GetPlotData(new TraitDataKey("Height", plot)))?.DecimalValue);
    }

    [Fact]
    public void WholeMapBoundsEndAtItsLastPlot()
    {
        var context = new MapProjectContext(new MapProjectIdentifier("Field", "p1"), new MapInfo("Field", new MapSize(10, 4), new PlotPosition(1, 1)));

        // With origin (1, 1) and size 10 by 4, the end is start plus size minus one: range 1 + 10
        // − 1 = 10 and row 1 + 4 − 1 = 4.
        Assert.Equal((1, 1, 10, 4), (context.MapBounds.StartRange, context.MapBounds.StartRow, context.MapBounds.EndRange, context.MapBounds.EndRow));
    }

    [Fact]
    public void RepetitiveIdsOfTheSameDaySortAsEqual()
    {
        // The explicit conversion from a DateTime and Create must agree for the same date at
        // different times. Equality, CompareTo and SortedSet de-duplication must each treat the
        // two values as one.
        var afternoon = (RepetitiveId)new DateTime(2024, 3, 7, 15, 45, 0);
        var day = RepetitiveId.Create(new DateTime(2024, 3, 7));

        Assert.Equal(day, afternoon);
        Assert.Equal(0, afternoon.CompareTo(day));
        Assert.Single(new SortedSet<RepetitiveId> { afternoon, day });
    }
}
