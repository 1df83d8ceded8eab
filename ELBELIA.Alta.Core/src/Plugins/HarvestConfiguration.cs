/*
 * Bundles a navigation order with an optional plot collector.
 */
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Plugins;

public record HarvestConfiguration(
    NavigationOrder NavigationOrder,
    IPlotCollector? PlotCollector = null
);
