/*
 * Copies the three properties of any IStackedPlotInfoProvider into a StackedPlotInfo value.
 */
namespace ELBELIA.Alta.Gnss;

public static class StackedPlotExtensions
{
	public static StackedPlotInfo GetStackedPlotInfo(this IStackedPlotInfoProvider provider)
	{ return new StackedPlotInfo(provider.HasStackedPlots, provider.PlotsPerStack, provider.StackAlleyLength); }
}
