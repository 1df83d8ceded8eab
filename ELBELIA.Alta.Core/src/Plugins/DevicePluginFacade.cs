/*
 * Relays state and diagnostic events from each loaded device plugin to this facade's own
 * subscribers. When the base class processes a plugin load, the plugin is recorded once in an
 * immutable list and seven device events are hooked; disposal walks that list to unhook them.
 * Enabling runs the plugin's license validators, while enabled and disabled first call an
 * overridable hook and then await subscribers. Error, warning, halt and resume are raised straight
 * through, and handlers live in WeakEventManager, looked up by event name.
 */
using System.Collections.Immutable;
using AsyncAwaitBestPractices;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace ELBELIA.Alta.Plugins;

#pragma warning disable CA1010 // We do our own enumeration management
public class DevicePluginFacade<T> : PluginRegistryPluginFacade<T>,
    IDevicePluginProviderFacade<T> where T : class, IDevice
#pragma warning restore CA1010
{
    #region Constructors

    public DevicePluginFacade(IPluginRegistry pluginRegistry, ILogger<DevicePluginFacade<T>> logger)
        : base(pluginRegistry, logger)
    {
        // Starts empty so that disposal before any plugin loads has nothing to unhook.
        _attachedPlugins = [];
    }

    #endregion
    #region Private Members

    /// <summary>
    /// Replaced atomically through ImmutableInterlocked, so concurrent loads cannot both add the
    /// same plugin or lose an addition.
    /// </summary>
    private ImmutableList<IPlugin<T>> _attachedPlugins;

    #endregion
    #region Events

    /// <summary>
    /// No delegate field backs the event; RaiseEvent and InvokeAsync later find these handlers by
    /// the string from nameof.
    /// </summary>
    public event EventHandler<DisabledEventArgs>? DeviceDisabled
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    public event EventHandler<EnabledEventArgs>? DeviceEnabled
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    public event EventHandler<HaltedEventArgs>? DeviceHalted
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    public event EventHandler? DeviceResumed
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    public event EventHandler<ErrorEventArgs>? ErrorOccurred
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    public event EventHandler<WarningEventArgs>? WarningOccurred
    {
        add => WeakEventManager.AddEventHandler(value);
        remove => WeakEventManager.RemoveEventHandler(value);
    }

    #endregion
    #region IDevicePluginProviderFacade Overrides

    /// <summary>
    /// Filters on each read and copies into a new list, so callers get a snapshot that later enable
    /// or disable changes do not alter.
    /// </summary>
    public IList<T> EnabledInterfaces => Interfaces.Where(pi => pi.IsEnabled).ToList();

    /// <summary>
    /// Filters on the device's IsEnabled, not on the plugin's load state.
    /// </summary>
    public IList<IPlugin<T>> EnabledPlugins => LoadedPlugins.Where(pi => pi.PluginInterface.IsEnabled).ToList();

    #endregion
    #region Private Methods

    /// <summary>
    /// Unhooks every attached plugin not already disposed, swallowing exceptions per plugin so one
    /// failing device does not stop the rest from being detached.
    /// </summary>
    protected override ValueTask DisposeAsyncCore()
    {
        foreach (var plugin in _attachedPlugins)
        {
            try
            {
                if (plugin.LoadState is PluginLoadState.Disposed)
                {
                    continue;
                }

                var device = plugin.PluginInterface;

                device.Enabling -= WhenDeviceIsEnabling;
                device.Enabled -= WhenDeviceIsEnabled;
                device.Disabled -= WhenDeviceIsDisabled;
                device.ErrorOccurred -= WhenDeviceErrorOccurs;
                device.WarningOccurred -= WhenDeviceWarningOccurs;
                device.Halted -= WhenDeviceHalts;
                device.Resumed -= WhenDeviceResumes;
            }
            catch
            {
                // Let it go and continue.
            }
        }

        // Base disposal runs only after all device handlers are removed.
        return base.DisposeAsyncCore();
    }

    /// <summary>
    /// Process actions on data when the device is disabled.
    /// </summary>
    /// <param name="sender">Object sending the event.</param>
    /// <param name="args">Event Arguments (see EnableableEventArgs).</param>
    protected virtual Task OnDeviceDisabled(object? sender, DisabledEventArgs args)
    {
        // Does nothing by default; an override is awaited inside the device's HandleAsync before
        // DeviceDisabled subscribers run.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Process actions on data when the device is enabled.
    /// </summary>
    /// <param name="sender">Object sending the event.</param>
    /// <param name="args">Event Arguments (see EnableableEventArgs).</param>
    protected virtual Task OnDeviceEnabled(object? sender, EnabledEventArgs args)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called synchronously before ErrorOccurred subscribers are raised.
    /// </summary>
    protected virtual void OnDeviceError(object? sender, ErrorEventArgs args)
    {
    }

    protected virtual void OnDeviceWarning(object? sender, WarningEventArgs args)
    {
    }

    /// <summary>
    /// The base work runs first, then the duplicate check; Update returns false when the lambda
    /// hands back the same list, which is what happens when the plugin is already present.
    /// </summary>
    protected override void ProcessPluginLoad(IPlugin<T> plugin)
    {
        base.ProcessPluginLoad(plugin);

        // Don't handle the same plugin twice
        if (!ImmutableInterlocked.Update(ref _attachedPlugins, l => l.Contains(plugin) ? l : l.Add(plugin)))
            return;

        // Subscribing only after a successful add keeps each handler attached at most once per
        // plugin.
        plugin.PluginInterface.Enabling += WhenDeviceIsEnabling;
        plugin.PluginInterface.Enabled += WhenDeviceIsEnabled;
        plugin.PluginInterface.Disabled += WhenDeviceIsDisabled;
        plugin.PluginInterface.ErrorOccurred += WhenDeviceErrorOccurs;
        plugin.PluginInterface.WarningOccurred += WhenDeviceWarningOccurs;
        plugin.PluginInterface.Halted += WhenDeviceHalts;
        plugin.PluginInterface.Resumed += WhenDeviceResumes;
    }

    protected virtual void WhenDeviceErrorOccurs(object? sender, ErrorEventArgs e)
    {
        OnDeviceError(sender, e);
        WeakEventManager.RaiseEvent(sender, e, nameof(ErrorOccurred));
    }

    private void WhenDeviceHalts(object? sender, HaltedEventArgs e)
    {
        WeakEventManager.RaiseEvent(sender, e, nameof(DeviceHalted));
    }

    private async void WhenDeviceIsEnabling(object? sender, AsyncCancelEventArgs e)
    {
        // A sender that is not a registered plugin is left unhandled and no license check runs.
        var pluginInstance = Registry.FindPluginByInterface(sender);
        if (pluginInstance == null)
        {
            return;
        }

        // Validators are fetched before HandleAsync and then awaited one at a time in order; an
        // exception from any validator stops the loop and surfaces inside HandleAsync.
        var validators = Registry.GetServices<IPluginLicenseValidator>(pluginInstance);
        await e.HandleAsync(
            async () =>
            {
                foreach (var v in validators)
                {
                    await v.ServiceInterface.EnsureValidLicense();
                }
            }
        );
    }

    private async void WhenDeviceIsDisabled(object? sender, DisabledEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            // Subscribers receive a new args object carrying the same fields, not the instance the
            // device passed in.
            var args = new DisabledEventArgs(e.Enableable, e.Reason, e.Unexpected, e.Recoverable, e.Error);
            await OnDeviceDisabled(sender, args);
            await WeakEventManager.InvokeAsync(sender, nameof(DeviceDisabled), args);
        });
    }

    private async void WhenDeviceIsEnabled(object? sender, EnabledEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            // Copies Enableable and IsReconnect into a fresh args object before the hook and
            // subscribers run, in that order.
            var args = new EnabledEventArgs(e.Enableable, e.IsReconnect);
            await OnDeviceEnabled(sender, args);
            await WeakEventManager.InvokeAsync(sender, nameof(DeviceEnabled), args);
        });
    }

    private void WhenDeviceResumes(object? sender, EventArgs e)
    {
        // The facade, not the device, is passed as the sender here.
        WeakEventManager.RaiseEvent(this, e, nameof(DeviceResumed));
    }

    private void WhenDeviceWarningOccurs(object? sender, WarningEventArgs e)
    {
        OnDeviceWarning(sender, e);
        // As with resume, the facade is the sender; the error and halt relays pass the device
        // instead.
        WeakEventManager.RaiseEvent(this, e, nameof(WarningOccurred));
    }

    #endregion
}
