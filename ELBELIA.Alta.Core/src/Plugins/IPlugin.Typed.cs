/*
 * Extends the untyped plugin contract with a typed interface object that the plugin exposes, and
 * makes the plugin asynchronously disposable.
 */
using ELBELIA.Devices;
using System;

namespace ELBELIA.Alta.Plugins
{
    public interface IPlugin<out T> : IPlugin, IAsyncDisposable where T : class, IEnableable
    {
        T PluginInterface { get; }
    }
}
