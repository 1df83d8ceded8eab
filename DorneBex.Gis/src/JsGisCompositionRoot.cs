/*
 * Registers the GNSS receiver types with a Microsoft.Extensions.DependencyInjection container.
 * Each receiver type is transient, so every resolve yields a new instance, while one
 * GnssReceiverHost is shared as the singleton behind IGnssReceiverHost.
 */
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.BadElf;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Ublox.Legacy;
using Microsoft.Extensions.DependencyInjection;

namespace DorneBex.Gis;

public static class JsGisCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddTransient<BadElfReceiver>();
        serviceCollection.AddSingleton<IGnssReceiverHost, GnssReceiverHost>();
        serviceCollection.AddTransient<HemisphereReceiver>();
        serviceCollection.AddTransient<SynchronizedNmeaReceiver>();
        serviceCollection.AddTransient<NmeaGnssReceiver>();
        serviceCollection.AddTransient<LegacyUbloxReceiver>();
    }
}
