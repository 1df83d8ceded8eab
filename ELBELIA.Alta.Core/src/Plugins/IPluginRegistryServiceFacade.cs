/*
 * Exposes the plugin-provided services of one interface type T in two forms: as service wrappers
 * and as bare interface objects. Each form comes as the full set and as the enabled subset. Events
 * fire as services are added, enabled or disabled. FindForPluginInterface goes the other way, from
 * a plugin's interface object back to its service wrapper.
 */
using System;
using System.Collections.Generic;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginRegistryServiceFacade<T> where T : class
    {
        IList<T> AllServiceInterfaces { get; }

        IList<IPluginService<T>> AllServices { get; }

        IList<T> EnabledServiceInterfaces { get; }

        IList<IPluginService<T>> EnabledServices { get; }

        IPluginService<T> FindForPluginInterface(object pluginInterface);

        event EventHandler<PluginServiceEventArgs<T>>? ServiceAdded;

        event EventHandler<PluginServiceEventArgs<T>>? ServiceDisabled;

        event EventHandler<PluginServiceEventArgs<T>>? ServiceEnabled;
    }
}
