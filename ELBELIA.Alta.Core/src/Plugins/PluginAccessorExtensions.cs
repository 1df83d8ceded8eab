using ELBELIA.Devices;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Provides some extra functionality built off of members of an <see cref="IPluginAccessor"/> instance.
/// </summary>
public static class PluginAccessorExtensions
{
    /// <summary>
    /// Gets the current data collection name.
    /// </summary>
    /// <param name="pluginAccessor">Plugin accessor.</param>
    /// <returns>Name of collection.</returns>
    public static string GetDataCollectionName(this IPluginAccessor pluginAccessor) =>
        pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface is null
        ? Properties.Resource.NoteTaking
        : (pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface as ICollectionInfo)?.CollectionVerbage ?? Properties.Resource.Harvest;
}
