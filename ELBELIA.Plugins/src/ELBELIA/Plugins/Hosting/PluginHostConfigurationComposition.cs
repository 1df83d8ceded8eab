/*
 * Registers the plugin host and its configuration as singletons. The configuration factory builds
 * the configuration from the resolved FileSystem and license manager, sets the workspace plugins,
 * manifest and configuration directories, and sets the version. The host singleton then resolves
 * that configuration. The IPluginHost, registry and accessor registrations all resolve the one
 * PluginHost instance.
 */
using System.Reflection;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Plugins.Hosting;
using DorneBex.Core;
using DorneBex.Core.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting;

[InjectableComposition]
internal static class PluginHostConfigurationComposition
{
    public static void Compose(IServiceCollection collection)
    {
        collection.AddSingleton(
            c =>
            {
                MirusPaths paths = MirusPaths.Current;
                PluginHostConfiguration configuration = new(
                    c.GetRequiredService<FileSystem>(),
                    c.GetRequiredService<IPluginLicenseManager>());
                // ConfigurePaths throws if any of these directories does not exist, which makes
                // resolving this singleton fail.
                configuration.ConfigurePaths(
                    paths.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins),
                    paths.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins),
                    paths.GetSpecialPath(MirusPaths.SpecialPath.Configuration));
                // GetExecutingAssembly returns the assembly that holds this composition, so the
                // host version is this library's major.minor.patch version.
                configuration.ConfigureHostVersion(Assembly.GetExecutingAssembly().GetMajorMinorPatchVersion());
                return configuration;
            });

        // The host is built over this same collection, so a plugin that configures services gets
        // a child container holding the application's registrations. Its registry and accessor
        // are the ones the application and the plugins resolve.
        collection.AddSingleton(c => new PluginHost(
            c.GetRequiredService<PluginHostConfiguration>(), c, collection, c.GetRequiredService<ILoggerFactory>()));
        collection.AddSingleton<IPluginHost>(c => c.GetRequiredService<PluginHost>());
        collection.AddSingleton<IPluginRegistry>(c => c.GetRequiredService<PluginHost>().Registry);
        collection.AddSingleton<IPluginAccessor>(c => c.GetRequiredService<PluginHost>().Accessor);
    }
}
