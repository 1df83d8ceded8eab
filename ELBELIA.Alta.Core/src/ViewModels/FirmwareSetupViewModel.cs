/*
 * Builds the firmware setup screen's state: one FirmwareInstallerViewModel for each installer the
 * injected IFirmwareInstallable exposes, each sharing the view navigation and getting its own
 * logger. When the screen appears, each child is told in turn, in collection order, each call
 * awaited before the next.
 */
using System.Collections.ObjectModel;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class FirmwareSetupViewModel : ScreenViewModel<FirmwareSetupMessage>, IScreenChangeMessageDefaultProvider
{
    [ObservableProperty]
    private ObservableCollection<FirmwareInstallerViewModel>? _firmwareInstallers;

    public FirmwareSetupViewModel(IFirmwareInstallable installable, IViewNavigation viewNavigation, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(installable);
        ArgumentNullException.ThrowIfNull(viewNavigation);

        // The collection constructor copies the Select result once, so installers added to the
        // source later are not shown.
        FirmwareInstallers = new ObservableCollection<FirmwareInstallerViewModel>(
            installable.FirmwareInstallers.Select(
                installer => new FirmwareInstallerViewModel(
                    installer,
                    viewNavigation,
                    loggerFactory.CreateLogger<FirmwareInstallerViewModel>())));
    }

    /// <summary>
    /// Supplies the message used when this screen is opened without an explicit one.
    /// </summary>
    public IScreenChangeMessage CreateScreenMessage() => new FirmwareSetupMessage();

    public override async Task OnAppeared(FirmwareSetupMessage message)
    {
        await base.OnAppeared(message);

        foreach (var installer in FirmwareInstallers)
        {
            await installer.OnAppeared(installer.Message);
        }
    }

    public override async Task OnAppearing(FirmwareSetupMessage message)
    {
        await base.OnAppearing(message);

        foreach (var installer in FirmwareInstallers)
        {
            // Each child gets a fresh message; the cast throws InvalidCastException if
            // CreateScreenMessage returns any other message type.
            await installer.OnAppearing((FirmwareInstallerMessage)installer.CreateScreenMessage());
        }
    }
}
