using ELBELIA.Alta.Plugins;

namespace ELBELIA.Plugins.Hosting
{
    /// <summary>
    /// A plugin host exposing its plugin registry.
    /// </summary>
    public interface IPluginHost
    {
        /// <summary>
        /// Registry of plugins known to this host.
        /// </summary>
        IPluginRegistry Registry { get; }
    }
}
