/*
 * Final "Exit" screen view model: it displays text handed over by the navigating ExitMessage and
 * always permits going next.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using InstallerUI.Messaging;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class ExitViewModel : InstallViewModelBase<ExitMessage>
{
    public ExitViewModel(IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory)
        : base("Exit", installationNavigator, loggerFactory)
    {
    }

    public override async Task OnAppeared(ExitMessage message)
    {
        await base.OnAppeared(message);

        // This is null when the message came from a route Uri, since that constructor never sets
        // DisplayMessage.
        ExitMessage = message.DisplayMessage;
    }

    protected override bool CanGoNext() => true;

    [ObservableProperty]
    private string _exitMessage;
}
