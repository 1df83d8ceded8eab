#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Event data for an event related to plugin services.
/// </summary>
public class PluginServiceRegistrationEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    /// <param name="serviceObject">Service affected by the event.</param>
    /// <param name="serviceType">Type of <paramref name="serviceObject"/>.</param>
    public PluginServiceRegistrationEventArgs(
        IPluginService serviceObject,
        Type serviceType) {

        // serviceType is stored as given and is not checked against serviceObject.
        ServiceObject = serviceObject;
        ServiceType = serviceType;
    }

    /// <summary>
    /// Service affected by the event.
    /// </summary>
    public IPluginService ServiceObject { get; }

    /// <summary>
    /// Type of service interface.
    /// </summary>
    public Type ServiceType { get; set; }
}
