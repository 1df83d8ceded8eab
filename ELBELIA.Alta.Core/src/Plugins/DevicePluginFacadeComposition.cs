/*
 * Registers the device plugin facade as an open generic transient, so each resolve of
 * IDevicePluginProviderFacade for a device type gets a new instance.
 */
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta.Plugins;

[InjectableComposition]
internal static class DevicePluginFacadeComposition
{
    public static void Compose(IServiceCollection collection)
    {
        collection.AddTransient(typeof(IDevicePluginProviderFacade<>), typeof(DevicePluginFacade<>));
    }
}
