using ELBELIA.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Provides methods to register plugins in the application.
/// </summary>
/// <remarks>This allows proper coordination of the application's plugin service registration.</remarks>
public interface IPluginRegistry : IAsyncDisposable
{
    /// <summary>
    /// Gets all registered plugins within the system.
    /// </summary>
    ReadOnlyCollection<IPlugin> RegisteredPlugins { get; }

    /// <summary>
    /// Gets all registered plugin service instances within the system.
    /// </summary>
    ReadOnlyCollection<IPluginService> RegisteredServices { get; }

    /// <summary>
    /// Both lookups return null when no plugin matches.
    /// </summary>
    IPlugin<T>? FindPluginByInterface<T>(T? pluginInterface) where T : class, IEnableable;

    /// <summary>
    /// The untyped form accepts any interface object, or null.
    /// </summary>
    IPlugin? FindPluginByInterface(object? pluginInterface);

    /// <summary>
    /// Finds the registered service associated with the plugin.
    /// </summary>
    /// <typeparam name="T">The type of service to find.</typeparam>
    /// <param name="plugin">The plugin.</param>
    /// <returns>The matching service registration or null if not found.</returns>
    IPluginService<T>? FindServiceForPlugin<T>(IPlugin plugin) where T : class;

    /// <summary>
    /// Finds the registered service associated with the plugin.
    /// </summary>
    /// <param name="plugin">The plugin.</param>
    /// <returns>The matching service registration or null if not found.</returns>
    IPluginService? FindServiceForPlugin(IPlugin plugin);

    /// <summary>
    /// Gets registered plugins.
    /// </summary>
    /// <param name="requireEnabledPlugin">True to only include enabled plugins; otherwise false to include all plugins.</param>
    /// <returns>The registered plugins that are of the matching type.</returns>
    IList<IPlugin<T>> GetPlugins<T>(bool requireEnabledPlugin = false, bool requireLoadedPlugin = false) where T : class, IEnableable;

    /// <summary>
    /// Gets registered plugin services that are of the specified service type.
    /// </summary>
    /// <typeparam name="TService">The service type to get.</typeparam>
    /// <param name="plugin">The plugin.</param>
    /// <returns>A list of matching services or an empty list if no services match.</returns>
    IList<IPluginService<TService>> GetServices<TService>(IPlugin plugin) where TService : class;

    /// <summary>
    /// Gets registered plugin services filtered by service type and whether or not the plugin is enabled.
    /// </summary>
    /// <typeparam name="T">The service type to filter by.</typeparam>
    /// <param name="requireEnabledPlugin">Set to true to only return services registered in an enabled plugin.</param>
    /// <returns>The services that meet the service requirements.</returns>
    IList<IPluginService<T>> GetServices<T>(bool requireEnabledPlugin = false) where T : class;

    /// <summary>
    /// Raised after a plugin has been added to the registry.
    /// </summary>
    event EventHandler<PluginRegistrationEventArgs>? PluginAdded;

    /// <summary>
    /// Registers the specified plugin and assigns it to the system.
    /// </summary>
    /// <typeparam name="T">The plugin type to register.</typeparam>
    /// <param name="plugin">The plugin to register.</param>
    void RegisterPlugin<T>(IPlugin<T> plugin) where T : class, IEnableable;

    /// <summary>
    /// Registers the specified plugin service and assigns it to the system.
    /// </summary>
    /// <typeparam name="T">The service type to use for requests to service provider to retrieve this service registration.</typeparam>
    /// <param name="service">The service to register.</param>
    void RegisterService<T>(IPluginService<T> service) where T : class;

    /// <summary>
    /// Raised after a service instance has been added to the registry.
    /// </summary>
    event EventHandler<PluginServiceRegistrationEventArgs>? ServiceAdded;
}
