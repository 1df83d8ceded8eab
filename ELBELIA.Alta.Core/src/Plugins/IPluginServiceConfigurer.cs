/*
 * Lets a plugin add its own registrations to a dependency-injection service collection, given the
 * plugin's configuration.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginServiceConfigurer
    {

        void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection);
    }

}
