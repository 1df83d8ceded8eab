/*
 * Lets callers ask for a license check on any plugin configuration, whatever its concrete type.
 */
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;

namespace ELBELIA.Plugins.Hosting;

public static class PluginConfigurationExtensions
{
    public static Task EnsureValidLicense(this PluginConfiguration configuration)
    {
        // Only licensed configurations carry a license manager, so every other configuration gets
        // an already-completed task and callers can always await.
        if (configuration is LicensedPluginConfiguration licensedConfiguration)
        {
            return licensedConfiguration.EnsureValidLicense();
        }

        // Not necessary
        return Task.CompletedTask;
    }
}
