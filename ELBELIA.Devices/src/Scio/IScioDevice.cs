/*
 * Device that exposes a scanner API client and a flag for whether scanning is enabled.
 */
namespace ELBELIA.Devices.Scio;

public interface IScioDevice
{
    IScioApiClient ApiClient { get; }
    bool ScioEnabled { get; }
}
