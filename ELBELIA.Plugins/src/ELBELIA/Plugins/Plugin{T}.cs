using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins;

public partial class Plugin<T> : IPlugin<T>
    where T : class, IEnableable
{
    /// <summary>
    /// Argument templates for the external installer; the manifest path is quoted so paths
    /// containing spaces reach it as one argument.
    /// </summary>
    private const string ActivateFormat = "-a \"{0}\"";
    /// <summary>
    /// Installer exit codes that GetExitCodeErrorMessage maps to specific messages; any other
    /// non-zero code gets the generic failure message.
    /// </summary>
    private const int FailedToLoadMpb = 3;
    private const string FileSearchFormat = "{0}.{1}";
    private const int InvalidManifest = 1;
    private const int ManifestFileDoesNotExist = 2;
    private const string ManifestFileFormat = "{0}{1}";
    private const string RepairFormat = "-s -r \"{0}\"";
    private readonly PluginConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;
    private int _disposed = 0;
    private string? _image;
    private T? _interface;
    private PluginLoadState _loadState;

    [Localizable(false)]
    private readonly List<string> _imageExtensions = new() { "jpg", "jpeg", "png", "bmp", "gif" };

    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin{T}"/> class.
    /// </summary>
    /// <param name="configuration">The configuration containing the plugin manifest and related information.</param>
    /// <param name="serviceProvider">The dependency injection container to use to do more of the mapping of capabilities and 
    /// services which a plugin may depend on.</param>
    /// <param name="creator">The plugin creator to create the plugin instance.</param>
    /// <param name="logger">The logger to use verbose logging.</param>
    /// <exception cref="System.ArgumentException">The plugin manifest in the configuration was null.</exception>
    public Plugin(PluginConfiguration configuration, IServiceProvider serviceProvider, IPluginCreator creator, ILogger logger)
    {
        _configuration = configuration;
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        Creator = creator;
        _logger = logger;
        _loadState = PluginLoadState.Unloaded;
        // Only plugins exposing IPlotCollectorAttachment need a grain gage; this is fixed by the
        // type argument, not by the manifest.
        RequiresGrainGage = typeof(T) == typeof(IPlotCollectorAttachment);
        // The manifest is checked after the fields are assigned, so a null manifest still throws,
        // but Manifest, Name and Version rely on it afterwards without any further check.
        if (configuration.PluginManifest is null)
        {
            throw new ArgumentException(Resource.Plugin_Plugin_The_plugin_manifest_can_t_be_null_);
        }

        Configuration = configuration;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin{T}"/> class.
    /// </summary>
    /// <param name="pluginConfiguration">The configuration containing the plugin manifest and related information.</param>
    /// <param name="serviceProvider">The dependency injection container which is used to do more of the mapping of capabilities and 
    /// services which a plugin may depend on.</param>
    /// <param name="pluginInterface">The interface implemented by the plugin.</param>
    /// <param name="registerAction">The action to invoke where a plugin should register it's services with the service collection.</param>
    /// <param name="logger">The logger to use verbose logging.</param>
    /// <exception cref="System.ArgumentException">The plugin manifest in the configuration was null.</exception>
    public Plugin(PluginConfiguration pluginConfiguration, IServiceProvider serviceProvider, T pluginInterface, Action<IPluginServiceRegistrar> registerAction, ILogger logger)
        : this(pluginConfiguration, serviceProvider, new AnonymousPluginCreator(_ => Task.FromResult<IEnableable>(pluginInterface), () => Task.CompletedTask, registerAction), logger)
    {
    }

    /// <summary>
    /// Occurs when the object is disposed by a call to <see cref="IDisposable.Dispose"/> and <see cref="IAsyncDisposable.DisposeAsync"/>. 
    /// </summary>
    public event EventHandler? Disposed;

    /// <summary>
    /// Occurs when the device's load state changes.
    /// </summary>
    public event EventHandler? LoadStateChanged;

    /// <summary>
    /// Gets the configuration used to configure and create the plugin.
    /// </summary>
    public PluginConfiguration Configuration { get; }

    /// <summary>
    /// Gets the object that creates the plugin and registers it's services and interface.
    /// </summary>
    public IPluginCreator Creator { get; }

    /// <summary>
    /// Gets the display name or the plugin type name.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(Manifest.DisplayName))
            {
                return Manifest.DisplayName;
            }

            return Manifest.PluginName;
        }
    }

    /// <summary>
    /// Gets the path to an image if available; otherwise, <see langword="null"/>.
    /// </summary>
    public string Image => (_image ??= FindImage()) ?? "MirusPlugin";

    /// <summary>
    /// Gets the loading error if any.
    /// </summary>
    public Exception? LoadError { get; private set; }

    /// <summary>
    /// Gets the loading error if any.
    /// </summary>
    public string? LoadErrorMessage { get; private set; }

    /// <summary>
    /// Gets the load state.
    /// </summary>
    /// <value>
    /// The load state.
    /// </value>
    public PluginLoadState LoadState
    {
        // Once disposed, the reported state is Disposed no matter what _loadState holds, and no
        // LoadStateChanged event is raised for that change.
        get => _disposed == 1 ? PluginLoadState.Disposed : _loadState;
        private set
        {
            // Setting the same state again is ignored, so listeners only hear about real
            // transitions.
            if (_loadState == value)
            {
                return;
            }

            _loadState = value;
            RaiseLoadStateChanged();
        }
    }

    /// <summary>
    /// Gets the manifest.
    /// </summary>
    /// <value>
    /// The manifest.
    /// </value>
    public PluginManifest Manifest => _configuration.PluginManifest!;

    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name => Manifest.PluginName;

    /// <summary>
    /// Gets the plugin interface.
    /// </summary>
    /// <value>
    /// The plugin interface.
    /// </value>
    public T? PluginInterface
    {
        get
        {
            ThrowIfDisposed();
            return _interface;
        }
        private set => _interface = value;
    }

    /// <summary>
    /// Gets the plugin interface type.
    /// </summary>
    /// <value>
    /// The plugin interface type.
    /// </value>
    public Type PluginInterfaceType => typeof(T);

    /// <summary>
    /// Gets the repair function to invoke if present.
    /// </summary>
    public Func<Task<string>>? RepairFunction { get; private set; }

    /// <summary>
    /// Gets the repair message.
    /// </summary>
    public string? RepairMessage { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether this plugin captures grain gage data.
    /// </summary>
    public bool RequiresGrainGage { get; }

    /// <summary>
    /// Gets the version.
    /// </summary>
    public string Version => _configuration.PluginManifest!.GetDisplayVersion();

    IEnableable? IPlugin.PluginInterface => PluginInterface;

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources asynchronously.
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous dispose operation.
    /// </returns>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller swaps 0 to 1 and goes on to destroy the plugin; concurrent or
        // repeated calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await DisposeAsyncCore();

        GC.SuppressFinalize(this);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Plugins compare equal only when their runtime types match and they share configuration
        // and creator. That same pair feeds GetHashCode, keeping the two consistent.
        return obj.GetType() == GetType() && Equals((Plugin<T>)obj);
    }

    public override int GetHashCode() => ((Configuration != null ? Configuration.GetHashCode() : 0) * 397) ^ (Creator != null ? Creator.GetHashCode() : 0);

    /// <summary>
    /// Creates the plugin interface through the creator. A failure is not thrown: it is kept in
    /// LoadError and LoadErrorMessage with the state Failed, or Ready when the plugin needs
    /// activating, together with the repair or activation to offer where there is one.
    /// </summary>
    public async Task Load()
    {
        ThrowIfDisposed();
        LoadError = null;
        LoadErrorMessage = null;
        RepairFunction = null;
        RepairMessage = null;

        try
        {
            IEnableable? pluginInterface = await Creator.CreatePlugin(_configuration, _serviceProvider);
            if (pluginInterface is null)
            {
                throw new PluginLoadException(Plugins.Properties.Resources.NullInterfaceErrorMessage);
            }

            if (pluginInterface is not T typedInterface)
            {
                throw new PluginLoadException(Plugins.Properties.Resources.InvalidPluginInterfaceErrorMessage);
            }

            PluginInterface = typedInterface;
            LoadState = PluginLoadState.Loaded;
        }
        catch (ELBELIA.Alta.Plugins.Licensing.PluginNotLicensedException e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.PluginNotActivatedErrorMessage, PluginLoadState.Ready,
                Plugins.Properties.Resources.PluginActivationRepairMessage, Activate);
        }
        catch (PluginCorruptException e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.CorruptPluginErrorMessage, PluginLoadState.Failed,
                Plugins.Properties.Resources.CorruptPluginRepairMessage, Repair);
        }
        catch (PluginMissingDependencyException e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.PluginMissingDependenciesErrorMessage, PluginLoadState.Failed,
                Plugins.Properties.Resources.CorruptPluginRepairMessage, Repair);
        }
        catch (PluginMirusVersionException e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.PluginIncompatibleVersionErrorMessage, PluginLoadState.Failed);
        }
        catch (InvalidPluginManifestException e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.InvalidPluginManifestErrorMessage, PluginLoadState.Failed);
        }
        catch (Exception e)
        {
            SetLoadFailure(e, Plugins.Properties.Resources.PluginLoadFailureErrorMessage, PluginLoadState.Failed);
        }
    }

    private void SetLoadFailure(Exception error, string message, PluginLoadState state, string? repairMessage = null,
        Func<Task<string?>>? repairFunction = null)
    {
        _logger.LogError(error, "Plugin {PluginName} failed to load", Name);
        LoadError = error;
        LoadErrorMessage = message;
        RepairMessage = repairMessage;
        RepairFunction = repairFunction is null ? null : async () => await repairFunction() ?? string.Empty;
        LoadState = state;
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        await Creator.DestroyPlugin();
        RaiseDisposed();
    }

    protected bool Equals(Plugin<T> other) => Equals(Configuration, other.Configuration) && Equals(Creator, other.Creator);

    protected virtual void RaiseLoadStateChanged() => LoadStateChanged?.Invoke(this, EventArgs.Empty);

    protected virtual void ThrowIfDisposed()
    {
        // CompareExchange with 1 and 1 never changes the value; it only gives an atomic read of
        // the flag.
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1)
        {
            throw new ObjectDisposedException(GetType().Name);
        }
    }

    private async Task<string?> Activate()
    {
        var applicationLocation = PluginManagerPaths.Current.GetPluginManagerApplicationLocation();
        if (applicationLocation is null)
        {
            return Plugins.Properties.Resources.PluginInstallerNotFoundErrorMessage;
        }

        var startInfo = new ProcessStartInfo(applicationLocation, string.Format(ActivateFormat, GetManifestPath()));
        var process = Process.Start(startInfo);
        // If no process is returned, there is no exit code to check, and the plugin is loaded as
        // if activation had succeeded.
        if (process is not null)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                return GetExitCodeErrorMessage(process.ExitCode);
            }
        }

        await Load();

        // Activation counts as successful only if the reload after it leaves no load error
        // message.
        return !string.IsNullOrEmpty(LoadErrorMessage) ? LoadErrorMessage : null;
    }

    private string? FindImage()
    {
        if (!string.IsNullOrEmpty(_configuration.PluginManifest.PluginImageRelativePath))
        {
            // A value that parses as an app icon specifier is returned as is, not resolved as a
            // file under the plugin root.
            if (AppIconSpecifier.TryParse(_configuration.PluginManifest.PluginImageRelativePath!, out var _))
            {
                return _configuration.PluginManifest.PluginImageRelativePath;
            }

            // A relative image path is resolved against the host plugin root and used only if that
            // file exists.
            var fullPath = Path.GetFullPath(Path.Combine(_configuration.HostPluginRoot, _configuration.PluginManifest.PluginImageRelativePath!));
            if (!string.IsNullOrEmpty(fullPath) && _configuration.FileSystem.File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        if (Name == NoteTakingServicePluginCreator.BuiltinManifest.PluginName)
        {
            return "NotebookEdit";
        }

        return null;
    }

    private string GetExitCodeErrorMessage(int exitCode)
    {
        return exitCode switch
        {
            InvalidManifest => Plugins.Properties.Resources.InvalidPluginManifestErrorMessage,
            ManifestFileDoesNotExist => Plugins.Properties.Resources.PluginManfiestFileMissingErrorMessage,
            FailedToLoadMpb => Plugins.Properties.Resources.PluginManifestLoadFailureErrorMessage,
            _ => Plugins.Properties.Resources.PluginInstallerFailedRequestErrorMessage,
        };
    }

    /// <summary>
    /// Produces "&lt;PluginToken&gt;.json" under the host manifest root; for example, token abc
    /// gives &lt;root&gt;/abc.json.
    /// </summary>
    private string GetManifestPath() => Configuration.FileSystem.Path.Combine(Configuration.HostManifestRoot, string.Format(ManifestFileFormat, _configuration.PluginManifest!.PluginToken, ".json"));

    private void RaiseDisposed() => Disposed?.Invoke(this, EventArgs.Empty);

    [Localizable(false)]
    private async Task<string?> Repair()
    {
        var applicationLocation = PluginManagerPaths.Current.GetPluginManagerApplicationLocation();
        if (applicationLocation is null)
        {
            return Plugins.Properties.Resources.PluginInstallerNotFoundErrorMessage;
        }

        var startInfo = new ProcessStartInfo(applicationLocation, string.Format(RepairFormat, GetManifestPath()));
        var process = Process.Start(startInfo);
        if (process is not null)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                return GetExitCodeErrorMessage(process.ExitCode);
            }                
        }

        // The plugin is reloaded after a successful repair so that LoadErrorMessage shows the
        // repaired state.
        await Load();
        if (!string.IsNullOrEmpty(LoadErrorMessage))
        {
            return LoadErrorMessage;
        }

        return null;
    }
}
