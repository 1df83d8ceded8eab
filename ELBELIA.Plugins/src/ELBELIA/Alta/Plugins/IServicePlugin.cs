using ELBELIA.Devices;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// A plugin of type Service: an enableable service with no device behind it.
/// </summary>
public interface IServicePlugin : IEnableable
{
}
