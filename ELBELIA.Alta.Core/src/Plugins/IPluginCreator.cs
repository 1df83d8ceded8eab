using ELBELIA.Devices;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Built by a plugin: services are registered first, then the plugin is created, and it is
/// destroyed at unload.
/// </summary>
public interface IPluginCreator
{
    /// <summary>
    /// Gets the configuration data for the plugin.
    /// NOTE: This value is null until the plugin creator has been executed.
    /// </summary>
    ImmutableDictionary<string, object>? ConfigurationData { get; }

    /// <summary>
    /// Creates the plugin and registers all plugin components.
    /// </summary>
    /// <param name="configuration">The plugin configuration.</param>
    /// <param name="serviceProvider">The service provider to use during the construction of the plugin.</param>
    Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider);

    /// <summary>
    /// Destroys the plugin.  This method is used to clean up any plugin resources.
    /// </summary>
    Task DestroyPlugin();

    /// <summary>
    /// Called to register all services necessary to allow the plugin to operate against the application.
    /// </summary>
    void RegisterServices(IPluginServiceRegistrar serviceRegistrar);
}
