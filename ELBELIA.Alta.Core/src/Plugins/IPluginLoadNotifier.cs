/*
 * Raises PluginLoaded, carrying PluginLoadedEventArgs.
 */
using System;

namespace ELBELIA.Alta.Plugins;

public interface IPluginLoadNotifier
{
    event EventHandler<PluginLoadedEventArgs>? PluginLoaded;
}
