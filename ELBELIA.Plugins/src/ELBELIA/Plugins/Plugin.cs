/*
 * Abstract base for loaded plugins. It declares the state, metadata and lifecycle members that a
 * derived class must supply, and it gives them a shared asynchronous disposal path.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;

namespace ELBELIA.Plugins
{
    public abstract class Plugin : IPlugin, IAsyncDisposable
    {
        public abstract event EventHandler? Disposed;
        public abstract event EventHandler? LoadStateChanged;
        public abstract PluginConfiguration Configuration { get; }
        public abstract IPluginCreator Creator { get; }
        public abstract string DisplayName { get; }
        public abstract string Image { get; }
        public abstract Exception? LoadError { get; }
        public abstract string? LoadErrorMessage { get; }
        public abstract PluginLoadState LoadState { get; }
        public abstract PluginManifest Manifest { get; }
        public abstract string Name { get; }
        public abstract IEnableable? PluginInterface { get; }
        public abstract Type PluginInterfaceType { get; }
        public abstract Func<Task<string>>? RepairFunction { get; }
        public abstract string? RepairMessage { get; }
        public abstract bool RequiresGrainGage { get; }
        public abstract string Version { get; }

        public abstract Task Load();
        public abstract void Dispose();

        /// <summary>
        /// Runs the derived cleanup in DisposeAsyncCore, then suppresses finalization. It does not
        /// call the synchronous Dispose, so each path must release its own resources.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing by default; override it to release resources that need awaiting.
        /// </summary>
        protected virtual ValueTask DisposeAsyncCore()
        {
            return ValueTask.CompletedTask;
        }
    }
}
