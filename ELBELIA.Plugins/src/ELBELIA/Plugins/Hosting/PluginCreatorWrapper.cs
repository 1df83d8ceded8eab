/*
 * Creates a single plugin from a verified configuration and remembers which path created it, so
 * that teardown and service registration later reach the same object. CreatePlugin verifies the
 * configuration, makes sure its configuration root exists, preloads assemblies and then branches
 * on the manifest's file type. Scripts become a scripted plugin that runs on a fresh script
 * engine. Assemblies on disk or built in yield an IPluginCreator, which the wrapper delegates to,
 * optionally through a child service provider. RegisterServices and DestroyPlugin test the creator
 * field first and fall back to the scripted plugin, so they depend on state that CreatePlugin has
 * already set.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Dazinator.Extensions.DependencyInjection;
using Dazinator.Extensions.DependencyInjection.ChildContainers;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Plugins.Scripting;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting
{
    /// <summary>Wrapper class that helps unify plugin creation.</summary>
    public class PluginCreatorWrapper : IPluginCreator
    {
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly PluginAssemblyLoader _pluginAssemblyLoader;
        private readonly PluginVerifier _pluginVerifier;
        private readonly IServiceCollection _serviceCollection;
        /// <summary>
        /// Set by either assembly branch and null for scripts; DestroyPlugin clears it, which from
        /// then on routes DestroyPlugin and RegisterServices to the scripted branch.
        /// </summary>
        private IPluginCreator _creatorForPlugin;
        /// <summary>
        /// Set only by GetScriptedPlugin and cleared only by DestroyScriptedPlugin.
        /// </summary>
        private ELBELIA.Plugins.Scripting.ScriptedPlugin _scriptPlugin;
        /// <summary>
        /// Recorded only after verification and preloading have returned, so RegisterServices adds
        /// a license validator only once a CreatePlugin call has got that far, even if creating the
        /// plugin itself then failed.
        /// </summary>
        private PluginConfiguration _configuration;

        public PluginCreatorWrapper(
          PluginVerifier pluginVerifier,
          PluginAssemblyLoader pluginAssemblyLoader,
          IServiceCollection serviceCollection,
          ILoggerFactory loggerFactory)
        {
            this._pluginVerifier = pluginVerifier ?? throw new ArgumentNullException(nameof(pluginVerifier));
            this._pluginAssemblyLoader = pluginAssemblyLoader ?? throw new ArgumentNullException(nameof(pluginAssemblyLoader));
            this._serviceCollection = serviceCollection ?? throw new ArgumentNullException(nameof(serviceCollection));
            this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this._logger = loggerFactory.CreateLogger<PluginCreatorWrapper>();
        }

        public async Task<IEnableable> CreatePlugin(
          PluginConfiguration configuration,
          IServiceProvider serviceProvider)
        {
            this._pluginVerifier.VerifyMirus(configuration);
            this._pluginVerifier.VerifyManifest(configuration);
            this._pluginVerifier.VerifyFiles(configuration);
            // The root is created through the configuration's own file system abstraction; an
            // existing directory is left as it is.
            if (!configuration.FileSystem.Directory.Exists(configuration.ConfigurationRoot))
              configuration.FileSystem.Directory.CreateDirectory(configuration.ConfigurationRoot);
            // GetScriptedPlugin hands the engine only assemblies that are already loaded in the
            // default load context, so anything it should see has to be loaded before the switch
            // runs.
            this._pluginAssemblyLoader.PreloadAssemblies(configuration);
            this._configuration = configuration;
            switch (configuration.PluginManifest.PluginFileType)
            {
                case PluginFileType.Script:
                    return await this.GetScriptedPlugin(configuration, serviceProvider);
                case PluginFileType.AssemblyOnDisk:
                    // The manifest name loses ".dll" to become an assembly name, so "Foo.Bar.dll"
                    // becomes "Foo.Bar"; when GetAssemblyPath returns null or empty, the unchanged
                    // manifest name is passed instead, together with that empty path.
                    string assemblyName = configuration.PluginManifest.PluginAssemblyName.Replace(".dll", string.Empty);
                    string path = configuration.GetAssemblyPath();
                    if (string.IsNullOrEmpty(path))
                        assemblyName = configuration.PluginManifest.PluginAssemblyName;
                    this._creatorForPlugin = this._pluginAssemblyLoader.GetCreatorFromAssembly(assemblyName, path, configuration.PluginManifest.FullyQualifiedCreatorName);
                    IPluginServiceConfigurer assemblyServiceConfigurer;
                    // A creator that also implements IPluginServiceConfigurer gets a child
                    // provider of its own, while any other creator receives the caller's provider
                    // unchanged.
                    if ((assemblyServiceConfigurer = this._creatorForPlugin as IPluginServiceConfigurer) != null)
                        serviceProvider = this.InterceptServiceProvider(configuration, serviceProvider, assemblyServiceConfigurer);
                    return await this._creatorForPlugin.CreatePlugin(configuration, serviceProvider);
                case PluginFileType.AssemblyBuiltIn:
                    // The creator type is looked up by full name in the executing assembly,
                    // ignoring case, and GetType throws when the type is missing; Activator then
                    // needs a public parameterless constructor.
                    Type type = Assembly.GetExecutingAssembly().GetType(configuration.PluginManifest.FullyQualifiedCreatorName, true, true);
                    this._creatorForPlugin = Activator.CreateInstance(type) as IPluginCreator;
                    // A type that exists but does not implement IPluginCreator gives null from the
                    // as cast, and CreatePlugin returns null instead of throwing.
                    if (this._creatorForPlugin == null)
                        return null;
                    IPluginServiceConfigurer builtInServiceConfigurer;
                    if ((builtInServiceConfigurer = this._creatorForPlugin as IPluginServiceConfigurer) != null)
                        serviceProvider = this.InterceptServiceProvider(configuration, serviceProvider, builtInServiceConfigurer);
                    return await this._creatorForPlugin?.CreatePlugin(configuration, serviceProvider);
                default:
                    // Any file type value other than the three handled above throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public async Task DestroyPlugin()
        {
            // The creator branch runs whenever that field is set, and the scripted branch runs
            // only when it is null. The field is cleared only after the creator's DestroyPlugin
            // finishes, so a throwing destroy leaves it in place. Exceptions from either branch
            // are logged and not rethrown.
            try
            {
                if (this._creatorForPlugin != null)
                {
                    await this._creatorForPlugin.DestroyPlugin();
                    this._creatorForPlugin = null;
                }
                else
                {
                    await this.DestroyScriptedPlugin();
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex);
            }
        }

        /// <summary>
        /// Kept apart from DestroyPlugin (reading the field loads the scripted plugin types, which
        /// are built on WPF input types), so releasing a plugin of any other kind never loads them.
        /// </summary>
        private async Task DestroyScriptedPlugin()
        {
            if (this._scriptPlugin == null)
                return;
            // Disposal runs before the field is cleared, so the reference survives if
            // TryDisposeAsync throws, and DestroyPlugin's catch then logs the exception.
            await this._scriptPlugin.TryDisposeAsync();
            this._scriptPlugin = null;
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            // The license validator wraps the configuration recorded by CreatePlugin and is
            // registered for every plugin kind, ahead of any plugin-specific services.
            if (this._configuration != null)
                serviceRegistrar.RegisterService((IPluginLicenseValidator)new PluginCreatorWrapper.LicenseValidator(this._configuration));
            if (this._creatorForPlugin != null)
            {
                this._creatorForPlugin.RegisterServices(serviceRegistrar);
            }
            else
            {
                this.RegisterScriptedPluginServices(serviceRegistrar);
            }
        }

        /// <summary>
        /// Kept apart from RegisterServices for the same reason as DestroyScriptedPlugin.
        /// </summary>
        private void RegisterScriptedPluginServices(IPluginServiceRegistrar serviceRegistrar)
        {
            {
                if (this._scriptPlugin == null)
                    return;
                // The one scripted object is registered six times, and each cast picks the
                // interface it is registered as; the settings panel provider is a new wrapper
                // around the plugin rather than the plugin itself.
                serviceRegistrar.RegisterService((ICollectionAware)this._scriptPlugin);
                serviceRegistrar.RegisterService((IDataStorer)this._scriptPlugin);
                serviceRegistrar.RegisterService((ELBELIA.Devices.DeviceProperties.IDiagnosticsProvider)this._scriptPlugin);
                serviceRegistrar.RegisterService((ELBELIA.Alta.IKeyHandler)this._scriptPlugin);
                serviceRegistrar.RegisterService((ELBELIA.Alta.Plugins.ILocalizable)this._scriptPlugin);
                serviceRegistrar.RegisterService((IMapDataConsumer)this._scriptPlugin);
                serviceRegistrar.RegisterService((ELBELIA.Alta.Setup.ISettingPanelProvider)new ScriptSettingPanelProvider(this._scriptPlugin));
            }
        }

        /// <summary>
        /// Null for scripted plugins and after DestroyPlugin, since only a creator supplies
        /// configuration data.
        /// </summary>
        public ImmutableDictionary<string, object> ConfigurationData => this._creatorForPlugin?.ConfigurationData;

        private async Task<IEnableable> GetScriptedPlugin(
          PluginConfiguration configuration,
          IServiceProvider serviceProvider)
        {
            // Built from the same assembly path that the on-disk branch resolves.
            ScriptConfiguration scriptConfiguration = new ScriptConfiguration(configuration.GetAssemblyPath());
            switch (configuration.PluginManifest.PluginType)
            {
                case PluginType.Attachment:
                    // Each scripted plugin gets a new engine from the IScriptingService in the
                    // caller's provider, and GetRequiredService throws when none is registered.
                    this._scriptPlugin = new ScriptedAttachment(configuration, serviceProvider.GetRequiredService<IScriptingService>().CreateScriptEngine(), scriptConfiguration, this._loggerFactory);
                    break;
                case PluginType.ObservationWedge:
                    this._scriptPlugin = new ScriptedObservationWedge(configuration, serviceProvider.GetRequiredService<IScriptingService>().CreateScriptEngine(), scriptConfiguration, this._loggerFactory);
                    break;
                default:
                    // Scripts support only the Attachment and ObservationWedge plugin types.
                    throw new NotSupportedException();
            }
            // Collects every dependency's preload list plus its own assembly name when one is set,
            // with duplicates removed ignoring case; for example, dependencies naming "A.dll" and
            // "a.dll" give one entry.
            IEnumerable<string> source = configuration.Dependencies.SelectMany(d => d.PluginManifest.AssembliesToPreload).Concat(configuration.Dependencies.Select(c => c.PluginManifest.PluginAssemblyName).Where(a => !string.IsNullOrEmpty(a))).Distinct(StringComparer.OrdinalIgnoreCase);
            source.ForEach(a =>
            {
                // Each name is compared, ignoring case and with ".dll" removed, against assemblies
                // already loaded in the default load context; a name with no match is skipped and
                // nothing is loaded here.
                Assembly assembly = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(loaded => loaded.GetName().Name.EqualsIgnoreCase(a.Replace(".dll", string.Empty)));
                if (assembly == null)
                    return;
                this._scriptPlugin.EngineWrapper.LoadAssembly(assembly);
            });
            // LoadPlugin runs only after every matching dependency assembly has been given to the
            // engine.
            await this._scriptPlugin.LoadPlugin();
            return this._scriptPlugin;
        }

        /// <summary>
        /// Builds a child provider over the host's service collection for a creator that configures
        /// its own services. Open generic registrations are copied as they are. Each closed
        /// singleton is re-registered as a transient that forwards to the parent provider, so the
        /// child resolves the parent's instance rather than building its own, and other parent
        /// singletons are omitted. Services that the configurer adds pass through a decorator that
        /// records view model types.
        /// </summary>
        private IServiceProvider InterceptServiceProvider(
          PluginConfiguration configuration,
          IServiceProvider serviceProvider,
          IPluginServiceConfigurer configurer)
        {
            // One factory serves each child provider: it learns view model types while services
            // are being added and receives its provider only in the build delegate below.
            PluginCreatorWrapper.PluginViewModelFactory vmFactory = new PluginCreatorWrapper.PluginViewModelFactory();
            IPluginHostViewModelFactory hostFactory = serviceProvider.GetRequiredService<IPluginHostViewModelFactory>();
            IViewFactory viewFactory = serviceProvider.GetRequiredService<IViewFactory>();
            return serviceProvider.CreateChildServiceProvider(this._serviceCollection, (Action<IChildServiceCollection>)(cs =>
           {
               IServiceCollection serviceCollection = new PluginCreatorWrapper.PluginServiceCollectionDecorator(cs, vmFactory);
               cs.AddOptions();
               // Open generics are copied directly because a factory registration cannot be made
               // for an open generic service type.
               this._serviceCollection.Where(d => d.IsOpenGeneric()).ForEach(new Action<ServiceDescriptor>(((ICollection<ServiceDescriptor>)cs).Add));
               // For example, a singleton of type X in the host collection becomes a transient X
               // whose factory returns serviceProvider.GetService(X), which is the parent's
               // instance.
               this._serviceCollection.Where(d => d.IsSingleton() && !d.IsSingletonOpenGeneric()).ForEach(d => cs.AddTransient(d.ServiceType, _ => serviceProvider.GetService(d.ServiceType)));
               // The configurer is handed the decorator rather than cs, so its view model
               // registrations are recorded; the configuration itself is added last as a
               // singleton.
               configurer.ConfigureServices(configuration, serviceCollection);
               cs.AddSingleton(configuration);
           }), (Func<IServiceCollection, IServiceProvider>)(cs =>
           {
               // Order matters here: the factory must hold the built provider before it is offered
               // to the host view model factory, because it resolves every view model from that
               // provider; after that, each IViewRegisterer in the child registers its views.
               ServiceProvider provider = cs.BuildServiceProvider();
               vmFactory.AssignProvider(provider);
               hostFactory.AddPluginFactory(vmFactory);
               provider.GetServices<IViewRegisterer>().ForEach(r => r.RegisterViews(viewFactory));
               return provider;
           }), ParentSingletonBehaviour.Omit);
        }

        /// <summary>
        /// Does the same lookup as the loop in GetScriptedPlugin, but for a single name, and needs
        /// _scriptPlugin to be set already.
        /// </summary>
        private void LoadById(string assemblyName)
        {
            Assembly assembly = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(loaded => loaded.GetName().Name.EqualsIgnoreCase(assemblyName.Replace(".dll", string.Empty)));
            if (assembly == null)
                return;
            this._scriptPlugin.EngineWrapper.LoadAssembly(assembly);
        }

        /// <summary>
        /// Resolves view models from the plugin's child provider, and CanCreateViewModel answers
        /// true only for types recorded while the plugin's services were being added.
        /// </summary>
        private sealed class PluginViewModelFactory : IPluginViewModelFactory, IViewModelFactory
        {
            private readonly HashSet<Type> _viewModelTypes = new HashSet<Type>();
            private IServiceProvider _provider;

            public T CreateViewModel<T>() where T : IViewModel => this._provider.GetRequiredService<T>();

            public IViewModel CreateViewModel(Type viewModelType) => (IViewModel)this._provider.GetRequiredService(viewModelType);

            public bool CanCreateViewModel(Type viewModelType) => this._viewModelTypes.Contains(viewModelType);

            public void AssignProvider(IServiceProvider provider) => this._provider = provider;

            public void AssignType(Type viewModelType) => this._viewModelTypes.Add(viewModelType);
        }

        /// <summary>
        /// Defers every license check to the configuration captured when RegisterServices ran.
        /// </summary>
        private sealed class LicenseValidator : IPluginLicenseValidator
        {
            private readonly PluginConfiguration configuration;

            public LicenseValidator(PluginConfiguration configuration) => this.configuration = configuration;

            public Task EnsureValidLicense() => this.configuration.EnsureValidLicense();
        }

        /// <summary>
        /// Forwards every member to the wrapped child collection; Add alone does something extra,
        /// recording view model implementation types in the shared factory.
        /// </summary>
        private sealed class PluginServiceCollectionDecorator : IChildServiceCollection, IServiceCollection, IList<ServiceDescriptor>, ICollection<ServiceDescriptor>, IEnumerable<ServiceDescriptor>, IEnumerable
        {
            private readonly IChildServiceCollection _decoratee;
            private readonly PluginCreatorWrapper.PluginViewModelFactory _factory;

            public PluginServiceCollectionDecorator(
              IChildServiceCollection decoratee,
              PluginCreatorWrapper.PluginViewModelFactory factory)
            {
                this._decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
                this._factory = factory ?? throw new ArgumentNullException(nameof(factory));
            }

            public IEnumerator<ServiceDescriptor> GetEnumerator() => this._decoratee.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => this._decoratee.GetEnumerator();

            public void Add(ServiceDescriptor item)
            {
                // Only descriptors with an ImplementationType are checked, and GetInterfaces
                // includes inherited interfaces. Factory or instance registrations of view models
                // are therefore not recorded, and Insert and the indexer setter also skip
                // recording.
                if (item?.ImplementationType?.GetInterfaces().Any(i => i == typeof(IViewModel)) ?? false)
                    this._factory.AssignType(item.ImplementationType);
                this._decoratee.Add(item);
            }

            public void Clear() => this._decoratee.Clear();

            public bool Contains(ServiceDescriptor item) => this._decoratee.Contains(item);

            public void CopyTo(ServiceDescriptor[] array, int arrayIndex) => this._decoratee.CopyTo(array, arrayIndex);

            public bool Remove(ServiceDescriptor item) => this._decoratee.Remove(item);

            public int Count => this._decoratee.Count;

            public bool IsReadOnly => this._decoratee.IsReadOnly;

            public int IndexOf(ServiceDescriptor item) => this._decoratee.IndexOf(item);

            public void Insert(int index, ServiceDescriptor item) => this._decoratee.Insert(index, item);

            public void RemoveAt(int index) => this._decoratee.RemoveAt(index);

            public ServiceDescriptor this[int index]
            {
                get => this._decoratee[index];
                set => this._decoratee[index] = value;
            }

            public void ConfigureParentServices(Action<IServiceCollection> configureServices) => this._decoratee.ConfigureParentServices(configureServices);

            public void ConfigureChildServices(Action<IServiceCollection> configureServices) => this._decoratee.ConfigureChildServices(configureServices);

            public IEnumerable<ServiceDescriptor> GetParentServiceDescriptors() => this._decoratee.GetParentServiceDescriptors();

            public IEnumerable<ServiceDescriptor> GetChildServiceDescriptors() => this._decoratee.GetChildServiceDescriptors();

            public IChildServiceCollection AutoDuplicateSingletons(
              Action<IChildServiceCollection> configureServices)
            {
                return this._decoratee.AutoDuplicateSingletons(configureServices);
            }

            public IChildServiceCollection ConfigureServices(
              Action<IServiceCollection> configureServices)
            {
                return this._decoratee.ConfigureServices(configureServices);
            }
        }
    }
}
