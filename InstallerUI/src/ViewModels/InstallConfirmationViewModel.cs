/*
 * Builds the confirmation screen's list of actions from the engine's launch action and the
 * bundle's install state. Each time the screen appears it rebuilds ApplyActions with one
 * ApplyActionViewModel per allowed action. Every entry gets ApplyLaunchAction as its callback,
 * which records the chosen action on the shared installer and then moves forward through GoNext. A
 * launch action outside the handled cases raises an error and leaves the list empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using InstallerUI.Engine;
using InstallerUI.Messaging;
using InstallerUI.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public class InstallConfirmationViewModel : InstallViewModelBase<InstallConfirmationMessage>
{
    /// <summary>
    /// Shared installer state: Command.Action and Bundle are read to pick the choices, and Action
    /// is written once the user picks one.
    /// </summary>
    private readonly MirusInstaller _installer;
    /// <summary>
    /// Kept so that each ApplyActionViewModel gets its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public InstallConfirmationViewModel(MirusInstaller installer, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory) : base("Confirm", installationNavigator, loggerFactory)
    {
        _installer = installer;
        _loggerFactory = loggerFactory;
    }

    public ObservableCollection<ApplyActionViewModel> ApplyActions { get; set; } = [];

    public override async Task OnAppearing(InstallConfirmationMessage message)
    {
        // The base handling runs before the list is rebuilt.
        await base.OnAppearing(message);

        ApplyActions.Clear();

        // Each case only appends; the list is cleared first so it holds one set of choices per
        // OnAppearing call on this instance.
        switch (_installer.Command.Action)
        {
            case LaunchAction.Uninstall:
                ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Uninstall, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                break;
            case LaunchAction.Install:
                // An already installed bundle offers only Install when the run is a major upgrade,
                // and otherwise offers the Repair and Uninstall pair. For example, an installed
                // bundle whose Operation is not MajorUpgrade ends up with two entries, Repair
                // first and then Uninstall.
                if (_installer.Bundle.Installed)
                {
                    if (_installer.Bundle.Operation == RelatedOperation.MajorUpgrade)
                    {
                        ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Install, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                    }
                    else
                    {
                        ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Repair, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                        ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Uninstall, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                    }
                }
                else
                {
                    ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Install, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                }
                break;
            // Modify offers the same Repair and Uninstall pair as an installed bundle that is not
            // being upgraded.
            case LaunchAction.Modify:
                ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Repair, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Uninstall, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                break;
            case LaunchAction.Repair:
                ApplyActions.Add(new ApplyActionViewModel(_installer, LaunchAction.Repair, ApplyLaunchAction, _loggerFactory.CreateLogger<ApplyActionViewModel>()));
                break;
            // Any other launch action leaves ApplyActions empty and reports the unsupported-action
            // message.
            default:
                await RaiseError(Resources.LaunchActionNotSupportedErrorMessage);
                break;
        }
    }

    /// <summary>
    /// There is no input to validate on this screen, so the next step is always allowed.
    /// </summary>
    protected override bool CanGoNext()
    {
        return true;
    }

    /// <summary>
    /// The action is stored on the installer before GoNext runs, so later screens read the user's
    /// choice and not the engine's original command.
    /// </summary>
    private Task ApplyLaunchAction(LaunchAction action)
    {
        _installer.Action = action;
        return GoNext();
    }
}
