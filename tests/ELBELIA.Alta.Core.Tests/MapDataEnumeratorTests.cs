/*
 * Checks that a MapDataEnumerable for a four-row-data export of sub-map North yields no row at all
 * when storage reports data only in row 5, just below the sub-map's last position (2, 4).
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class MapDataEnumeratorTests
{
    [Fact]
    public async Task FourRowSubMapWithNoDataExportsNoRowBelowIt()
    {
        var subMap = (SubMapIdentifier)"North";
        var storage = StandIn.Create<IMapStorage>(new()
        {
            ["GetMapInfo"] = _ => Task.FromResult(new MapInfo("Field", new MapSize(2, 8), new PlotPosition(1, 1))),
            ["GetSubMapInfo"] = _ => Task.FromResult(new SubMapInfo(subMap, SubMapType.RangeRow, new PlotPosition(1, 1), new PlotPosition(2, 4))),
            ["HasAnyData"] = a => Task.FromResult(((PlotKey)a[0]!).PlotRow == 5),
        });
        var rows = new MapDataEnumerable(storage, subMap, [], NullLoggerFactory.Instance, ExportType.FourRowData);

        Assert.False(await rows.GetAsyncEnumerator().MoveNextAsync());
    }
}
