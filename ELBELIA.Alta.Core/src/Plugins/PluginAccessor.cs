/*
 * Builds a PluginsFacade from the plugin registry and the logger factory, and derives combined
 * device lists and the navigation mode from its sub-facades. Device lists join observation wedges,
 * plot collector attachments and standalone devices, treat a null list as empty and build a new
 * list on each access. Disposal disposes the facade at most once.
 */
using System.Runtime.CompilerServices;

using ELBELIA.Alta.Navigation;

using ELBELIA.Devices;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Plugins;
public sealed class PluginAccessor : IPluginAccessor, IAsyncDisposable
{
    public PluginAccessor(IPluginRegistry pluginRegistry, ILoggerFactory loggerFactory) =>
        Plugins = new PluginsFacade(pluginRegistry, loggerFactory);

    private int _disposed = 0;

    public async ValueTask DisposeAsync()
    {
        // CompareExchange switches the flag from 0 to 1 only once, so repeated or concurrent calls
        // return without disposing again.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

        await Plugins.TryDisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Union drops repeated instances under default equality, so a device reported by two facades
    /// appears once.
    /// </summary>
    public IReadOnlyList<IDevice> AllDeviceInterfaces => (Plugins.ObservationWedges.Interfaces ?? Enumerable.Empty<IDevice>())
                        .Union(Plugins.PlotCollectorAttachments.Interfaces ?? Enumerable.Empty<IDevice>())
                        .Union(Plugins.StandaloneDevices.Interfaces ?? Enumerable.Empty<IDevice>())
                        .ToList();

    public IReadOnlyList<IDevice> AllEnabledDeviceInterfaces
    {
        get
        {
            var result = (Plugins.ObservationWedges.EnabledInterfaces ?? Enumerable.Empty<IDevice>())
                        .Union(Plugins.PlotCollectorAttachments.EnabledInterfaces ?? Enumerable.Empty<IDevice>())
                        .Union(Plugins.StandaloneDevices.EnabledInterfaces ?? Enumerable.Empty<IDevice>())
                        .ToList();

            // The active plot collector is excluded from the enabled list; because Union already
            // removed duplicates, a single Remove is enough.
            if (result.Contains(Plugins.PlotCollectors.ActivePlotCollectorInterface))
            {
                result.Remove(Plugins.PlotCollectors.ActivePlotCollectorInterface);
            }

            return result;
        }
    }

    public IPluginsFacade Plugins { get; }

    public NavigationOrder NavigationOrder
    {
        get
        {
            // Harvest whenever a plot collector is active, otherwise NoteTaking.
            if (Plugins.PlotCollectors.ActivePlotCollectorInterface is not null)
            {
                return NavigationOrder.Harvest;
            }
            else
            {
                return NavigationOrder.NoteTaking;
            }
        }
    }
}
