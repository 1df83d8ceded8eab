/*
 * Runs a firmware update from confirmation through completion. The static PromptUpdateFirmware
 * overloads build a prompt that lists each module's current and target version. On Yes, they
 * navigate home and run the nested command, which shows this screen with a
 * FirmwareUpdatingMessage. OnAppeared takes the installer, version or path, and modules from that
 * message, fills a SourceCache of per-module view models that is bound to Modules on the UI
 * dispatcher, subscribes to FirmwareUpdating, and starts Install on a background task.
 * OnFirmwareUpdating then folds per-module progress into Progress and OverallStatus, and on
 * Finished it unsubscribes, asks for the device to be disconnected and reports the result. Each
 * failure path shows a notification and hides the screen.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;

namespace ELBELIA.Alta.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class FirmwareUpdatingViewModel : ScreenViewModel<FirmwareUpdatingMessage>
    {
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Read-only view that the binding in the constructor keeps in step with _modulesSource,
        /// and that Modules exposes to the UI.
        /// </summary>
        private readonly ReadOnlyObservableCollection<UpdatingModuleFirmwareViewModel> _modules;
        /// <summary>
        /// Keyed by each view model's Module, so AddOrUpdate for a module already present replaces
        /// its entry, and OnFirmwareUpdating can find the view model by the module in the event.
        /// </summary>
        private readonly SourceCache<UpdatingModuleFirmwareViewModel, IDeviceModule> _modulesSource;
        /// <summary>
        /// Null until OnAppeared reads it from the message; Dispose only unsubscribes when it was
        /// set.
        /// </summary>
        private IFirmwareInstaller? _firmwareInstaller;
        [ObservableProperty]
        private Progress _progress = Progress.None;
        [ObservableProperty]
        private FirmwareUpdateStatus _overallStatus;

        public FirmwareUpdatingViewModel(IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);

            _loggerFactory = loggerFactory;

            // Dynamic data to help with Ui updates
            _modulesSource = new SourceCache<UpdatingModuleFirmwareViewModel, IDeviceModule>(vm => vm.Module).DisposeWith(this);
            // Cache changes are marshalled onto the UI dispatcher before they reach _modules, so
            // OnFirmwareUpdating can edit the cache from whatever thread raises the event; both
            // the cache and this subscription are disposed with the view model.
            _modulesSource.Connect().ObserveOnUI(dispatcher).Bind(out _modules).Subscribe().DisposeWith(this);
        }

        public IReadOnlyList<UpdatingModuleFirmwareViewModel> Modules => _modules;

        public static string GetTabsFromName(string name)
        {
            // Aligns the version column in the prompt text: a name longer than 10 characters gets
            // one tab and shorter names get two, so "Pump" is followed by two tabs.
            return name.Length > 10 ? "\t" : "\t\t";
        }

        /// <summary>
        /// Using the specified <see cref="IFirmwareInstaller"/>, send a message to go to the FirmwareUpdatingLightbox.
        /// Sends up the given firmware version to flash onto the device
        /// </summary>
        public static Task PromptUpdateFirmware(IViewNavigation viewNavigation, IFirmwareInstaller firmwareInstaller, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate, FirmwareVersion firmwareVersion)
        {
            // The empty path makes the overload below choose the version-based command.
            return PromptUpdateFirmware(viewNavigation,
                                        firmwareInstaller,
                                        modulesToUpdate,
                                        firmwareVersion,
                                        string.Empty);
        }

        /// <summary>
        /// Using the specified <see cref="IFirmwareInstaller"/>, send a message to go to the FirmwareUpdatingLightbox.
        /// Updates the firmware of the given device using the firmware in the path given
        /// </summary>
        public static async Task PromptUpdateFirmware(IViewNavigation viewNavigation, IFirmwareInstaller firmwareInstaller, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate, FirmwareVersion firmwareVersion, string firmwarePath)
        {
            try
            {
                // A null or empty path selects the version constructor; otherwise the path
                // constructor is used and the command's version stays null, which is the
                // combination Execute expects.
                UpdateFirmwareCommand command = string.IsNullOrEmpty(firmwarePath) ? new UpdateFirmwareCommand(firmwareInstaller, modulesToUpdate, firmwareVersion) : new UpdateFirmwareCommand(firmwareInstaller, modulesToUpdate, firmwarePath);

                string resultInfo;
                // An empty module list means every module already has this version, so the prompt
                // offers a re-flash; OnAppeared later turns the empty list into all enabled
                // modules.
                if (modulesToUpdate.Count == 0)
                {
                    resultInfo = string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource.FirmwareUpdatingViewModel_PromptUpdateFirmware_All_modules_currently_have_firmware_version__0____Do_you_want_to_re_flash_the_firmware_with_this_version_again_, firmwareVersion);
                }
                else
                {
                    // Starts with a newline so the module list begins on its own line; each module
                    // adds a line such as "Pump\t\t1.0 -> 2.0" before the whole block is inserted
                    // into the resource text.
                    StringBuilder sb = new StringBuilder(Environment.NewLine);
                    modulesToUpdate.ForEach(m =>
                    {
                        sb.Append(m.Module.ModuleName);
                        sb.Append(GetTabsFromName(m.Module.ModuleName));
                        sb.Append(m.DetectedVersion);
                        sb.Append(" -> ");
                        sb.Append(firmwareVersion);
                        sb.AppendLine();
                    });
                    resultInfo = sb.ToString();
                    resultInfo = string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource.FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_firmware_to__0___1_, firmwareVersion, resultInfo);
                }

                // Ask the user if they merely want to reinstall firmware with this version
                await UserNotification.ShowWarning(resultInfo, Resource.FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_Firmware, NotificationAction.ForAction(async () =>
                    {
                        // The screen is navigated home before the command shows the updating
                        // screen.
                        await viewNavigation.NavigateHome();
                        await command.Execute();
                    }, Resource.Yes_Button_Text), NotificationAction.NoOp(Resource.No_Button_Text)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Exceptions raised while building the command or the prompt text, or while
                // showing the prompt, are reported as a warning carrying the exception message.
                await UserNotification.ShowWarning(ex.Message, Resource.FirmwareUpdatingViewModel_PromptUpdateFirmware_Firmware_Update_Error).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Holds either a target version or a firmware file path, captured when the prompt is built
        /// and only acted on when the user confirms.
        /// </summary>
        private class UpdateFirmwareCommand
        {
            private readonly IFirmwareInstaller _device;
            private readonly FirmwareVersion _firmwareVersion;
            private readonly ImmutableList<FirmwareVersionDetectionResult> _modulesToUpdate;
            // The path of the firmware to install. Can be null if firmware version is set.
            private readonly string _firmwarePath;

            public UpdateFirmwareCommand(IFirmwareInstaller device, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate, FirmwareVersion firmwareVersion)
            {
                _device = device;
                _modulesToUpdate = modulesToUpdate;
                _firmwareVersion = firmwareVersion;
            }

            public UpdateFirmwareCommand(IFirmwareInstaller device, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate, string firmwarePath)
            {
                _device = device;
                _modulesToUpdate = modulesToUpdate;
                _firmwarePath = firmwarePath;
            }

            public async Task Execute()
            {
                // Exactly one source must be set: a version with an empty path, or a path with a
                // null version; any other combination throws.
                if (string.IsNullOrEmpty(_firmwarePath) && _firmwareVersion is not null)
                {
                    await ShowUpdatingFirmwareLightbox(_device, _modulesToUpdate, _firmwareVersion);
                }
                else if (_firmwareVersion is null && !string.IsNullOrEmpty(_firmwarePath))
                {
                    await ShowUpdatingFirmwareLightbox(_device, _modulesToUpdate, _firmwarePath);
                }
                else
                {
                    throw new InvalidOperationException("The firmware command couldn't determine what to install");
                }
            }
        }

        private static Task ShowUpdatingFirmwareLightbox(IFirmwareInstaller device, ImmutableList<FirmwareVersionDetectionResult> modules, FirmwareVersion firmwareVersion)
        {
            // The message carries the installer, version and modules; Show displays the screen
            // whose OnAppeared receives this same message.
            FirmwareUpdatingMessage request = new(device, firmwareVersion, modules);
            return request.Show();
        }

        private static Task ShowUpdatingFirmwareLightbox(IFirmwareInstaller device, ImmutableList<FirmwareVersionDetectionResult> modules, string firmwarePath)
        {
            // Same as the version overload, but the message carries the file path, which
            // OnAppeared prefers over a version.
            FirmwareUpdatingMessage request = new(device, firmwarePath, modules);
            return request.Show();
        }

        public override async Task OnAppeared(FirmwareUpdatingMessage message)
        {
            // The base call runs first.
            await base.OnAppeared(message).ConfigureAwait(false);

            // Get the installer from the message
            _firmwareInstaller = message.FirmwareInstaller;

            // Without an installer there is nothing to subscribe to or install with, so the screen
            // reports the error and closes; Dispose then has nothing to unsubscribe.
            if (_firmwareInstaller is null)
            {
                await UserNotification.ShowError(Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Unable_to_perform_firmware_update_because_device_does_not_exist_, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);
                Logger.LogError("Unable to assign event for FirmwareUpdating because firmware installer was null.");

                await Hide().ConfigureAwait(false);
                return;
            }

            // Wire up handlers
            _firmwareInstaller.FirmwareUpdating += OnFirmwareUpdating;

            // Both values are checked only for being absent together here; the background install
            // below decides which one to use.
            FirmwareVersion? version = message.FirmwareVersion;
            string? path = message.FirmwarePath;

            // Determine the firmware version to install
            if (path is null && version is null)
            {
                await UserNotification.ShowError(Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_find_firmware_file_to_use_in_update, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);

                await Hide().ConfigureAwait(false);
                return;
            }

            // Fill with modules that are selected
            ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate = message.ModulesToUpdate;

            // An empty module list is the re-flash PromptUpdateFirmware offers when every module
            // already has the version, so it covers every enabled module with firmware.
            if (modulesToUpdate.Count == 0)
            {
                // Each enabled module with firmware becomes a detection result paired with the
                // target version, which can be null when a file path is being installed.
                modulesToUpdate = [.. _firmwareInstaller.ModulesWithFirmware.Where(m => m.IsEnabled).Select(m => new FirmwareVersionDetectionResult(m, version))];
            }

            // Still empty when the installer has no enabled modules with firmware, so there is
            // nothing to flash.
            if (modulesToUpdate.Count == 0)
            {
                await UserNotification.ShowError(Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_determine_modules_to_update, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);
                await Hide().ConfigureAwait(false);
                return;
            }

            // Doing the clear and the add in one Edit produces a single change set for the bound
            // list, and the clear drops modules left from an earlier appearance.
            _modulesSource.Edit(s =>
            {
                s.Clear();
                s.AddOrUpdate(modulesToUpdate.Select(r => new UpdatingModuleFirmwareViewModel(r.Module, _loggerFactory.CreateLogger<UpdatingModuleFirmwareViewModel>())));
            });

            // Start the update in the background
            Task.Run(async () =>
            {
                // Runs on the thread pool and is not awaited, so OnAppeared returns while the
                // install continues; progress and completion arrive through OnFirmwareUpdating. A
                // non-empty path takes precedence over a version.
                try
                {
                    // Start the update
                    if (!string.IsNullOrEmpty(message.FirmwarePath))
                    {
                        // The installer receives only the modules, taken from the detection
                        // results in their list order.
                        await _firmwareInstaller.Install(message.FirmwarePath, [.. modulesToUpdate.Select(m => m.Module)]).ConfigureAwait(false);
                    }
                    else if (message.FirmwareVersion is not null)
                    {
                        await _firmwareInstaller.Install(message.FirmwareVersion, [.. modulesToUpdate.Select(m => m.Module)]).ConfigureAwait(false);
                    }
                    else
                    {
                        throw new InvalidOperationException("The firmware update could not determine how to proceed");
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled install is reported with a toast rather than a dialog before the
                    // screen closes.
                    await ToastNotification.ShowWarning(Resource.Firmware_installation_cancelled).ConfigureAwait(false);
                    await Hide().ConfigureAwait(false);
                    return;
                }
                catch (FileNotFoundException)
                {
                    await UserNotification.ShowError(Resource.FirmwareNotFoundErrorMessage, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);
                    await Hide().ConfigureAwait(false);
                    return;
                }
                catch (IncompatibleFirmwareException)
                {
                    await UserNotification.ShowError(Resource.IncompatibleFirmwareErrorMessage, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);
                    await Hide().ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and its message is appended to the generic
                    // error text on a new line.
                    Logger.LogWarning(ex);
                    await UserNotification.ShowError(Resource.FailedFirmwareInstallErrorMessage + Environment.NewLine + ex.Message, Resource.FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update).ConfigureAwait(false);
                    await Hide().ConfigureAwait(false);
                    return;
                }
            }).SafeFireAndForget();
        }

        /// <summary>
        /// Unsubscribing stops the installer's event from reaching this view model after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_firmwareInstaller is not null)
            {
                _firmwareInstaller.FirmwareUpdating -= OnFirmwareUpdating;
            }

            base.Dispose(disposing);
        }

        private Task Hide()
        {
            // Hides the screen through the message that opened it.
            return Message.TryHide();
        }

        /// <summary>
        /// Raised by the installer while it installs. An event carrying an error closes the screen
        /// and, if the parent device is enabled, disables it through e.HandleAsync without touching
        /// progress.
        /// </summary>
        private async void OnFirmwareUpdating(object? sender, FirmwareUpdatingEventArgs e)
        {
            if (e.Error is not null)
            {
                Logger.LogError(e.Error, "An error occurred during the firmware update operation");
                await Hide().ConfigureAwait(false);

                if (_firmwareInstaller?.ParentDevice.IsEnabled == true)
                {
                    await e.HandleAsync(async () => await _firmwareInstaller!.ParentDevice.Disable().ConfigureAwait(false)).ConfigureAwait(false);
                }

                return;
            }

            // Sums each module's progress, which becomes an average below.
            double progress = 0;
            foreach (KeyValuePair<IDeviceModule, FirmwareUpdateProgress> kvp in e.ModuleProgress)
            {
                progress += kvp.Value.Progress;

                // Looks up the view model by module, the cache key.
                Optional<UpdatingModuleFirmwareViewModel> viewModel = _modulesSource.Lookup(kvp.Key);
                UpdatingModuleFirmwareViewModel? moduleViewModel = viewModel.HasValue
                    ? viewModel.Value
                    : null;
                if (moduleViewModel is not null)
                {
                    moduleViewModel.Update(kvp.Value);
                }
                else
                {
                    Logger.LogWarning("Found a module being updated that wasn't specified as a module that should have been being updated.");

                    // A module the event reports but the list does not hold is added, so its
                    // progress is still shown.
                    moduleViewModel = new UpdatingModuleFirmwareViewModel(kvp.Key, _loggerFactory.CreateLogger<UpdatingModuleFirmwareViewModel>());
                    _modulesSource.AddOrUpdate(moduleViewModel);

                    moduleViewModel.Update(kvp.Value);
                }
            }

            // Averages over the modules in the event: two modules at 40 and 80 sum to 120 and give
            // FromPercentage(60); a sum of zero gives Indeterminate, since no module has reported
            // progress yet.
            Progress = progress > 0 ? Progress.FromPercentage(progress / e.ModuleProgress.Count) : Progress.Indeterminate;
            OverallStatus = e.OverallStatus;

            // Done?
            if (OverallStatus == FirmwareUpdateStatus.Finished)
            {
                // If something went wrong, let the user know
                if (_firmwareInstaller is not null)
                {
                    // Unsubscribing here stops later events from reaching this handler after
                    // completion.
                    _firmwareInstaller.FirmwareUpdating -= OnFirmwareUpdating;

                    // Sent through the weak-reference messenger with the "DisconnectDevice" text,
                    // so whatever receives it can disconnect the parent device.
                    WeakReferenceMessenger.Default.Send(new NotificationMessage<IDevice>(this, _firmwareInstaller.ParentDevice, "DisconnectDevice"));
                }

                // The completion text is the same in both branches; only the severity changes when
                // any module view model reports an error.
                if (Modules.Any(module => module.HasError))
                {
                    await UserNotification.ShowWarning(Resource.FirmwareUpdatingViewModel_OnFirmwareUpdating_Firmware_update_complete, Resource.FirmwareUpdatingViewModel_OnFirmwareUpdating_Update_Complete).ConfigureAwait(false);
                }
                else
                {
                    await UserNotification.ShowSuccess(Resource.FirmwareUpdatingViewModel_OnFirmwareUpdating_Firmware_update_complete, Resource.FirmwareUpdatingViewModel_OnFirmwareUpdating_Update_Complete).ConfigureAwait(false);
                }

                // The screen hides only after the completion notification's task finishes.
                await Hide().ConfigureAwait(false);
            }
        }
    }
}
