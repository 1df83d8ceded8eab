using ELBELIA.Devices;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Serves as the manager for a plugin.
/// </summary>
/// <remarks>Plugins allow extensions to the application functionality.</remarks>
public interface IPlugin : IAsyncDisposable
{
    /// <summary>
    /// Gets the plugin configuration.
    /// </summary>
    PluginConfiguration Configuration { get; }

    /// <summary>
    /// Gets the creator for the plugin.
    /// NOTE: This may be null if the plugin was never loaded.
    /// </summary>
    IPluginCreator? Creator { get; }

    /// <summary>
    /// Gets the display name for the plugin.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Gets the image for the plugin.
    /// NOTE: This may be null if the plugin was never loaded.
    /// </summary>
    string? Image { get; }

    /// <summary>
    /// Gets the error that occurred during loading.
    /// </summary>
    Exception? LoadError { get; }

    /// <summary>
    /// Gets the error message that occurs when a load error occurs.
    /// </summary>
    string? LoadErrorMessage { get; }

    /// <summary>
    /// Gets the load state for the plugin.
    /// </summary>
    PluginLoadState LoadState { get; }

    /// <summary>
    /// Gets the manifest for the plugin.
    /// </summary>
    PluginManifest Manifest { get; }

    /// <summary>
    /// Gets the machine name for the plugin.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the plugin instance or null if the plugin was not loaded.
    /// </summary>
    IEnableable? PluginInterface { get; }

    /// <summary>
    /// Gets the plugin type (interface type) or null if the plugin was not loaded.
    /// </summary>
    Type? PluginInterfaceType { get; }

    /// <summary>
    /// Gets the function to call to repair the plugin when the plugin fails to load correctly.
    /// </summary>
    /// <remarks>This value may be null or non-null if no repair function exists.</remarks>
    Func<Task<string>>? RepairFunction { get; }

    /// <summary>
    /// Gets the message to display when the repair function is availble.
    /// </summary>
    /// <remarks>This value may be null or non-null if no repair message exists.</remarks>
    string? RepairMessage { get; }

    /// <summary>
    /// Gets whether or not the plugin requires the grain gage to be present when operating.
    /// </summary>
    /// <remarks>NOTE: This may be null if the plugin was never loaded.</remarks>
    bool RequiresGrainGage { get; }

    /// <summary>
    /// Gets the plugin version.
    /// NOTE: This may be null if the plugin was never loaded.
    /// </summary>
    string? Version { get; }

    /// <summary>
    /// Occurs when the plugin has been disposed.
    /// </summary>
    event EventHandler? Disposed;

    /// <summary>
    /// Loads the plugin assembly and other dependencies.
    /// </summary>
    Task Load();

    /// <summary>
    /// Event raised when the load state of the plugin changes.
    /// </summary>
    event EventHandler? LoadStateChanged;
}
