using ELBELIA.Devices;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Lists device interfaces from plugins.
/// </summary>
public interface IPluginAccessor
{
    /// <summary>
    /// Gets all device interfaces from all enabled plugins.
    /// </summary>
    IReadOnlyList<IDevice> AllDeviceInterfaces { get; }

    /// <summary>
    /// Device interfaces from enabled plugins only.
    /// </summary>
    IReadOnlyList<IDevice> AllEnabledDeviceInterfaces { get; }

    /// <summary>
    /// Gets the plugins accessor.
    /// </summary>
    IPluginsFacade Plugins { get; }
}
