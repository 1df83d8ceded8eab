/*
 * License screen view model named "Eula", whose step forward depends on a single acceptance flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using InstallerUI.Messaging;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class EulaViewModel : InstallViewModelBase<EulaMessage>
{
    public EulaViewModel(IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory)
        : base("Eula", installationNavigator, loggerFactory)
    {
    }

    /// <summary>
    /// Moving on is only allowed once the EULA has been accepted.
    /// </summary>
    protected override bool CanGoNext() => EulaAccepted;

    /// <summary>
    /// Each change raises CanExecuteChanged on GoNextCommand, so bound buttons re-check whether
    /// moving on is allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _eulaAccepted;
}
