#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Event data for a registry's plugin service-related event.
/// </summary>
/// <typeparam name="T">Type of service interface.</typeparam>
public class PluginServiceEventArgs<T> : AsyncEventArgs where T: class
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginServiceEventArgs(IPluginService<T> service) => Service = service;

    /// <summary>
    /// Service affected by the event.
    /// </summary>
    public IPluginService<T> Service { get; }
}
