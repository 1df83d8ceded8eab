using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using InstallerUI.Messaging;
using InstallerUI.Properties;

using DorneBex.Core;

using Microsoft.Extensions.Logging;

using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.ViewModels;

/// <summary>
/// View model for managing the launch of Mirus after providing feedback to the user.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class LaunchViewModel : InstallViewModelBase<LaunchMessage>
{
    private readonly MirusInstaller _installer;

    /// <summary>
    /// Initializes a new instance of the <see cref="LaunchViewModel" /> class.
    /// </summary>
    /// <param name="installer">An instance of <see cref="MirusInstaller" />.</param>
    /// <param name="installationNavigator">An instance of <see cref="InstallationNavigator" />.</param>
    /// <param name="loggerFactory">An instance of <see cref="ILoggerFactory" />.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="installer" /> is <see langword="null" />.</exception>
    public LaunchViewModel(MirusInstaller installer, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory)
        : base("Launch", installationNavigator, loggerFactory)
    {
        _installer = installer ?? throw new System.ArgumentNullException(nameof(installer));

        LaunchMessage = Resources.LaunchMessage;
    }

    [ObservableProperty]
    private string _launchMessage;

    /// <inheritdoc />
    protected override bool CanGoNext()
    {
        // Always false, so GoNextCommand is never enabled on this screen. Launch reaches GoNext by
        // calling it directly.
        return false;
    }

    [RelayCommand]
    private Task Launch()
    {
        // The "[InstallFolder]" placeholder is swapped for the real install folder. If the
        // variable is absent, launchTarget stays null, File.Exists returns false, and the error
        // branch runs.
        if (_installer.Engine.TryGetStringVariable("LaunchTarget", out var launchTarget))
        {
            launchTarget = launchTarget.Replace("[InstallFolder]", _installer.InstallFolder);
        }

        if (!File.Exists(launchTarget))
        {
            _installer.LogToEngine(WixToolset.BootstrapperApplicationApi.LogLevel.Error, $"Mirus launch was unsuccessful due to {launchTarget} not being found");
            Logger.LogError("Mirus launch was unsuccessful due to {Path} not being found", launchTarget);
        }
        else
        {
            Process.Start(launchTarget);

            // The installer closes only after the process has started. When the target is missing,
            // it stays open.
            Application.Current.Shutdown();
        }

        // Reached on both branches, including after a shutdown has been requested.
        return GoNext();
    }
}
