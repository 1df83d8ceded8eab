#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Describes a service.
/// </summary>
/// <typeparam name="T">Type of service interface.</typeparam>
public class PluginService<T> : IPluginService<T> where T: class
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginService(
        IPlugin? plugin,
        T serviceInterface) {

        // A null plugin marks a service with no source plugin; the facade then raises ServiceAdded
        // but attaches no enable tracking.
        Plugin = plugin;
        ServiceInterface = serviceInterface;
    }

    #region IPluginService members

    /// <summary>
    /// Source plugin.
    /// </summary>
    public IPlugin? Plugin { get; }

    /// <summary>
    /// Type of service.
    /// </summary>
    public Type ServiceInterfaceType => typeof(T);

    /// <summary>
    /// Service's interface.
    /// </summary>
    public T ServiceInterface { get; }

    #endregion

    /// <summary>
    /// Service's interface.
    /// </summary>
    object IPluginService.ServiceInterface => ServiceInterface;
}
