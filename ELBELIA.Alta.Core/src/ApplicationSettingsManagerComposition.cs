/*
 * Registers the settings manager as a singleton created through ApplicationSettingsManager.Load,
 * and exposes its Provider as the IApplicationSettingsProvider singleton, so both resolve to the
 * same in-memory settings.
 */
using ELBELIA.Alta;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta;

[InjectableComposition]
internal static class ApplicationSettingsManagerComposition
{
    public static void Compose(IServiceCollection collection)
    {
        collection.AddSingleton<IApplicationSettingsManager>(
            c => ApplicationSettingsManager.Load(
                c.GetRequiredService<ILoggerFactory>().CreateLogger<ApplicationSettingsManager>()));

        collection.AddSingleton<IApplicationSettingsProvider>(
            s => s.GetRequiredService<IApplicationSettingsManager>().Provider);
    }
}
