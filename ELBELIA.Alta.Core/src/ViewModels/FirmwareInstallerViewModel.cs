/*
 * Lists the enabled modules with their installed firmware versions when the screen appears, and
 * drives a firmware update from a file the user picks. The update command reads the file's version
 * and compares its major number with each enabled module's installed version. Any mismatch
 * produces a Yes/No warning before the work is handed to
 * FirmwareUpdatingViewModel.PromptUpdateFirmware, while no mismatch hands it over at once.
 * Failures anywhere in the command are logged and reported to the user with a generic message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class FirmwareInstallerViewModel : ScreenViewModel<FirmwareInstallerMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly IFirmwareInstaller _firmwareInstaller;
    private readonly IViewNavigation _viewNavigation;

    [ObservableProperty]
    private IList<ModuleFirmwareViewModel> _modules;

    public FirmwareInstallerViewModel(IFirmwareInstaller firmwareInstaller,
        IViewNavigation viewNavigation,
        ILogger<FirmwareInstallerViewModel> logger)
        : base(logger)
    {
        // Both dependencies are required, and a null argument fails at construction instead of at
        // first use.
        _firmwareInstaller = firmwareInstaller ?? throw new ArgumentNullException(nameof(firmwareInstaller));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
    }

    public string FirmwareName => _firmwareInstaller.FirmwareName;

    /// <summary>
    /// Supplies the parameterless message, which targets the setup context as a screen request.
    /// </summary>
    public IScreenChangeMessage CreateScreenMessage() => new FirmwareInstallerMessage();

    public override async Task OnAppeared(FirmwareInstallerMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        // Modules is rebuilt after the base step, and installed versions are fetched one module at
        // a time in module order; until this finishes Modules stays null.
        Modules = await _firmwareInstaller.ModulesWithFirmware
            .ToAsyncEnumerable()
            .Where(m => m.IsEnabled)
            .SelectAwait(async module =>
            {
                var installedVersion = await _firmwareInstaller.GetInstalledVersion(module).ConfigureAwait(false);
                return new ModuleFirmwareViewModel(module, installedVersion, _firmwareInstaller);
            })
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The generator exposes this method as UpdateFirmwareCommand for binding.
    /// </summary>
    [RelayCommand]
    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    private async Task UpdateFirmware()
    {
        try
        {
            // For example, a name "Fw" with extension ".bin" yields the filter "Fw|*.bin".
            var openFileDialog = new OpenFileDialog
            {
                Filter = string.Format(CultureInfo.InvariantCulture, _firmwareInstaller.FirmwareName + "|*" + _firmwareInstaller.FirmwareFileExtension)
            };

            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so both a cancel and a null result leave the
            // command without any effect.
            if (result is true)
            {
                var firmwareVersion = _firmwareInstaller.GetFirmwareVersion(openFileDialog.FileName);
                // Disabled modules are filtered out again, and each result pairs a module with its
                // view model's FirmwareVersion.
                var modulesToUpdate = Modules
                    .Where(m => m.Module.IsEnabled)
                    .Select(vm => new FirmwareVersionDetectionResult(vm.Module, vm.FirmwareVersion))
                    .ToImmutableList();

                var mismatches = await modulesToUpdate.ToAsyncEnumerable()
                    .WhereAwait(async r =>
                    {
                        var installedVersion = await _firmwareInstaller.GetInstalledVersion(r.Module).ConfigureAwait(false);
                        // Only major numbers count, so installed 2.1 against file 2.9 passes while
                        // 2.5 against 3.0 is a mismatch.
                        return installedVersion.Version.Major != firmwareVersion.Version.Major;
                    })
                    .ToListAsync().ConfigureAwait(false);

                if (mismatches.Count > 0)
                {
                    // The warning shows the file's version, and choosing Yes runs the same prompt
                    // as the no-mismatch branch while No does nothing.
                    var message = string.Format(CultureInfo.CurrentCulture, Resource.PossibleIncompatibleFirmwareFile, firmwareVersion);
                    await UserNotification.ShowError(message, Resource.FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_Firmware,
                        NotificationAction.ForAction(() => FirmwareUpdatingViewModel.PromptUpdateFirmware(
                            _viewNavigation,
                            _firmwareInstaller,
                            modulesToUpdate,
                            firmwareVersion,
                            openFileDialog.FileName), Resource.Yes_Button_Text, true),
                        NotificationAction.NoOp(Resource.No_Button_Text)).ConfigureAwait(false);
                }
                else
                {
                    // With no major-version mismatch the update prompt opens without a
                    // confirmation step.
                    await FirmwareUpdatingViewModel.PromptUpdateFirmware(
                        _viewNavigation,
                        _firmwareInstaller,
                        modulesToUpdate,
                        firmwareVersion,
                        openFileDialog.FileName).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged before the notification is awaited, so it is recorded even if
            // showing the message fails.
            Logger.LogError(ex);
            await UserNotification.ShowError(Resource.FirmwareCouldNotBeLoadedErrorMessage, Resource.FirmwareLoadErrorCaptionMessage).ConfigureAwait(false);
        }
    }
}
