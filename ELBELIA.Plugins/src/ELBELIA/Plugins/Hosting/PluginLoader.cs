/*
 * Reads every JSON manifest in the configured manifest root, turns each manifest into a
 * PluginConfiguration, links configurations to the ones they depend on, and then loads them.
 * LoadPlugins sorts the configurations and drops those the registry already holds. It separates
 * Python plugins from the rest and passes both lists to the three-argument overload, which
 * receives CreatePlugin's results. PluginLoadGraph gives each plugin id one PluginLoadOperation.
 * An operation for a plugin with dependencies awaits each dependency's operation before running
 * its own load, so a shared dependency's result is computed once and reused by every dependent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using DorneBex.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;
using PluginType = ELBELIA.Alta.Plugins.PluginType;

namespace ELBELIA.Plugins.Hosting
{
    /// <summary>
    /// Class for loading plugins.
    /// </summary>
    public partial class PluginLoader
    {
        /// <summary>
        /// Formatted with ".json" in the constructor, this gives the search pattern "*.json".
        /// </summary>
        private const string ManifestSearchString = "*{0}";

        private readonly PluginAssemblyLoader _assemblyLoader;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly List<PluginConfiguration> _pluginConfigurations;
        private readonly PluginVerifier _pluginVerifier;
        private readonly IPluginRegistry _registry;
        private readonly IServiceCollection _serviceCollection;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginLoader"/> class.
        /// </summary>
        /// <param name="pluginHostConfiguration">The plugin host configuration.</param>
        /// <param name="registry">The plugin registry.</param>
        /// <param name="serviceCollection">The service collection.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="System.ArgumentNullException">
        /// loggerFactory
        /// or
        /// registry
        /// or
        /// serviceProvider
        /// or
        /// serviceCollection
        /// </exception>
        /// <exception cref="System.ArgumentException">manifestRoot</exception>
        public PluginLoader(PluginHostConfiguration pluginHostConfiguration, IPluginRegistry registry,
            IServiceCollection serviceCollection, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            // These four dependencies are checked before any file is read, so a missing one fails
            // fast with ArgumentNullException and no manifest work is done.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _serviceCollection = serviceCollection ?? throw new ArgumentNullException(nameof(serviceCollection));
            MirusLicenseManager = pluginHostConfiguration.PluginLicenseManager;

            // A null or empty root stops construction here, before the directory listing below is
            // attempted.
            if (string.IsNullOrEmpty(pluginHostConfiguration.ManifestRoot))
            {
                throw new ArgumentException(Resource.PluginLoader_PluginLoader_The_host_configuration_manifest_root_cannot_be_null_or_empty_);
            }

            _logger = _loggerFactory.CreateLogger<PluginLoader>();

            // Files are listed and read through the host configuration's FileSystem object rather
            // than System.IO directly, so the manifests come from whatever file system that object
            // wraps.
            var manifestFiles = pluginHostConfiguration.FileSystem.Directory.GetFiles(
                pluginHostConfiguration.ManifestRoot,
                string.Format(CultureInfo.InvariantCulture, ManifestSearchString, ".json"));

            // Each file is parsed in full. Manifests whose PluginId equals Guid.Empty are dropped
            // before any configuration is built for them.
            var manifests =
                manifestFiles.Select(mf =>
                            PluginManifest.FromJson(pluginHostConfiguration.FileSystem.File.ReadAllText(mf)))
                    .Where(mf => mf.PluginId != Guid.Empty)
                    .ToList();

            // Every configuration must exist before the loop below runs, so a dependency can be
            // linked even when its manifest was listed after the dependent's.
            _pluginConfigurations = manifests.Select(pluginHostConfiguration.BuildPluginConfiguration).ToList();

            foreach (var pluginConfig in _pluginConfigurations)
            {
                if (pluginConfig.PluginManifest.Dependencies is not null)
                {
                    foreach (var dependency in pluginConfig.PluginManifest.Dependencies)
                    {
                        // A dependency is matched by its ComponentId against the other manifests'
                        // PluginId. An id with no matching manifest is not linked and raises no
                        // error. If several manifests share an id, FirstOrDefault links the first
                        // one in list order.
                        var config = _pluginConfigurations.FirstOrDefault(m =>
                            m.PluginManifest.PluginId == dependency.ComponentId);
                        if (config != null)
                        {
                            pluginConfig.AddDependency(config);
                        }
                    }
                }

                // Every configuration gets the same plugins, manifest and configuration roots from
                // the host configuration.
                pluginConfig.SetPaths(pluginHostConfiguration.PluginsRoot, pluginHostConfiguration.ManifestRoot,
                    pluginHostConfiguration.ConfigurationRoot);
            }

            // One verifier and one assembly loader are created here and shared by every plugin
            // that CreatePlugin builds.
            _pluginVerifier = new PluginVerifier(_loggerFactory.CreateLogger<PluginVerifier>());
            _assemblyLoader = new PluginAssemblyLoader(_loggerFactory.CreateLogger<PluginAssemblyLoader>());
        }

        /// <summary>
        /// Gets the plugin configurations.
        /// </summary>
        public ReadOnlyCollection<PluginConfiguration> Configurations => _pluginConfigurations.AsReadOnly();

        /// <summary>
        /// Gets the mirus license manager.
        /// </summary>
        public IPluginLicenseManager MirusLicenseManager { get; }

        /// <summary>
        /// Loads the plugins.
        /// </summary>
        /// <param name="mirusLicenseManager">The mirus license manager.</param>
        /// <returns>The awaited task</returns>
        public async Task LoadPlugins(IPluginLicenseManager mirusLicenseManager)
        {
            // Elapsed time is measured with the wall clock, so it includes every awaited load
            // below.
            var startTime = DateTime.Now;
            // Sorting by the count of direct dependencies puts plugins with none first. For
            // example, a plugin with 0 dependencies comes before one with 2. The list is sorted in
            // place, so the Configurations property reflects this order afterwards. List.Sort is
            // not stable, so plugins with equal counts may change relative order.
            _pluginConfigurations.Sort((p1, p2) => p1.Dependencies.Count.CompareTo(p2.Dependencies.Count));

            var configsToLoad = _pluginConfigurations.ToList();

            // Configurations whose Equals matches an already registered plugin's configuration are
            // removed. Because of this, a repeated call loads only plugins not registered yet. The
            // loop walks a copy so it can remove from configsToLoad while iterating.
            if (_registry.RegisteredPlugins.Count > 0)
            {
                //  Remove any plugin already loaded in the registry.
                var plugins = configsToLoad.ToList();
                foreach (var pluginConfig in plugins)
                {
                    var registeredPlugin = _registry.RegisteredPlugins.Where(registeredPlugin => registeredPlugin.Configuration.Equals(pluginConfig));
                    if (registeredPlugin.Any())
                    {
                        configsToLoad.Remove(pluginConfig);
                    }
                }
            }

            // Python plugins are moved into their own list, so configsToLoad afterwards holds only
            // the other file types.
            var pythonPlugins = configsToLoad.Where(plugin => plugin.PluginManifest.PluginFileType is PluginFileType.Python).ToList();

            foreach (var c in pythonPlugins)
            {
                configsToLoad.Remove(c);
            }

            // Both lists are snapshotted as immutable lists before the overload receives them, so
            // later changes to the working lists cannot affect it.
            await LoadPlugins(configsToLoad.ToImmutableList(), pythonPlugins.ToImmutableList(), mirusLicenseManager);

            var loadTime = DateTime.Now - startTime;
            // The logged count is the size of the full configuration list, including
            // configurations skipped above as already registered.
            _logger.LogInformation("Time to load {Count} plugins: {Elapsed} ms", _pluginConfigurations.Count, loadTime.TotalMilliseconds);
        }

        /// <summary>
        /// Chooses the plugin's generic interface type from the manifest's PluginType, awaits Load,
        /// registers the plugin and returns its LoadState. Device maps to IPlotCollectorAttachment,
        /// Printer to IDevice, both PlotCollector and Scanner to IPlotCollector, ObservationWedge
        /// to IObservationWedge and Service to IServicePlugin. A new creator wrapper is built for
        /// each call around the shared verifier and assembly loader.
        /// </summary>
        private async Task<PluginLoadState> CreatePlugin(PluginConfiguration configuration, IServiceCollection serviceCollection, IServiceProvider serviceProvider)
        {
            _logger.LogInformation("Loading plugin {PluginName} {PluginVersion}",
                configuration.PluginManifest.PluginName, configuration.PluginManifest.PluginInformationalVersion);

            PluginCreatorWrapper pluginCreator = new PluginCreatorWrapper(_pluginVerifier, _assemblyLoader, serviceCollection, _loggerFactory);

            switch (configuration.PluginManifest.PluginType)
            {
                case PluginType.Device:
                {
                    var plugin = new Plugin<IPlotCollectorAttachment>(configuration, serviceProvider, pluginCreator, _loggerFactory.CreateLogger<Plugin<IPlotCollectorAttachment>>());
                    await plugin.Load();
                    // Registration happens whatever LoadState Load produced, so failed plugins are
                    // also registered. Only an exception thrown by Load keeps a plugin out of the
                    // registry.
                    _registry.RegisterPlugin(plugin);
                    return plugin.LoadState;
                }
                    
                case PluginType.Printer:
                {
                    var plugin = new Plugin<IDevice>(configuration, serviceProvider, pluginCreator, _loggerFactory.CreateLogger<Plugin<IDevice>>());
                    await plugin.Load();
                    _registry.RegisterPlugin(plugin);
                    return plugin.LoadState;
                }

                case PluginType.PlotCollector:
                case PluginType.Scanner:
                {
                    var plugin = new Plugin<IPlotCollector>(configuration, serviceProvider, pluginCreator, _loggerFactory.CreateLogger<Plugin<IPlotCollector>>());
                    await plugin.Load();
                    _registry.RegisterPlugin(plugin);
                    return plugin.LoadState;
                }
                    
                case PluginType.ObservationWedge:
                {
                    var plugin = new Plugin<IObservationWedge>(configuration, serviceProvider, pluginCreator, _loggerFactory.CreateLogger<Plugin<IObservationWedge>>());
                    await plugin.Load();
                    _registry.RegisterPlugin(plugin);
                    return plugin.LoadState;
                }

                case PluginType.Service:
                {
                    var plugin = new Plugin<IServicePlugin>(configuration, serviceProvider, pluginCreator, _loggerFactory.CreateLogger<Plugin<IServicePlugin>>());
                    await plugin.Load();
                    _registry.RegisterPlugin(plugin);
                    return plugin.LoadState;
                }

                // A Python plugin is never wrapped in a Plugin or registered. Its assemblies are
                // preloaded and it is reported as Loaded, so plugins depending on it can proceed.
                case PluginType.Python:
                {
                    _assemblyLoader.PreloadAssemblies(configuration);
                    
                    // Python plugins only have their assemblies preloaded
                    return PluginLoadState.Loaded;
                }

                // Any PluginType value without a case above throws ArgumentOutOfRangeException,
                // and the exception propagates to whoever awaited the load.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Wraps one plugin's load so the operation runs at most once. Every caller of Load after
        /// the first receives the same result or the same exception.
        /// </summary>
        private sealed class PluginLoadOperation
        {
            private readonly IPluginLicenseManager _mirusLicenseManager;
            private readonly Func<PluginConfiguration, IPluginLicenseManager, Task<PluginLoadState>> _operation;

            /// <summary>
            /// Stays null until the first Load call claims it. After that it holds the task every
            /// later caller awaits.
            /// </summary>
            private TaskCompletionSource<PluginLoadState> _completion;

            public PluginLoadOperation(PluginConfiguration configuration, IPluginLicenseManager mirusLicenseManager,
                Func<PluginConfiguration, IPluginLicenseManager, Task<PluginLoadState>> operation)
            {
                _operation = operation;
                Configuration = configuration;
                _mirusLicenseManager = mirusLicenseManager;
            }

            public PluginConfiguration Configuration { get; }

            public async Task<PluginLoadState> Load()
            {
                TaskCompletionSource<PluginLoadState> completion =
                    new TaskCompletionSource<PluginLoadState>(TaskCreationOptions.RunContinuationsAsynchronously);

                // The atomic exchange lets exactly one caller install its completion source and
                // run the operation, even if several callers race. Each other caller sees a
                // non-null field and awaits the winner's task instead.
                if (Interlocked.CompareExchange(ref _completion, completion, null) is null)
                {
                    try
                    {
                        PluginLoadState result = await _operation(Configuration, _mirusLicenseManager);
                        completion.TrySetResult(result);
                        return result;
                    }
                    catch (Exception e)
                    {
                        // The exception is stored for the waiting callers and also rethrown to the
                        // first caller, so every caller observes the failure.
                        completion.TrySetException(e);
                        throw;
                    }
                }
                else
                {
                    return await _completion.Task;
                }
            }
        }

        /// <summary>
        /// Builds and caches one PluginLoadOperation per plugin id. A plugin without dependencies
        /// gets a plain checked load. A plugin with dependencies gets a deferred load that first
        /// awaits each dependency's operation.
        /// </summary>
        private sealed class PluginLoadGraph
        {
            private readonly Func<PluginConfiguration, IPluginLicenseManager, Task<PluginLoadState>> _loadOperation;
            private readonly IPluginLicenseManager _mirusLicenseManager;
            private readonly ILogger _logger;
            /// <summary>
            /// Keyed by PluginId, so a plugin reached through several dependents maps to a single
            /// entry and therefore a single operation.
            /// </summary>
            private readonly Dictionary<Guid, PluginLoadOperation> _operations = new Dictionary<Guid, PluginLoadOperation>();

            public PluginLoadGraph(IPluginLicenseManager mirusLicenseManager, ILogger logger,
                Func<PluginConfiguration, IPluginLicenseManager, Task<PluginLoadState>> loadOperation)
            {
                _mirusLicenseManager = mirusLicenseManager;
                _logger = logger;
                _loadOperation = loadOperation;
            }

            public PluginLoadOperation GetLoadOperation(PluginConfiguration configuration)
            {
                // A plugin with no dependencies runs LoadOperation, which applies the platform and
                // enabled checks before the injected load.
                if (configuration.Dependencies.IsEmpty())
                {
                    return _operations.GetOrAdd(configuration.PluginManifest.PluginId, () => new PluginLoadOperation(configuration, _mirusLicenseManager, LoadOperation));
                }

                // Select is lazy. Dependency operations are obtained through recursive
                // GetLoadOperation calls only when DeferredLoadOperation enumerates this sequence
                // at load time.
                IEnumerable<PluginLoadOperation> dependencyLoadOperations = configuration.Dependencies.Select(GetLoadOperation);
            
                async Task<PluginLoadState> DeferredLoadOperation(PluginConfiguration c, IPluginLicenseManager p)
                {
                    // The plugin's own platform and enabled checks run before any dependency is
                    // awaited, so a skipped plugin does not itself start dependency loads.
                    if (!VerifyPlatform(c, p))
                    {
                        return PluginLoadState.Skipped;
                    }

                    if (!VerifyEnabled(c))
                    {
                        return PluginLoadState.Skipped;
                    }

                    // Dependencies are awaited one after another in list order. The first
                    // dependency that ends in any state other than Loaded makes this plugin
                    // Failed, and the rest are not awaited. For example, if A depends on a
                    // disabled B, B returns Skipped, A logs a warning, posts a toast and returns
                    // Failed.
                    foreach (PluginLoadOperation loadOperation in dependencyLoadOperations)
                    {
                        try
                        {
                            PluginLoadState dependencyState = await loadOperation.Load();
                            if (dependencyState == PluginLoadState.Loaded)
                            {
                                continue;
                            }

                            switch (dependencyState)
                            {
                                // Skipped dependency was not loaded due to platform license or disabled state
                                case PluginLoadState.Skipped:
                                    _logger.LogWarning("{PluginName} failed to load due to dependency {DependencyName} not being loaded", c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName);
                                    ToastNotificationPost.SendWarning(string.Format(Resource.PluginLoadGraph__0__requires__1___which_is_currently_disabled, c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName));
                                    break;

                                // Dependency load failed
                                case PluginLoadState.Failed:
                                    _logger.LogWarning("{PluginName} failed to load due to dependency {DependencyName} load failure", c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName);
                                    ToastNotificationPost.SendWarning(string.Format(Resource.PluginLoadGraph__0__requires__1___which_failed_to_load, c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName));
                                    break;

                                // Dependency was not activated
                                case PluginLoadState.Ready:
                                    _logger.LogWarning("{PluginName} failed to load due to dependency {DependencyName} not being activated", c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName);
                                    break;

                                // Dependency was unloaded
                                case PluginLoadState.Disposed:
                                    _logger.LogWarning("{PluginName} failed to load due to dependency {DependencyName} being disposed", c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName);
                                    break;
                            }

                            return PluginLoadState.Failed;
                        }
                        catch (Exception e)
                        {
                            // The exception is logged under this dependent's name and rethrown, so
                            // this plugin's operation also faults and each dependent further up
                            // the chain logs the same failure.
                            _logger.LogError(e, "{PluginName} failed to load due to dependency {DependencyName} load failure", c.PluginManifest.DisplayName, loadOperation.Configuration.PluginManifest.DisplayName);
                            throw;
                        }
                    }

                    // The injected load runs only after every dependency reported Loaded.
                    return await _loadOperation(c, p);
                }
            
                return _operations.GetOrAdd(configuration.PluginManifest.PluginId, () => new PluginLoadOperation(configuration, _mirusLicenseManager, DeferredLoadOperation));
            }

            /// <summary>
            /// Skipped results are returned as completed tasks without calling the injected load.
            /// Otherwise the injected load's task is returned directly.
            /// </summary>
            private Task<PluginLoadState> LoadOperation(PluginConfiguration configuration,
                IPluginLicenseManager mirusLicenseManager)
            {
                if (!VerifyPlatform(configuration, mirusLicenseManager))
                {
                    return Task.FromResult(PluginLoadState.Skipped);
                }

                if (!VerifyEnabled(configuration))
                {
                    return Task.FromResult(PluginLoadState.Skipped);
                }

                return _loadOperation(configuration, mirusLicenseManager);
            }

            private bool VerifyEnabled(PluginConfiguration configuration)
            {
                // A disabled manifest produces Skipped, with a log warning but no toast
                // notification.
                if (configuration.PluginManifest.Disabled)
                {
                    _logger.LogWarning("{PluginName} was not loaded to load due to being disabled", configuration.PluginManifest.DisplayName);
                    return false;
                }

                return true;
            }

            private bool VerifyPlatform(PluginConfiguration configuration, IPluginLicenseManager mirusLicenseManager)
            {
                // The manifest value is cast to Platform and compared by its underlying numeric
                // value. A plugin whose required platform equals the current one passes. Only a
                // strictly higher requirement skips the plugin, with an information log and an
                // error toast.
                if ((Platform)configuration.PluginManifest.MirusPlatform > mirusLicenseManager.CurrentPlatform)
                {
                    _logger.LogInformation("Skipped load plugin '{PluginName}'; Required Platform '{MirusPlatform}' higher than current platform '{Platform}'.", configuration.PluginManifest.PluginName, configuration.PluginManifest.MirusPlatform, mirusLicenseManager.CurrentPlatform);
                    ToastNotificationPost.SendError(string.Format(Resource.PluginLoadGraph__0__requires_Mirus__1_, configuration.PluginManifest.DisplayName, configuration.PluginManifest.MirusPlatform));
                    return false;
                }

                return true;
            }
        }
    }
}
