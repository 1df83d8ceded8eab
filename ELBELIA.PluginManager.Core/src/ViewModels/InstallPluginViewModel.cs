/*
 * Drives a screen that installs one plugin package handed over when the screen appears. On
 * appearing, it stores the package, refreshes the shown name and compares any installed manifest's
 * version with the package's to label the action as install, upgrade, downgrade or reinstall. The
 * start command is enabled only while a package is set and no install is running. Starting takes a
 * single-instance lock, runs the package install under a cancellable progress message fed by the
 * package's progress events, then reports failure or success, navigating home on success.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager.Core.Properties;
using DorneBex.Core;
using DorneBex.Mvvm;
using ProgressChangedEventArgs = System.ComponentModel.ProgressChangedEventArgs;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class InstallPluginViewModel : ScreenViewModel<InstallPluginMessage>
{
    #region Fields
    private readonly MirusPaths _currentPaths;
    private readonly IViewNavigation _viewNavigation;
    [ObservableProperty]
    private string? _installAction;
    /// <summary>
    /// Set while an install runs; together with the package it gates the start command.
    /// </summary>
    private bool _installStarted;
    private MirusPluginPackage? _pluginPackage;
    private ProgressMessage? _progressMessage;
    private CancellationTokenSource? _tokenSource;
    #endregion

    #region Constructor/Destructor
    // Constructors
    public InstallPluginViewModel(MirusPaths currentPaths, IViewNavigation viewNavigation, ILogger<InstallPluginViewModel> logger) : base(logger)
    {
        _currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));

    }
    #endregion

    #region Event Handlers
    /// <summary>
    /// PluginName is computed from the package, so its change is raised by hand after the package
    /// is replaced; without a package CheckPlugin is skipped and the command stays disabled.
    /// </summary>
    public override async Task OnAppeared(InstallPluginMessage message)
    {
        await base.OnAppeared(message);

        // Save context
        _pluginPackage = message.Package;

        // Notify UI for updated properties
        OnPropertyChanged(nameof(PluginName));

        // Check if plugin installed            
        if (_pluginPackage is not null)
            CheckPlugin();
    }
    #endregion

    #region Helper Methods
    private bool CanShowInstalledPlugins()
    {
        return true;
    }

    private bool CanStartInstallation()
    {
        return _pluginPackage is not null && _installStarted is false;
    }

    // Checks plugin manifest to update page
    private void CheckPlugin()
    {
        // An existing file at the install path is read as the installed manifest; for example,
        // installed 1.2 against package 1.3 gives Upgrade, and 1.3 against 1.3 gives Reinstall.
        var installPath = PluginManifestHelper.GetInstallPath(_pluginPackage!.Manifest, _currentPaths);
        if (File.Exists(installPath))
        {
            var installedManifest = PluginManifest.FromFile(installPath);
            InstallAction = installedManifest.PluginVersion < _pluginPackage.Manifest.PluginVersion
                ? Resources.Upgrade
                : installedManifest.PluginVersion > _pluginPackage.Manifest.PluginVersion
                    ? Resources.Downgrade
                    : Resources.Reinstall;
        }
        else
        {
            InstallAction = Resources.Install;
        }

        // Allow installation
        StartInstallationCommand.InvalidateCanExecute();
    }
    // Cleanup
    private void CleanupAfterInstall()
    {
        // Reached from InstallPlugin's finally, so the flag resets after success, failure or
        // cancellation alike; the caller then re-queries the command.
        _tokenSource?.Dispose();
        _tokenSource = null;
        _installStarted = false;
    }
    #endregion
    #region Properties
    /// <summary>
    /// A multi-plugin bundle shows a fixed label; otherwise the first non-null of display name,
    /// plugin name and token is used, or null when no package is set.
    /// </summary>
    public string? PluginName => _pluginPackage?.Type switch
    {
        MirusPluginPackage.BundleType.Multi => Resources.MultiPlugin,
        _ => _pluginPackage?.Manifest?.DisplayName ?? _pluginPackage?.Manifest?.PluginName ?? _pluginPackage?.Manifest?.PluginToken
    };
    #endregion

    #region Commands
    [RelayCommand(CanExecute = nameof(CanStartInstallation))]
    // Starts the installation process
    private async Task StartInstallation()
    {
        // If the lock can't be taken, an error is shown and nothing is installed; the finally
        // below releases the lock only on the path where it was acquired.
        if (AltaInstanceManager.LockSingleInstance() is false)
        {
            await UserNotification.ShowError(Resources.Install_MirusNeedsToCloseMessage, Resources.Error);
            return;
        }

        try
        {
            await InstallPlugin();
        }
        finally
        {
            AltaInstanceManager.UnlockSingleInstance();
        }
    }
    // Installs the package under a progress message, tells the user how it went and, once installed, returns to the
    // plugin list.
    private async Task InstallPlugin()
    {
        // Setting the flag and re-querying at once disables the command, so a second click can't
        // start a parallel install.
        _installStarted = true;
        StartInstallationCommand.InvalidateCanExecute();
        _tokenSource = new CancellationTokenSource();
        _pluginPackage!.InstallProgressChanged += OnInstallProgressChanged;
        // The progress message is given the token source, so cancelling there reaches InstallAsync
        // through its token.
        _progressMessage = await ProgressMessage.ShowAsync(Resources.Installing, cancellationTokenSource: _tokenSource);
        RunWorkerCompletedEventArgs? result = null;
        try
        {
            result = await _pluginPackage.InstallAsync(_tokenSource.Token);
            // Errors reported in the result are rethrown to share the logging path with thrown
            // exceptions; either way result becomes null and counts as failure below.
            if (result.Error is not null)
            {
                throw result.Error;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to install {Plugin}", PluginName);
            result = null;
        }
        finally
        {
            // The handler is detached before the message is disposed and nulled, so later progress
            // events can't reach a null _progressMessage.
            _pluginPackage.InstallProgressChanged -= OnInstallProgressChanged;
            await _progressMessage.DisposeAsync();
            _progressMessage = null;
            CleanupAfterInstall();
            StartInstallationCommand.InvalidateCanExecute();
        }

        // Failure covers an exception, a cancelled result, or a package still not reporting
        // installed; the number formatted in is the manifest count, or 1 when there are no
        // manifests.
        if (result is null || result.Cancelled || !_pluginPackage.Installed)
        {
            await UserNotification.ShowError(string.Format(Resources.InstallFailureMessage, _pluginPackage.Manifests?.Length ?? 1), Resources.Error);
            return;
        }

        await UserNotification.ShowSuccess(string.Format(Resources.InstallationSuccessfulFormatMessage, PluginName), Resources.InstallCompleteCaption);
        await _viewNavigation.NavigateHome();
    }

    private void OnInstallProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // Only subscribed inside InstallPlugin, while _progressMessage is set.
        _progressMessage!.UpdateProgress(Progress.FromPercentage(e.ProgressPercentage));
    }
    #endregion
}
