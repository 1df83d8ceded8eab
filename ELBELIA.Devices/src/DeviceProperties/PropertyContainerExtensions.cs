
/*
 * Unregisters a setting only when the container reports it as registered, and returns whether that
 * happened.
 */
namespace ELBELIA.Devices.DeviceProperties;

public static class PropertyContainerExtensions
{
    public static bool TryUnregisterSetting(this IComponentContainer componentContainer, IDeviceSetting setting)
    {
        if (!componentContainer.HasSetting(setting)) return false;

        componentContainer.UnregisterSetting(setting);
        return true;
    }
}
