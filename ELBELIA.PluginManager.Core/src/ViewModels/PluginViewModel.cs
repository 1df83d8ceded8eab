using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.PluginManager.Core.Properties;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class PluginViewModel : ScreenViewModel<PluginMessage> {
  private readonly MirusPaths _currentPaths;
  private readonly ILoggerFactory _loggerFactory;
  private readonly string? _uninstalledPluginPackagePath;

  /// <summary>
  /// Source of image for this plugin.
  /// </summary>
  [ObservableProperty]
  private string _imageSource;

  /// <summary>
  /// State plugin is in (installed and active, installed and inactive, or uninstalled).
  /// </summary>
  [ObservableProperty]
  private PluginState _pluginState;

  private TempDirectory? _tempDirectory;

  /// <summary>
  /// Initializes a new instance of the <see cref="PluginViewModel" /> class.
  /// </summary>
  /// <param name="manifest">The manifest for the plugin.</param>
  /// <param name="currentPaths">Current application paths.</param>
  /// <param name="loggerFactory">The logger.</param>
  /// <exception cref="System.ArgumentNullException">currentPaths or loggerFactory</exception>
  public PluginViewModel(PluginManifest manifest, MirusPaths currentPaths, ILoggerFactory loggerFactory) : base(loggerFactory) {
    _currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
    _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

    Manifest = manifest;
    // Installed plugins start in the state recorded in the manifest; setting it here also writes
    // the same value back to Manifest.Disabled.
    PluginState = Manifest.Disabled ? PluginState.InstalledInactive : PluginState.InstalledActive;
    FindImage();
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="PluginViewModel" /> class.
  /// </summary>
  /// <param name="manifest">The manifest for the plugin.</param>
  /// <param name="currentPaths">Current application paths.</param>
  /// <param name="loggerFactory">The logger.</param>
  /// <param name="uninstalledPluginPackagePath">Optional path of the uninstalled plugin package, used for reinstalling.</param>
  /// <exception cref="System.ArgumentNullException">currentPaths or loggerFactory.</exception>
  #pragma warning disable HMLOCPELN006
  public PluginViewModel(PluginManifest manifest, MirusPaths currentPaths, ILoggerFactory loggerFactory, string? uninstalledPluginPackagePath) : base(loggerFactory) {
    _currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
    _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    _uninstalledPluginPackagePath = uninstalledPluginPackagePath;

    Manifest = manifest;
    // Only this constructor records a package path, so only plugins created this way can be
    // reinstalled.
    PluginState = PluginState.Uninstalled;
    FindImage();
  }
  #pragma warning restore HMLOCPELN006

  /// <summary>
  ///   Occurs when some plugin info changed (like install state).
  /// </summary>
  public event EventHandler<AsyncEventArgs>? RefreshRequested;

  /// <summary>
  /// Gets the display name.
  /// </summary>
  public string DisplayName => Manifest.DisplayName ?? Manifest.PluginName ?? Manifest.PluginToken;

  /// <summary>
  /// Gets the manifest.
  /// </summary>
  public PluginManifest Manifest { get; }

  /// <summary>
  /// Gets version string to show to user.
  /// </summary>
  public string? VersionString => Manifest?.GetDisplayVersion();

  /// <inheritdoc />
  protected override void Dispose(bool disposing) {
    base.Dispose(disposing);
    // The temporary directory is released only on explicit disposal, not from a finalizer.
    if (disposing) CleanTempDirectory();
  }

  [RelayCommand]
  private Task AboutPlugin() {
    var message = new AboutPluginMessage(this);
    return message.Show();
  }

  /// <summary>
  /// Needs both the Uninstalled state and a non-blank package path, matching the case
  /// ReinstallPlugin can handle.
  /// </summary>
  private bool CanReinstall() => PluginState == PluginState.Uninstalled && !string.IsNullOrWhiteSpace(_uninstalledPluginPackagePath);

  /// <summary>
  /// Repair is offered only while the installed package file is present on disk, since
  /// ReinstallPlugin reopens that file.
  /// </summary>
  private bool CanRepairPlugin() => File.Exists(MirusPluginPackage.GetInstalledPackagePath(Manifest, _currentPaths));

  private bool CanUninstallPlugin() => PluginState != PluginState.Uninstalled;

  private void CleanTempDirectory() {
    _tempDirectory?.Dispose();
    _tempDirectory = null;
  }

  private void FindImage() {
    if (!string.IsNullOrWhiteSpace(Manifest.PluginImageRelativePath)) {
      // A value that parses as an app icon specifier is used directly as the image source instead
      // of being looked up as a file.
      if (AppIconSpecifier.TryParse(Manifest.PluginImageRelativePath, out _)) {
        ImageSource = Manifest.PluginImageRelativePath;
        return;
      }

      // The image path is tried first relative to the plugins folder, then relative to the
      // plugin's own install folder; if neither exists the built-in icon name is used.
      var imagePath = _currentPaths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).CombineWithFilePath(Manifest.PluginImageRelativePath);
      if (imagePath.Exists) {
        ImageSource = imagePath;
        return;
      }

      imagePath = _currentPaths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).Combine(Manifest.RelativeInstallPath ?? string.Empty).CombineWithFilePath(Manifest.PluginImageRelativePath);
      if (imagePath.Exists) {
        ImageSource = imagePath;
        return;
      }
    }

    // The Note Taking plugin is a Core feature for Mirus users (and thus is built into the project),
    // but is treated as a plugin in the Plugin Manager.
    ImageSource = Manifest.PluginId == Plugins.NoteTakingServicePluginCreator.BuiltinManifest.PluginId ? "NotebookEdit" : "MirusPlugin";
  }

  [RelayCommand(CanExecute = nameof(CanRepairPlugin))]
  private async Task Repair() {
    var progress = await ProgressMessage.ShowAsync();
    try {
      await ReinstallPlugin();
    } finally {
      if (progress != null) await progress.DisposeAsync();
    }
  }

  private Task ReinstallPlugin() {
    #pragma warning disable VSTHRD105
    // The package source depends on state: installed plugins reuse their installed package,
    // uninstalled ones need the saved package path; any other case yields no package and nothing
    // is done.
    MirusPluginPackage? package = PluginState switch {
      PluginState.InstalledActive or PluginState.InstalledInactive => new MirusPluginPackage(MirusPluginPackage.GetInstalledPackagePath(Manifest, _currentPaths), _currentPaths, _loggerFactory),
      PluginState.Uninstalled when !string.IsNullOrWhiteSpace(_uninstalledPluginPackagePath) => new MirusPluginPackage(_uninstalledPluginPackagePath, _currentPaths, _loggerFactory),
      _ => null
    };
    if (package == null) return Task.CompletedTask;

    // Open, uninstall and install run in this order on a worker thread so file work does not block
    // the UI; a failure in any step surfaces through the returned task.
    return Task.Run(() => {
      package.Open();
      package.Uninstall();
      package.Install(CancellationToken.None);
    });
    #pragma warning restore VSTHRD105
  }

  private void SaveManifest() => Manifest.Save(PluginManifestHelper.GetInstallPath(Manifest, _currentPaths));

  [RelayCommand]
  private Task ShowAbout() {
    var message = new AboutPluginMessage(this);
    return message.Show();
  }

  private async Task StartUninstall() {
    var progress = await ProgressMessage.ShowAsync();
    try {
      try {
        try {
          // The current ImageSource is passed to the helper before it is cleared, so the helper
          // still knows which image belongs to this plugin.
          await Task.Run(() => PluginManifestHelper.Uninstall(Manifest, _currentPaths, _loggerFactory.CreateLogger<PluginManifestHelper>(), ImageSource));
          ImageSource = string.Empty;
          _tempDirectory?.Dispose();
        } catch (Exception ex) {
          Logger.LogError(ex);
          UserNotificationPost.SendError(string.Format(Resources.UninstallProblemFormatMessage, Manifest.PluginName), Resources.Error);
        }
      } finally {
        // Subscribers are told to refresh even when uninstalling failed, so the list reflects
        // whatever state the files were left in.
        await RefreshRequested.InvokeAsync(this, new AsyncEventArgs());
        // Releases the lock taken in Uninstall on every path out of the uninstall, including
        // failure.
        AltaInstanceManager.UnlockSingleInstance();
      }
    } finally {
      if (progress is not null) await progress.DisposeAsync();
    }
  }

  [RelayCommand(CanExecute = nameof(CanToggleEnabled))]
  private Task ToggleEnabled() {
    // Only flips between the two installed states; for Uninstalled the state is assigned
    // unchanged, so no change notification follows.
    PluginState = PluginState switch {
      PluginState.InstalledActive => PluginState.InstalledInactive,
      PluginState.InstalledInactive => PluginState.InstalledActive,
      _ => PluginState
    };
    // OnPluginStateChanged has already copied the new state into Manifest.Disabled, so the saved
    // manifest carries the toggle.
    return Task.Run(SaveManifest);
  }

  private bool CanToggleEnabled() => PluginState != PluginState.Uninstalled;

  [RelayCommand(CanExecute = nameof(CanUninstallPlugin))]
  private void Uninstall() {
    // The instance lock is taken before the confirmation prompt; StartUninstall releases it in its
    // finally block, and answering No releases it at once.
    if (!AltaInstanceManager.LockSingleInstance()) {
      UserNotificationPost.SendError(Resources.Install_MirusNeedsToCloseMessage, Resources.Error);
      return;
    }

    UserNotificationPost.SendWarning(string.Format(Resources.UninstallConfirmationFormatMessage, Manifest.PluginName), Resources.AreYouSure,
      NotificationAction.ForAction(StartUninstall, Resource.Yes, true), NotificationAction.ForAction(AltaInstanceManager.UnlockSingleInstance, Resource.No));
  }

  partial void OnPluginStateChanged(PluginState value) {
    // Uninstalled has no matching Disabled value, so the manifest is left untouched; the switch
    // below would otherwise throw.
    if (value == PluginState.Uninstalled) return;

    Manifest.Disabled = value switch {
      PluginState.InstalledActive => false,
      PluginState.InstalledInactive => true,
      _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
  }

  [RelayCommand(CanExecute = nameof(CanReinstall))]
  private async Task Reinstall() {
    // ConfigureAwait(false) means the code after this may run off the UI thread, including the
    // refresh notification.
    var progress = await ProgressMessage.ShowAsync().ConfigureAwait(false);
    try {
      await ReinstallPlugin().ConfigureAwait(false);
      // Runs only after a successful reinstall; if ReinstallPlugin throws, the uninstall location
      // is kept.
      PluginManifestHelper.CleanupUninstallPath(Manifest, _currentPaths);

      await RefreshRequested.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
    } finally {
      if (progress != null) await progress.DisposeAsync();
    }
  }
}
