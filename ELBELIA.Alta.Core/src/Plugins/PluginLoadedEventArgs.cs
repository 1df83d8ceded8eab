/*
 * Carries the plugin whose load raised PluginLoaded to that event's handlers; Plugin stays
 * settable.
 */
using System;

namespace ELBELIA.Alta.Plugins
{
    public class PluginLoadedEventArgs : EventArgs
    {
        public PluginLoadedEventArgs(IPlugin plugin)
        {
            Plugin = plugin;
        }

        public IPlugin Plugin { get; set; }
    }
}
