using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting;

/// <summary>
/// A class for registering plugins and managing plugin services.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="PluginRegistry"/> class.
/// </remarks>
/// <param name="loggerFactory">A logger factory.</param>
public sealed class PluginRegistry(ILoggerFactory loggerFactory) : IPluginRegistry, IAsyncDisposable
{
    /// <summary>
    /// Occurs when a plugin is added to the registry.
    /// </summary>
    public event EventHandler<PluginRegistrationEventArgs>? PluginAdded;

    /// <summary>
    /// Occurs when a plugin service is added to the registry.
    /// </summary>
    public event EventHandler<PluginServiceRegistrationEventArgs>? ServiceAdded;

    /// <summary>
    /// Gets the collection of registered plugins.
    /// </summary>
    public ReadOnlyCollection<IPlugin> RegisteredPlugins => _plugins.AsReadOnly();

    /// <summary>
    /// Gets the collection of registered plugin services.
    /// </summary>
    public ReadOnlyCollection<IPluginService> RegisteredServices => _services.AsReadOnly();

    private readonly ILoggerFactory _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

    private ImmutableList<IPlugin> _plugins = [];
    private ImmutableDictionary<object, IPlugin> _pluginsByInterface = ImmutableDictionary<object, IPlugin>.Empty;

    private ImmutableList<IPluginService> _services = [];
    private ImmutableDictionary<object, IPluginService> _servicesByInterface = ImmutableDictionary<object, IPluginService>.Empty;

    /// <summary>
    /// Disposes all registered plugins.
    /// </summary>
    /// <returns>A task that represents the asynchronous dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        // Plugins are disposed one at a time in registration order, each awaited before the next.
        foreach (IPlugin plugin in _plugins)
        {
            await plugin.DisposeAsync();
        }
    }

    /// <summary>
    /// Finds a plugin by its interface.
    /// </summary>
    /// <typeparam name="T">The type of the plugin interface.</typeparam>
    /// <param name="pluginInterface">The interface of the plugin to find.</param>
    /// <returns>The plugin instance if found, otherwise <c>null</c>.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="pluginInterface"/> is <c>null</c>.</exception>
    public IPlugin<T>? FindPluginByInterface<T>(T pluginInterface) where T : class, IEnableable
    {
        ArgumentNullException.ThrowIfNull(pluginInterface);

        // The lookup key is the interface instance itself, not its type; a plugin found under a
        // different generic interface type yields null.
        if (_pluginsByInterface.TryGetValue(pluginInterface, out var plugin) && plugin is IPlugin<T> typedPlugin)
        {
            return typedPlugin;
        }

        return null;
    }

    /// <summary>
    /// Finds a plugin by its interface.
    /// </summary>
    /// <param name="pluginInterface">The interface of the plugin to find.</param>
    /// <returns>The plugin instance if found, otherwise <c>null</c>.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="pluginInterface"/> is <c>null</c>.</exception>
    [return: MaybeNull]
    public IPlugin? FindPluginByInterface(object pluginInterface)
    {
        ArgumentNullException.ThrowIfNull(pluginInterface);

        return _pluginsByInterface.GetValueOrDefault(pluginInterface);
    }

    /// <summary>
    /// Finds a service for a specified plugin.
    /// </summary>
    /// <typeparam name="T">The type of the plugin whose service to find.</typeparam>
    /// <param name="plugin">The plugin whose service to find.</param>
    /// <returns>The plugin service. Returns <c>null</c> if not found.</returns>
    [return: MaybeNull]
    public IPluginService<T>? FindServiceForPlugin<T>(IPlugin plugin) where T : class => (from s in _services where s.ServiceInterfaceType == typeof(T) select s).Cast<IPluginService<T>>().FirstOrDefault(service => service.Plugin == plugin);

    /// <summary>
    /// Finds a service for a specified plugin.
    /// </summary>
    /// <param name="plugin">The plugin whose service to find.</param>
    /// <returns>The plugin service. Returns <c>null</c> if not found.</returns>
    [return: MaybeNull]
    public IPluginService? FindServiceForPlugin(IPlugin plugin) => _services.FirstOrDefault(s => s.Plugin == plugin);

    /// <summary>
    /// Gets the collection of plugins of a specified type.
    /// </summary>
    /// <typeparam name="T">The type of the plugins to retrieve.</typeparam>
    /// <param name="requireEnabledPlugin">If <c>true</c>, the only the enabled plugins are returned. If <c>false</c>, all plugins of the specified type are returned.</param>
    /// <param name="requireLoadedPlugin">If <c>true</c>, specifies that only the loaded plugins of the specified type are returned. If <c>false</c>, specifies that all plugins of the specified type are returned.</param>
    /// <returns>A collection of plugin instances matching the specified parameters.</returns>
    public IList<IPlugin<T>> GetPlugins<T>(bool requireEnabledPlugin = false, bool requireLoadedPlugin = false) where T : class, IEnableable
    {
        // Plugins are matched on their exact declared interface type, so a plugin registered under
        // a derived or base interface type is not returned.
        List<IPlugin<T>> plugins = [.. (from p in _plugins where p.PluginInterfaceType == typeof(T) select p).Cast<IPlugin<T>>()];

        // The loaded filter is applied first, so when both filters are requested, plugins that
        // are not loaded (and have no interface) are left out before IsEnabled is read.
        if (requireLoadedPlugin)
        {
            plugins = [.. from p in plugins where p.LoadState == PluginLoadState.Loaded select p ];
        }

        return requireEnabledPlugin ? [.. from p in plugins where p.PluginInterface.IsEnabled select p] : plugins;
    }

    /// <summary>
    /// Gets the collection of services of a specified type for the specified plugin.
    /// </summary>
    /// <typeparam name="TService">The type of the services to retrieve.</typeparam>
    /// <param name="plugin">The plugin whose services should be retrieved.</param>
    /// <returns>A collection of service instances matching the specified parameters.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="plugin"/> is <c>null</c>.</exception>
    public IList<IPluginService<TService>> GetServices<TService>(IPlugin plugin) where TService : class
    {
        ArgumentNullException.ThrowIfNull(plugin);

        // Services are matched on their exact interface type and on reference equality of the
        // owning plugin.
        IList<IPluginService<TService>> services = [.. from service in (from s in _services where s.ServiceInterfaceType == typeof(TService) select s).Cast<IPluginService<TService>>() where service.Plugin == plugin select service];

        return services;
    }

    /// <summary>
    /// Gets the collection of services of a specified type.
    /// </summary>
    /// <typeparam name="T">The type of the interface for the services to retrieve.</typeparam>
    /// <param name="requireEnabledPlugin">If <c>true</c>, the only the enabled services are returned. If <c>false</c>, all services of the specified type are returned.</param>
    /// <returns>A collection of service instances matching the specified parameters.</returns>
    public IList<IPluginService<T>> GetServices<T>(bool requireEnabledPlugin = false) where T : class
    {
        List<IPluginService<T>> services = [.. (from s in _services where s.ServiceInterfaceType == typeof(T) select s).Cast<IPluginService<T>>()];

        // Enabled here means the owning plugin's interface is enabled; the service itself has no
        // enabled flag checked.
        return requireEnabledPlugin ? [.. from service in services where service.Plugin.PluginInterface.IsEnabled == true select service] : services;
    }

    /// <summary>
    /// Registers the specified plugin with the registry.
    /// </summary>
    /// <typeparam name="T">The type of interface implemented by the plugin.</typeparam>
    /// <param name="plugin">The plugin to register.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="plugin"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the specified type does not match the type of the plugin's implemented interface.</exception>
    public void RegisterPlugin<T>(IPlugin<T> plugin) where T : class, IEnableable
    {
        ArgumentNullException.ThrowIfNull(plugin);

        if (plugin.PluginInterfaceType != typeof(T))
        {
            throw new InvalidOperationException(Resource.PluginRegistry_RegisterPlugin_The_specified_type_does_not_match_the_plugin_interface_type_);
        }

        var added = false;

        // ImmutableInterlocked.Update may run this lambda more than once under contention, so the
        // final result decides; a repeat registration of the same plugin leaves the list unchanged
        // and returns early below without subscribing or raising events.
        ImmutableInterlocked.Update(ref _plugins, l =>
        {
            if (l.Contains(plugin))
            {
                return l;
            }

            added = true;

            return l.Add(plugin);
        });

        // Only the call that actually added the plugin goes on, so the load-state handler is
        // subscribed once per plugin and PluginAdded fires once.
        if (!added)
        {
            return;
        }

        // Subscribing before the load-state check means a plugin that finishes loading after this
        // point still gets its services registered through the handler.
        plugin.LoadStateChanged += WhenLoadStateChanges;

        // A plugin that is already loaded will not raise a later transition to Loaded, so its
        // services are registered here directly.
        if (plugin.LoadState == PluginLoadState.Loaded)
        {
            RegisterPluginServices(plugin);
        }

        // Listeners are told about the plugin only after any services of an already loaded plugin
        // are in the registry.
        RaisePluginAdded(new(plugin, typeof(T)));
    }

    /// <summary>
    /// Registers the service with the registry.
    /// </summary>
    /// <typeparam name="T">The type of the service interface.</typeparam>
    /// <param name="service">The service to register.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="service"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">Thrown if the service has a <c>null</c> plugin.</exception>
    /// <exception cref="PluginLoadException">Thrown if the plugin of the service is not in a loaded state.</exception>
    /// <exception cref="PluginNotRegisteredException">Thrown if the plugin of the service has not been registered.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the specified type does not match the type of the service implemented interface.</exception>
    public void RegisterService<T>(IPluginService<T> service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);

        if (service.Plugin is null)
        {
            throw new ArgumentException(Resource.PluginRegistry_RegisterService_The_service_s_plugin_cannot_be_null_);
        }

        if (service.ServiceInterfaceType != typeof(T))
        {
            throw new InvalidOperationException(Resource.PluginRegistry_RegisterService_The_specified_type_does_not_match_the_type_of_the_service_interface_);
        }

        // Services are accepted only for registered plugins; a plugin becomes registered only
        // through RegisterPlugin.
        if (!_plugins.Contains(service.Plugin))
        {
            throw new PluginNotRegisteredException(Resource.PluginRegistry_RegisterService_The_plugin_must_be_registered_before_any_services_can_be_registered_);
        }

        // The load check comes after the registration check, so an unregistered plugin reports
        // PluginNotRegisteredException even when it is also not loaded.
        if (service.Plugin.LoadState != PluginLoadState.Loaded)
        {
            throw new PluginLoadException(Resource.PluginRegistry_RegisterService_The_plugin_must_be_loaded_before_services_can_be_registered_);
        }

        var added = false;

        // Same contention rule as for plugins: a service already in the list is kept once and no
        // ServiceAdded event is raised for it again.
        ImmutableInterlocked.Update(ref _services, l =>
        {
            if (l.Contains(service))
            {
                return l;
            }

            added = true;

            return l.Add(service);
        });

        // The interface map is updated even for a repeated service; the latest service for a given
        // interface object replaces any earlier entry.
        _ = ImmutableInterlocked.AddOrUpdate(ref _servicesByInterface, service.ServiceInterface, _ => service, (_, _) => service);

        if (added)
        {
            // The event is raised without awaiting, so RegisterService returns before asynchronous
            // listeners finish.
            RaiseServiceAdded(new(service, typeof(T))).SafeFireAndForget();
        }
    }

    private void RaisePluginAdded(PluginRegistrationEventArgs args) => PluginAdded?.Invoke(this, args);

    private async ValueTask RaiseServiceAdded(PluginServiceRegistrationEventArgs args) => await ServiceAdded.InvokeAsync(this, args);

    private void RegisterPluginServices(IPlugin plugin)
    {
        if (plugin.PluginInterface is null)
        {
            throw new InvalidOperationException("The plugin interface cannot be null");
        }

        // The plugin's creator registers its services through a wrapper bound to this plugin,
        // which calls RegisterService while the plugin is Loaded and so passes that check. With no
        // creator, no services are registered, yet the plugin is still mapped by interface below.
        plugin.Creator?.RegisterServices(new PluginServiceRegistrationWrapper(plugin, this, _loggerFactory.CreateLogger<PluginServiceRegistrationWrapper>()));

        // The interface map is filled only once a plugin is loaded, so FindPluginByInterface
        // returns null for a plugin that is registered but not yet loaded.
        _ = ImmutableInterlocked.AddOrUpdate(ref _pluginsByInterface, plugin.PluginInterface, _ => plugin, (_, _) => plugin);
    }

    private void WhenLoadStateChanges(object? sender, EventArgs e)
    {
        // Only the transition to Loaded registers services; other state changes and senders that
        // are not plugins are ignored.
        if (sender is not IPlugin plugin || plugin.LoadState != PluginLoadState.Loaded)
        {
            return;
        }

        RegisterPluginServices(plugin);
    }
}
