using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Registers the plugin registry service facade with the service collection.
    /// </summary>
    [InjectableComposition]
    internal static class PluginRegistryServiceFacadeComposition
    {
        public static void Compose(IServiceCollection collection)
        {
            collection.AddTransient(typeof(IPluginRegistryServiceFacade<>), typeof(PluginRegistryServiceFacade<>));
        }
    }
}
