using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Listeners;
using ELBELIA.Plugins.Managers;
using Microsoft.Extensions.DependencyInjection;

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
        PluginHostConfigurationComposition.Compose(serviceCollection);
    }
}
