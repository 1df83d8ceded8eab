using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Listeners;
using ELBELIA.Plugins.Managers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ELBELIA.Plugins;

public static class HmPluginsCompositionRoot
{
    /// <summary>
    /// Registers the plugin listeners and managers as singletons, then adds the plugin host
    /// configuration to the same collection.
    /// </summary>
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<DeviceErrorListener>();
        serviceCollection.AddSingleton<DeviceWarningListener>();
        serviceCollection.AddSingleton<CollectionAwareServiceManager>();
        serviceCollection.AddSingleton<MapDataConsumerManager>();
        // A program with a view model factory of its own that serves plugin view models registers it
        // under this interface; otherwise plugins add their factories here.
        serviceCollection.TryAddSingleton<IPluginHostViewModelFactory, PluginHostViewModelFactory>();
        PluginHostConfigurationComposition.Compose(serviceCollection);
    }
}
