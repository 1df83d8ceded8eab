using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Registers the plugin registry plugin facade with the service collection.
    /// </summary>
    [InjectableComposition]
    internal static class PluginRegistryPluginFacadeComposition
    {
        public static void Compose(IServiceCollection collection)
        {
            // Transient, so each resolve builds a new facade that subscribes to the registry and
            // attaches its plugins again.
            collection.AddTransient(typeof(IPluginRegistryPluginFacade<>), typeof(PluginRegistryPluginFacade<>));
        }
    }
    /// <summary>
    /// Provides a strongly-typed interface to plugins recognized by the framework.
    /// </summary>
    /// <typeparam name="T">The type of plugin contract with which to work.</typeparam>
    public class PluginRegistryPluginFacade<T> : IAsyncDisposable, IPluginRegistryPluginFacade<T>, IPluginLoadNotifier
        where T : class, IEnableable
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginRegistryPluginFacade{T}"/> class using
        /// the provided values.
        /// </summary>
        /// <param name="pluginRegistry">
        /// The plugin manager.
        /// </param>
        /// <param name="logger">
        /// The logger instance to use when reporting operational messages.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown if the <paramref name="pluginRegistry" /> or <paramref name="logger" /> arguments are null.
        /// </exception>
        public PluginRegistryPluginFacade(IPluginRegistry pluginRegistry, ILogger<PluginRegistryPluginFacade<T>> logger)
        {
            // Must exist before subscribing, since a PluginAdded event can reach AttachPlugin
            // right away.
            _trackedPlugins = new List<IPlugin>();

            Registry = pluginRegistry ?? throw new ArgumentNullException(nameof(pluginRegistry));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribes before reading the existing plugins so none added in between are missed.
            // AttachPlugin ignores duplicates, so a plugin seen both ways is handled once.
            Registry.PluginAdded += WhenAPluginIsAdded;
            AttachExistingPlugins();
        }

        /// <summary>
        /// Disposes the object instance.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Only plugins this facade tracked are unhooked. The PluginAdded subscription on the
            // registry is removed as well.
            Registry.PluginAdded -= WhenAPluginIsAdded;
            await DisposeAsyncCore();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the plugin registry in use.
        /// </summary>
        /// <value>A plugin registry instance.</value>
        public IPluginRegistry Registry { get; }

        /// <summary>
        /// Gets the logger instance in use.
        /// </summary>
        /// <value>A logger instance.</value>
        protected ILogger Logger { get; }

        /// <summary>
        /// Occurs when any instance of <typeparamref name="T"/> is first loaded.
        /// </summary>
        public event EventHandler<PluginLoadedEventArgs> PluginLoaded
        {
            // Handlers are held weakly, so a subscriber that is not otherwise kept alive may stop
            // receiving events.
            add => WeakEventManager.AddEventHandler(value);
            remove => WeakEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// Gets the list of implementations of type <typeparamref name="T"/>.
        /// </summary>
        /// <value>Any number of interfaces.</value>
        public IList<T> Interfaces
        {
            get
            {
                // Worked out on each read. Unloaded plugins and loaded ones with a null interface
                // are both left out.
                return Registry.GetPlugins<T>()
                    .Where(p => p.LoadState == PluginLoadState.Loaded)
                    .Select(p => p.PluginInterface)
                    .Where(pi => pi != null)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets the list of all loaded plugins in the available registry.
        /// </summary>
        /// <value>Any number of plugin interface instances.</value>
        public IList<IPlugin<T>> LoadedPlugins
        {
            get
            {
                return Registry.GetPlugins<T>()
                    .Where(p => p.LoadState == PluginLoadState.Loaded)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets the list of all plugins in the available registry.
        /// </summary>
        /// <value>Any number of plugin interface instances.</value>
        public IList<IPlugin<T>> Plugins
        {
            get
            {
                return Registry.GetPlugins<T>().ToList();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        /// resources asynchronously.
        /// </summary>
        protected virtual ValueTask DisposeAsyncCore()
        {
            // Unhooks each tracked plugin in turn; the plugins belong to the registry and are
            // left for it to dispose.
            foreach (var plugin in _trackedPlugins)
            {
                plugin.LoadStateChanged -= WhenPluginLoadStateChanges;
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Provides an extensibility hook for operations to be performed when a new plugin is added to this
        /// instance.
        /// </summary>
        /// <param name="plugin">The new <typeparamref name="T"/> plugin.</param>
        /// <remarks>
        /// Derived classes can override this method to execute specific behaviors when a new
        /// tracked plugin is added to this instance. The setup process uses a delegated event
        /// defined in the <see cref="PluginRegistry"/> class and this method will execute only
        /// if this facade has been instructed to look in the registry.
        /// </remarks>
#pragma warning disable CA1716
        protected virtual void ProcessNewPlugin(IPlugin<T> plugin)
#pragma warning restore CA1716
        {
        }

        /// <summary>
        /// Provides an extensibility hook for operations to be performed when an existing plugin is first
        /// loaded.
        /// </summary>
        /// <param name="plugin">The newly loaded <typeparamref name="T"/> plugin.</param>
        /// <remarks>
        /// Derived classes can override this method to execute specific behaviors when an existing
        /// tracked plugin has been loaded by the system. A plugin is any existing plugin in the
        /// registry or those added later to the registry while this instance is loaded.
        /// </remarks>
        protected virtual void ProcessPluginLoad(IPlugin<T> plugin)
        {
            // A derived class that overrides this must call the base method, or PluginLoaded is
            // never raised.
            RaisePluginLoaded(new PluginLoadedEventArgs(plugin));
        }

        /// <summary>
        /// Raises the <see cref="PluginLoaded"/> event.
        /// </summary>
        protected virtual void RaisePluginLoaded(PluginLoadedEventArgs args)
        {
            WeakEventManager.RaiseEvent(this, args, nameof(PluginLoaded));
        }

        /// <summary>
        /// Retrieves any existing plugin instances of <typeparamref name="T"/> from the
        /// plugin registry and registers them to be tracked by this instance.
        /// </summary>
        private void AttachExistingPlugins()
        {
            var results = Registry.GetPlugins<T>();
            foreach (var plugin in results)
            {
                AttachPlugin(plugin);
            }
        }

        /// <summary>
        /// Attaches (registers) the given plugin instance with this instance.
        /// </summary>
        /// <param name="plugin">The <typeparamref name="T"/> plugin object instance.</param>
        private void AttachPlugin(IPlugin<T> plugin)
        {
            // Guards against attaching twice, which would subscribe twice and raise the loaded
            // event twice.
            if (_trackedPlugins.Contains(plugin))
            {
                // already tracking this plugin, so stop here
                return;
            }

            // Runs before the subscription and before the loaded check, so derived classes see
            // each plugin before any load handling.
            ProcessNewPlugin(plugin);
            plugin.LoadStateChanged += WhenPluginLoadStateChanges;
            _trackedPlugins.Add(plugin);

            // A plugin already loaded when attached will raise no state change, so its load is
            // handled here.
            if (plugin.LoadState == PluginLoadState.Loaded)
            {
                ProcessPluginLoad(plugin);
            }
        }

        /// <summary>
        /// Executes when a plugin is added to the plugin registry.
        /// </summary>
        /// <param name="sender">The plugin registry.</param>
        /// <param name="e">Event information.</param>
        private void WhenAPluginIsAdded(object? sender, PluginRegistrationEventArgs e)
        {
            // The interface type must match T exactly; a plugin whose interface only derives from
            // T is ignored.
            if (e.PluginObject.PluginInterfaceType != typeof(T))
            {
                return;
            }

            if (e.PluginObject is not IPlugin<T> plugin)
            {
                return;
            }

            AttachPlugin(plugin);
        }

        /// <summary>
        /// Executes when an attached plugin changes its load state.
        /// </summary>
        /// <param name="sender">The plugin instance.</param>
        /// <param name="e">Event information.</param>
        private void WhenPluginLoadStateChanges(object? sender, EventArgs e)
        {
            // Only a change to the Loaded state is handled. Every such change raises the loaded
            // event again, even after an unload.
            if (sender is not IPlugin plugin || plugin.PluginInterfaceType != typeof(T))
            {
                return;
            }

            if (sender is not IPlugin<T> pluginInstance || pluginInstance.LoadState != PluginLoadState.Loaded)
            {
                return;
            }

            ProcessPluginLoad(pluginInstance);
        }



        /// <summary>
        /// Owns the PluginLoaded subscriptions; reassigning it drops every existing handler.
        /// </summary>
        protected AsyncAwaitBestPractices.WeakEventManager WeakEventManager = new AsyncAwaitBestPractices.WeakEventManager();
        private readonly IList<IPlugin> _trackedPlugins;
    }
}
