/*
 * Decides which screen message to show next in the installer UI, based on the name of the section
 * that just finished: Prepare, Eula, InstallDirectory, Confirm, Progress, and finally Exit or
 * Launch, which shut the application down. Start shows the prepare screen. Leaving that screen
 * runs StartInstallSequence, which picks the first real screen from the display mode, resume type,
 * launch action and the bundle's Installed, Operation and RequiresManualUninstall values. In
 * passive display mode dialogs are skipped: the sequence jumps straight to progress, and
 * completion or an error schedules shutdown on the WPF dispatcher instead of showing an exit
 * screen.
 */
using System.Windows;
using System.Windows.Threading;
using InstallerUI.Engine;
using InstallerUI.ViewModels;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.Messaging;

/// <summary>
/// Handle the flow of showing the right screens.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IInstallationNavigator>(InjectAs.ForwardSingleton)]
public class InstallationNavigator : IInstallationNavigator
{
    /// <summary>
    /// All three dependencies are required; passing null for any of them throws
    /// ArgumentNullException.
    /// </summary>
    public InstallationNavigator(MirusInstaller installer, Bundle bundle, ILogger<InstallationNavigator> logger)
    {
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Unknown section names fall through to a completed task without showing anything.
    /// </summary>
    public Task GoToNextSection(string currentSection)
    {
        switch (currentSection)
        {
            case "Prepare":
                return StartInstallSequence();
            case "Eula":
                return new InstallFolderMessage().Show();
            case "InstallDirectory":
                return new InstallConfirmationMessage().Show();
            case "Confirm":
                return new InstallProgressMessage().Show();
            case "Progress":
                // After progress, the launch action chooses the ending. Uninstall shows a success
                // exit; install, modify and repair show the launch screen; in passive mode both of
                // these schedule shutdown instead. Any other action shows the unsupported-action
                // error.
                switch (_installer.Action)
                {
                    case LaunchAction.Uninstall:
                        return _installer.Command.Display switch
                        {
                            Display.Passive => SchedulePassiveExit("uninstallation"),
                            _ => ShowExit(Properties.Resources.UninstallSuccessfulExitMessage)
                        };
                    case LaunchAction.Install:
                    case LaunchAction.Modify:
                    case LaunchAction.Repair:
                        if (_installer.Command.Display == Display.Passive)
                        {
                            return SchedulePassiveExit("installation");
                        }
                        return new LaunchMessage().Show();
                    default:
                        return ShowError(Properties.Resources.LaunchActionNotSupportedErrorMessage);
                }
            case "Exit":
            case "Launch":
                // Shutdown is queued at Background priority so it runs after the dispatcher's
                // pending higher-priority work, rather than inside this call.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    _logger.LogInformation("Exiting application.");
                    System.Windows.Application.Current.Shutdown();
                });
                break;
            default:
                break;
        }

        return Task.CompletedTask;
    }

    public Task ShowError(string errorMessage)
    {
        // In passive mode, log the error and exit cleanly instead of showing a dialog
        if (_installer.Command.Display == Display.Passive)
        {
            _logger.LogWarning("Passive mode: Error occurred ({Error}). Scheduling exit.", errorMessage);
            return SchedulePassiveExit("error");
        }
        return ShowExit(errorMessage);
    }

    public Task Start() => new InstallPrepareMessage().Show();

    private static Task ShowExit(string exitMessage) => new ExitMessage(exitMessage).Show();

    /// <summary>
    /// Schedules application shutdown for passive mode.
    /// Allows any in-progress UI updates to complete before exit.
    /// </summary>
    private Task SchedulePassiveExit(string context)
    {
        _logger.LogInformation("Passive mode: Scheduling exit after {Context}.", context);

        var application = Application.Current;
        // Application.Current is null once the application is gone; in that case nothing is queued
        // and a completed task is returned.
        if (application?.Dispatcher == null)
        {
            _logger.LogWarning("Passive mode: Application already shut down during {Context}.", context);
            return Task.CompletedTask;
        }

        // The method returns right after queuing, so callers get a completed task before shutdown
        // actually runs.
        application.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _logger.LogInformation("Passive mode: Exiting application.");
            System.Windows.Application.Current?.Shutdown();
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks run in a fixed order: passive mode first, then a resume after reboot or suspend, then
    /// the launch action. The first rule that matches decides the screen.
    /// </summary>
    private Task StartInstallSequence()
    {
        _logger.LogInformation("Starting UI sequence for bundle:");
        _logger.LogInformation(_bundle.ToString());

        _logger.LogInformation("Determining which screen to show user.");

        if (_installer.Command.Display == Display.Passive)
        {
            _logger.LogInformation("Display mode is Passive. Skipping dialogs and proceeding directly to installation.");

            // In passive mode, proceed directly to the progress screen.
            return new InstallProgressMessage().Show();
        }

        // Resuming after a reboot or suspend restarts at the EULA, whatever the launch action.
        switch (_installer.Command.Resume)
        {
            case ResumeType.Reboot:
            case ResumeType.Suspend:
                _logger.LogInformation("Resuming from a reboot. Resuming installation.");

                return new EulaMessage().Show();
            default:
                break;
        }

        switch (_installer.Action)
        {
            case LaunchAction.Uninstall:
                _logger.LogInformation("Launch action was uninstall. Showing uninstall progress and beginning uninstallation.");

                return new InstallProgressMessage().Show();
            case LaunchAction.Install:
                // For an installed bundle, the manual-uninstall check comes before the downgrade
                // check, and downgrade before upgrade. MajorUpgrade and the same-version case both
                // end on the confirmation screen.
                if (_bundle.Installed)
                {
                    // If the installer requires manual uninstall, there's an unsupported install/upgrade
                    // situation, so display an exit message and quit.
                    if (_bundle.RequiresManualUninstall)
                    {
                        _logger.LogInformation("Launch action was install but the bundle cannot be upgraded. Showing exit message.");

                        return ShowError(Properties.Resources.ManualInstallRequiredExitMessage);
                    }

                    // If the detected bundle is newer, show error message that downgrade is not allowed.
                    if (_bundle.Operation == RelatedOperation.Downgrade)
                    {
                        _logger.LogInformation("Launch action was install but the bundle is downgrading. Showing exit message.");

                        return ShowError(Properties.Resources.DowngradeBlockExitMessage);
                    }

                    // If the launch action is install and this bundle is an upgrade,
                    // go straight to the confirmation screen.
                    if (_bundle.Operation == RelatedOperation.MajorUpgrade)
                    {
                        _logger.LogInformation("Launch action was install but the bundle is upgrading. Showing upgrade confirmation.");

                        return new InstallConfirmationMessage().Show();
                    }

                    // The same version was detected, so show the confirmation screen.
                    _logger.LogInformation("Launch action was install but the bundle is installed and the same version. Showing selection screen.");

                    return new InstallConfirmationMessage().Show();
                }
                else
                {
                    _logger.LogInformation("Launch action was install and there is not an already installed version. Showing EULA.");

                    return new EulaMessage().Show();
                }
            case LaunchAction.Modify:
                {
                    _logger.LogInformation("Launch action was modify. Showing installation directory.");

                    // Modify and repair both go straight to the confirmation screen.
                    return new InstallConfirmationMessage().Show();
                }
            case LaunchAction.Repair:
                {
                    _logger.LogInformation("Launch action was repair. Showing repair confirmation.");
                    return new InstallConfirmationMessage().Show();
                }
            default:
                {
                    _logger.LogInformation("Unknown launch action. Showing error.");

                    return ShowError(Properties.Resources.LaunchActionNotSupportedErrorMessage);
                }
        }
    }

    /// <summary>
    /// Supplies the command line (display mode and resume type) and the launch action that every
    /// routing decision reads.
    /// </summary>
    private readonly MirusInstaller _installer;
    private readonly Bundle _bundle;
    private readonly ILogger<InstallationNavigator> _logger;
}
