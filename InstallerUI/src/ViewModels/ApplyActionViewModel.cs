using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InstallerUI.Engine;
using InstallerUI.Properties;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.ViewModels;

/// <summary>
/// Handle for the apply process that tracks navigation state.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class ApplyActionViewModel : ViewModelBase
{
    private readonly Func<LaunchAction, Task> _confirmAction;
    private readonly LaunchAction _launchAction;
    private readonly MirusInstaller _installer;

    /// <summary>
    /// confirmAction is invoked with the stored launch action when Apply runs, so this view model
    /// only reports the choice and does not start the apply itself.
    /// </summary>
    public ApplyActionViewModel(MirusInstaller installer, LaunchAction launchAction,
        Func<LaunchAction, Task> confirmAction, ILogger<ApplyActionViewModel> logger)
        : base(logger)
    {
        _installer = installer;
        _launchAction = launchAction;
        _confirmAction = confirmAction;

        // Override base text based on the action being configured.
        ApplyMessage = launchAction switch
        {
            LaunchAction.Uninstall => Resources.UninstallApplyActionMessage,
            LaunchAction.Install => installer.Bundle.Operation == RelatedOperation.MajorUpgrade
                ? Resources.UpgradeActionMessage
                : Resources.InstallActionMessage,
            LaunchAction.Modify or LaunchAction.Repair => Resources.RepairActionMessage,
            _ => ApplyMessage
        };
    }

    /// <summary>
    /// Returns true if the install requires elevation and our application has not been elevated already.
    /// </summary>
    public bool ShowShield
    {
        get
        {
            var elevated = false;

            // If the engine has no WixBundleElevated variable, the bundle is treated as not
            // elevated and the shield is shown.
            if (_installer.Engine.TryGetNumericVariable("WixBundleElevated", out var intValue))
            {
                elevated = intValue == 1;
            }

            // The shield appears only on Vista or newer, where elevation prompts exist, and only
            // while the bundle has not yet been elevated.
            return EnvironmentHelper.IsVistaOrNewer && !elevated;
        }
    }

    /// <summary>
    /// The message to when user is ready to apply the action.
    /// </summary>
    [ObservableProperty]
    private string _applyMessage;

    [RelayCommand]
    private Task Apply() => _confirmAction.Invoke(_launchAction);
}
