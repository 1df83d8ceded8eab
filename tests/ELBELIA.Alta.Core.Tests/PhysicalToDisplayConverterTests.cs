/*
 * Checks CalculatePhysicalPosition on a serpentine map with 2 ranges and 3 rows, laid out
 * horizontally, whose identifiers start at 1 and step by 1. Identifiers 1 to 3 fill the first
 * range, and the turn sends 4 to row 3 of range 2.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Core.Tests;

public class PhysicalToDisplayConverterTests
{
    [Fact]
    public void A_plot_id_on_a_serpentine_map_is_found_in_its_turned_range()
    {
        var map = new MapInfo("Field", new MapSize(2, 3), new PlotPosition(1, 1))
        {
            LayoutPattern = LayoutPattern.Serpentine, PatternDirection = PatternDirection.Horizontal,
            StartingPlotIdentifier = 1, PlotIncrement = 1, RepIncrement = 100, PlotsPerRep = 6,
        };

        var position = new PhysicalToDisplayConverter(map).CalculatePhysicalPosition(4);

        Assert.Equal((2, 3), (position.Range, position.Row));
    }
}
