using Microsoft.Extensions.Logging;

#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Manager something related to a series of plugins.
/// </summary>
/// <typeparam name="T">Type of handled service interface.</typeparam>
public abstract class ServiceManager<T> : IDisposable where T: class
{
    private readonly IPluginRegistryServiceFacade<T> _facade;

    /// <summary>
    /// Creates an instance.
    /// </summary>
    /// <param name="facade">Plugin registry service facade.</param>
    protected ServiceManager(
        IPluginRegistryServiceFacade<T> facade, ILogger<ServiceManager<T>> logger) {

        _facade = facade
            ?? throw new ArgumentNullException(nameof(facade));

        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The facade holds this handler weakly, so the manager must be kept alive elsewhere to
        // keep receiving updates.
        _facade.ServiceEnabled += WhenAServiceIsEnabled;
    }

    /// <summary>
    /// Logger.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    /// <param name="disposing">Whether managed resources should be disposed.</param>
    protected virtual void Dispose(bool disposing) {
        if (disposing)
            _facade.ServiceEnabled -= WhenAServiceIsEnabled;
    }

    /// <summary>
    /// Forces an update on all services.
    /// </summary>
    protected virtual void UpdateAllServices()
    {
        // Only enabled services are updated; disabled ones are left as they are.
        foreach (var service in _facade.EnabledServiceInterfaces)
            UpdateService(service);
    }

    /// <summary>
    /// Updates a service's interface for managment.
    /// </summary>
    protected abstract void UpdateService(T serviceInterface);

    /// <summary>
    /// Only enabling triggers an update; disabling a service calls nothing here.
    /// </summary>
    private void WhenAServiceIsEnabled(
        object? sender, PluginServiceEventArgs<T> e) => UpdateService(e.Service.ServiceInterface);

}
