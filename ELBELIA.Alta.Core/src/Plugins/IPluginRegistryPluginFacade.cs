/*
 * For one plugin interface type T, groups the interface objects, the loaded plugins and all
 * plugins, and inherits load notifications from the notifier it extends.
 */
using ELBELIA.Devices;
using System.Collections.Generic;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginRegistryPluginFacade<T> : IPluginLoadNotifier where T : class, IEnableable
    {
        IList<T> Interfaces { get; }
        IList<IPlugin<T>> LoadedPlugins { get; }
        IList<IPlugin<T>> Plugins { get; }
    }
}
