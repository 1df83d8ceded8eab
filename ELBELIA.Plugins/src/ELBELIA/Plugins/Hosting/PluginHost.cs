using System.Diagnostics.CodeAnalysis;
using ELBELIA.Alta.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting
{
    /// <summary>
    /// Provides an implementation of <see cref="IPluginHost"/> for the Alta plugin framework.
    /// </summary>
    public class PluginHost : IAsyncDisposable, IPluginHost
    {
        /// <summary>
        /// Gets the logger factory for use by the plugins and their dependencies.
        /// </summary>
        protected ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// Gets configuration information for the host.
        /// </summary>
        protected PluginHostConfiguration PluginHostConfiguration { get; }

        /// <summary>
        /// Gets the registry containing currently-loaded plugins.
        /// </summary>
        public IPluginRegistry Registry { get; }

        /// <summary>
        /// Gets the loader that will discover and load plugins when <see cref="PluginHost.LoadPlugins"/> is called.
        /// </summary>
        public PluginLoader Loader { get; }

        /// <summary>
        /// Gets the accessor to provided loaded services.
        /// </summary>
        public PluginAccessor Accessor { get; }

        /// <summary>
        /// Initializes a new <see cref="PluginHost"/> instance.
        /// </summary>
        /// <param name="pluginHostConfiguration">The host configuration.</param>
        /// <param name="serviceProvider">The global service provider.</param>
        /// <param name="serviceCollection">The global service collection.</param>
        /// <param name="loggerFactory">The logger factory for use by the plugin and its dependencies.</param>
        public PluginHost(
          PluginHostConfiguration pluginHostConfiguration,
          IServiceProvider serviceProvider,
          IServiceCollection serviceCollection,
          ILoggerFactory loggerFactory)
        {
            this.PluginHostConfiguration = pluginHostConfiguration ?? throw new ArgumentNullException(nameof(pluginHostConfiguration));
            this.LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // The registry is created first because both the loader and the accessor take it as an
            // argument.
            this.Registry = (IPluginRegistry)new PluginRegistry(this.LoggerFactory);
            this.Loader = new PluginLoader(pluginHostConfiguration, this.Registry, serviceCollection, serviceProvider, this.LoggerFactory);
            this.Accessor = new PluginAccessor(this.Registry, loggerFactory);
        }

        /// <summary>Loads and discovers plugins.</summary>
        public virtual Task LoadPlugins() => this.Loader.LoadPlugins(this.PluginHostConfiguration.PluginLicenseManager);

        /// <summary>
        /// The accessor is disposed before the registry it was built on.
        /// </summary>
        protected virtual async ValueTask DisposeAsyncCore()
        {
            await this.Accessor.DisposeAsync();
            await this.Registry.DisposeAsync();
        }

        /// <summary>
        /// Subclasses put their clean-up in DisposeAsyncCore. Finalization is suppressed only after
        /// that clean-up has completed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await this.DisposeAsyncCore();
            GC.SuppressFinalize(this);
        }
    }
}
