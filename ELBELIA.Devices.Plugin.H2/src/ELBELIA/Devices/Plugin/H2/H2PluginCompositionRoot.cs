/*
 * Compose takes a service collection and returns it unchanged, since it registers no services.
 */
using Microsoft.Extensions.DependencyInjection;
using DorneBex.Core;
namespace ELBELIA.Devices.Plugin.H2
{
    public static class H2PluginCompositionRoot
    {
        public static void Compose(IServiceCollection serviceCollection)
        {
        }
    }
}
