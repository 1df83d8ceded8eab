/*
 * Presents a plugin registry's services of interface type T and re-raises registry and plugin
 * notifications as weakly held, awaitable events. On construction it subscribes to the registry's
 * ServiceAdded and attaches Enabled and Disabled handlers to the plugin interface of each existing
 * T service that has a plugin. Services registered later are attached by the same path. Each
 * handler maps the notifying object back to its plugin and T service through the registry before
 * raising ServiceAdded, ServiceEnabled or ServiceDisabled. The list properties query the registry
 * again on every access, and Dispose removes the subscriptions.
 */
#nullable enable

using ELBELIA.Devices;
using AsyncAwaitBestPractices;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Facilitates interacting with plugins.
/// </summary>
public class PluginRegistryServiceFacade<T> : IPluginRegistryServiceFacade<T> where T: class
{
    /// <summary>
    /// Plugin interfaces whose Enabled and Disabled events this instance handles. It lets
    /// AttachEnablable subscribe each interface once and lets Dispose detach every one of them.
    /// </summary>
    private readonly IList<IEnableable> _attachedEnables;
    private readonly IPluginRegistry _pluginRegistry;
    /// <summary>
    /// One manager holds the subscribers of all three public events. InvokeAsync picks the
    /// subscribers by event name.
    /// </summary>
    private readonly WeakEventManager _weakEventManager = new WeakEventManager();

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginRegistryServiceFacade(IPluginRegistry pluginRegistry)
    {
        _pluginRegistry = pluginRegistry
            ?? throw new ArgumentNullException(nameof(pluginRegistry));

        _attachedEnables = new List<IEnableable>();

        // The loop below covers services already in the registry, and this handler covers services
        // added afterwards.
        _pluginRegistry.ServiceAdded += WhenANewServiceIsAdded;

        foreach (var service in _pluginRegistry.GetServices<T>())
            if (service.Plugin != null)
                AttachEnablable(service.Plugin.PluginInterface);
    }

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A service's interface was added.
    /// </summary>
    public event EventHandler<PluginServiceEventArgs<T>>? ServiceAdded
    {
        add => _weakEventManager.AddEventHandler(value);
        remove => _weakEventManager.RemoveEventHandler(value);
    }

    /// <summary>
    /// A service's interface was disabled.
    /// </summary>
    public event EventHandler<PluginServiceEventArgs<T>>? ServiceDisabled
    {
        add => _weakEventManager.AddEventHandler(value);
        remove => _weakEventManager.RemoveEventHandler(value);
    }

    /// <summary>
    /// A service's interface was enabled.
    /// </summary>
    public event EventHandler<PluginServiceEventArgs<T>>? ServiceEnabled
    {
        add => _weakEventManager.AddEventHandler(value);
        remove => _weakEventManager.RemoveEventHandler(value);
    }

    #region IPluginRegistryServiceFacade<T> members

    /// <summary>
    /// All interfaces listed.
    /// </summary>
    public IList<T> AllServiceInterfaces =>
        _pluginRegistry.GetServices<T>().Select(s => s.ServiceInterface).ToList();

    /// <summary>
    /// All listed services.
    /// </summary>

    public IList<IPluginService<T>> AllServices => _pluginRegistry.GetServices<T>();

    /// <summary>
    /// All enabled interfaces.
    /// </summary>
    public IList<T> EnabledServiceInterfaces =>
        _pluginRegistry.GetServices<T>(true).Select(s => s.ServiceInterface).ToList();

    /// <summary>
    /// Enabled services.
    /// </summary>
    public IList<IPluginService<T>> EnabledServices => _pluginRegistry.GetServices<T>(true);

    /// <summary>
    /// Finds a service for a given plugin interface.
    /// </summary>
    public IPluginService<T>? FindForPluginInterface(object pluginInterface)
    {
        ArgumentNullException.ThrowIfNull(pluginInterface);
        // The lookup has two steps, from the interface to its plugin and then from the plugin to
        // its T service. The result is null if the registry doesn't know the interface or if the
        // plugin has no T service.
        var plugin = _pluginRegistry.FindPluginByInterface(pluginInterface);

        if (plugin == null)
            return null;


        return _pluginRegistry.FindServiceForPlugin<T>(plugin);
    }
    #endregion

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    /// <param name="disposing">Whether managed resources should be disposed.</param>
    protected virtual void Dispose(bool disposing)
    {
        // The handlers on plugin interfaces and the ServiceAdded subscription on the registry are
        // detached here.
        if (disposing)
        {
            _pluginRegistry.ServiceAdded -= WhenANewServiceIsAdded;
            foreach (var enableable in _attachedEnables)
            {
                enableable.Disabled -= WhenDeviceIsDisabled;
                enableable.Enabled -= WhenDeviceIsEnabled;
            }
        }
    }

    /// <summary>
    /// Raises the <see cref="PluginRegistryServiceFacade{T}.ServiceAdded"/> event.
    /// </summary>
    /// <param name="args">Arguments.</param>
    protected virtual async ValueTask RaiseServiceAdded(
        PluginServiceEventArgs<T> args) {

        // The name passed here must match the event's name, or the manager finds no subscribers to
        // call.
        await _weakEventManager.InvokeAsync(
            this, nameof(ServiceAdded), args);
    }

    /// <summary>
    /// Raises the <see cref="PluginRegistryServiceFacade{T}.ServiceDisabled"/> event.
    /// </summary>
    /// <param name="args">Arguments.</param>
    protected virtual async ValueTask RaiseServiceDisabled(
        PluginServiceEventArgs<T> args) {

        await _weakEventManager.InvokeAsync(
            this, nameof(ServiceDisabled), args);
    }

    /// <summary>
    /// Raises the <see cref="PluginRegistryServiceFacade{T}.ServiceEnabled"/> event.
    /// </summary>
    /// <param name="args">Arguments.</param>
    protected virtual async ValueTask RaiseServiceEnabled(
        PluginServiceEventArgs<T> args) {

        await _weakEventManager.InvokeAsync(
            this, nameof(ServiceEnabled), args);
    }

    /// <summary>
    /// The Contains check keeps the handlers from being added twice when an interface is attached
    /// again. For example, a plugin seen at construction may also be announced later through
    /// ServiceAdded, and without the check each toggle would raise the event twice.
    /// </summary>
    private void AttachEnablable(IEnableable? enableable)
    {
        if (enableable == null)
            return;

        if (!_attachedEnables.Contains(enableable))
        {
            enableable.Enabled += WhenDeviceIsEnabled;
            enableable.Disabled += WhenDeviceIsDisabled;

            _attachedEnables.Add(enableable);
        }
    }

    /// <summary>
    /// The handler ignores registrations whose interface type is not exactly T, even if they derive
    /// from it. It also ignores registrations that aren't IPluginService&lt;T&gt;.
    /// </summary>
    private async void WhenANewServiceIsAdded(
        object? sender,
        PluginServiceRegistrationEventArgs e) {

        if (e.ServiceObject.ServiceInterfaceType != typeof(T))
            return;

        var serviceObject = e.ServiceObject;

        if (serviceObject is not IPluginService<T> service)
            return;

        await e.HandleAsync(async () => {
            // ServiceAdded is raised before the plugin's handlers are attached. A service with no
            // plugin raises only this event.
            await RaiseServiceAdded(new PluginServiceEventArgs<T>(service));

            if (service.Plugin == null)
                return;

            AttachEnablable(service.Plugin.PluginInterface);

            // A plugin that is already enabled when its service is added is reported as enabled at
            // once. Without this, subscribers would hear of it only through a later Enabled event.
            if (service.Plugin.PluginInterface?.IsEnabled == true)
                await RaiseServiceEnabled(new PluginServiceEventArgs<T>(service));
        });
    }

    private async void WhenDeviceIsDisabled(object? sender, DisabledEventArgs e)
    {
        // The plugin is found from e.Enableable, not from the sender. Interfaces the registry no
        // longer knows, or plugins with no T service, raise nothing.
        var plugin = _pluginRegistry.FindPluginByInterface(e.Enableable);

        if (plugin == null)
            return;

        var service = _pluginRegistry.FindServiceForPlugin<T>(plugin);

        if (service == null)
            return;

        await e.HandleAsync(async () => {
            await RaiseServiceDisabled(new PluginServiceEventArgs<T>(service));
        });
    }

    private async void WhenDeviceIsEnabled(object? sender, EnabledEventArgs e)
    {
        // The enabled path repeats the disabled one: it resolves the interface to its plugin and T
        // service, and raises nothing if either lookup fails.
        var plugin = _pluginRegistry.FindPluginByInterface(e.Enableable);

        if (plugin == null)
            return;

        var service = _pluginRegistry.FindServiceForPlugin<T>(plugin);

        if (service == null)
            return;

        await e.HandleAsync(async () => {
            await RaiseServiceEnabled(new PluginServiceEventArgs<T>(service));
        });
    }
}
