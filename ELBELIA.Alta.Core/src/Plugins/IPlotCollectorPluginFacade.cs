/*
 * Limits the device plugin facade to plot collectors and adds the active interface, the active
 * plugin and a change event.
 */
using ELBELIA.Devices;
using System;

namespace ELBELIA.Alta.Plugins;

public interface IPlotCollectorPluginFacade : IDevicePluginProviderFacade<IPlotCollector>
{
    IPlotCollector? ActivePlotCollectorInterface { get; }

    IPlugin<IPlotCollector>? ActivePlotCollectorPlugin { get; }

    event EventHandler<AsyncEventArgs>? ActiveCollectorChanged;
}
