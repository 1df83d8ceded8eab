using System.Reflection;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Plugins.Hosting;
using DorneBex.Core;
using DorneBex.Core.IO;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Plugins.Hosting;

/// <summary>
/// Picked up by the host's composition step, which calls Compose to add this registration.
/// </summary>
[InjectableComposition]
internal static class PluginHostConfigurationComposition
{
    public static void Compose(IServiceCollection collection)
    {
        // Registered as a singleton, so one configuration holds the paths and version for the
        // whole process; paths and version are set once here, at first resolve.
        collection.AddSingleton(
            c =>
            {
                MirusPaths paths = MirusPaths.Current;
                PluginHostConfiguration configuration = new(
                    c.GetRequiredService<FileSystem>(),
                    c.GetRequiredService<IPluginLicenseManager>());
                configuration.ConfigurePaths(
                    paths.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins),
                    paths.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins),
                    paths.GetSpecialPath(MirusPaths.SpecialPath.Configuration));
                // The host version comes from the executing assembly reduced to major, minor and
                // patch.
                configuration.ConfigureHostVersion(Assembly.GetExecutingAssembly().GetMajorMinorPatchVersion());
                return configuration;
            });
    }
}
