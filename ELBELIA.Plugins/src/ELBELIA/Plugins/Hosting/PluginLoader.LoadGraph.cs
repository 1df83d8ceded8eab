using System.Collections.Immutable;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Properties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting
{
    public partial class PluginLoader
    {
        /// <summary>
        /// A plugin still loading after this long is reported; the loader keeps waiting for it.
        /// </summary>
        private static readonly TimeSpan PluginLoadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Loads the plugins through one dependency graph, so a plugin shared by several others
        /// loads once. Python plugins load after the rest, since their script engine is only
        /// handed dependency assemblies that are already loaded.
        /// </summary>
        private async Task LoadPlugins(ImmutableList<PluginConfiguration> configurations,
            ImmutableList<PluginConfiguration> pythonConfigurations, IPluginLicenseManager mirusLicenseManager)
        {
            PluginLoadGraph graph = new PluginLoadGraph(mirusLicenseManager, _logger,
                (configuration, _) => CreatePlugin(configuration, _serviceCollection, _serviceProvider));

            await LoadPlugins(graph, configurations);
            await LoadPlugins(graph, pythonConfigurations);
        }

        /// <summary>
        /// Starts every load, then awaits them in order. A plugin whose load throws is logged and
        /// the others still load.
        /// </summary>
        private async Task LoadPlugins(PluginLoadGraph graph, ImmutableList<PluginConfiguration> configurations)
        {
            List<(PluginConfiguration Configuration, Task<PluginLoadState> Load)> loads =
                configurations.Select(c => (c, graph.GetLoadOperation(c).Load())).ToList();

            foreach ((PluginConfiguration configuration, Task<PluginLoadState> load) in loads)
            {
                try
                {
                    if (await Task.WhenAny(load, Task.Delay(PluginLoadTimeout)) != load)
                    {
                        _logger.LogWarning("{PluginName} did not load in the expected time", configuration.PluginManifest.DisplayName);
                        ToastNotificationPost.SendWarning(string.Format(Resource.PluginLoader_LoadPlugins__0__did_not_load_in_the_expected_time, configuration.PluginManifest.DisplayName));
                    }

                    PluginLoadState state = await load;
                    _logger.LogDebug("{PluginName} load finished: {LoadState}", configuration.PluginManifest.DisplayName, state);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "{PluginName} failed to load", configuration.PluginManifest.DisplayName);
                }
            }
        }
    }
}
