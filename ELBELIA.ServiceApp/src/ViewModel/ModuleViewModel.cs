/*
 * Lets a user edit a module's address and serial, refresh them from the device, and update its
 * firmware through IModuleInterface. Every input view model added through RegisterSettingViewModel
 * counts towards HasChanges and IsInvalid, and those two plus IsBusy decide whether the save and
 * refresh commands can run. Device work goes through PerformIo, which uses the IsBusy flag under
 * _lock so only one operation runs at a time, and which logs any failure and posts it as a user
 * error. Saving writes the changed values and then does a full Refresh to read the device back.
 * Firmware updates drive Progress and BusyStatus through the module's progress event.
 */
using ELBELIA.Alta;

using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELBELIA.ServiceApp.ViewModel
{
    /// <inheritdoc cref="IPageViewModel{ModuleMessage, ModulePage}"/>
    [Injectable(InjectAs.Transient)]
    public partial class ModuleViewModel : ScreenViewModel<ModuleMessage>
    {
        #region Private Fields

        /// <summary>
        /// Fixed once in the constructor from the display name at that moment: CCI and VCG modules
        /// get false and every other name gets true.
        /// </summary>
        private readonly bool _firmwareUpdateSupported;
        /// <summary>
        /// Held only while IsBusy is checked and set, so two callers cannot both claim the busy
        /// flag; it is released before any awaiting.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Every input registered through RegisterSettingViewModel, used to compute HasChanges and
        /// IsInvalid and reset by OnLoad and by Discard.
        /// </summary>
        private readonly List<IInputViewModel> _settingViewModels;

        [ObservableProperty]
        private string? _busyStatus;

        [ObservableProperty]
        private bool _firmwareUpdateInProgress;

        /// <summary>
        /// A change also raises a change for CanUpdateFirmware, because that property reads IsBusy.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanUpdateFirmware))]
        private bool _isBusy;

        [ObservableProperty]
        private Progress _progress = Progress.None;
        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Constructs a new instance of <see cref="ModuleViewModel"/>.<br/>
        /// </summary>
        public ModuleViewModel(IModuleInterface moduleInterface,
                               ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _settingViewModels = new List<IInputViewModel>();

            // Module must be set before the address range below reads Module.Address. The switch
            // masks the address with 0xF0. Under AnalogDSP the allowed values are AnalogDSP and
            // AnalogDSP+8 with step 8. Under Actuator1 they are Actuator1 to Actuator1+2 with step
            // 1. Any other module is held at its current address.
            Module = moduleInterface;

            // Set-up address change
            AddressInputViewModel = RegisterSettingViewModel(new NumericInputViewModel(nameof(Module.Address), Module.Address));

            (AddressInputViewModel.MinValue, AddressInputViewModel.MaxValue, AddressInputViewModel.Step) = (Module.Address & 0xF0) switch
            {
                (int)Modules.AnalogDSP => ((int)Modules.AnalogDSP, (int)Modules.AnalogDSP + 8, 8),
                (int)Modules.Actuator1 => ((int)Modules.Actuator1, (int)Modules.Actuator1 + 2, 1),
                _ => (Module.Address, Module.Address, 1)
            };

            // The validator marks a null, empty or whitespace-only serial as invalid.
            SerialInputViewModel = RegisterSettingViewModel(new TextInputViewModel(nameof(Module.Serial), Module.Serial, s => !string.IsNullOrWhiteSpace(s)));

            // DisplayName reads Address from AddressInputViewModel, so this has to come after that
            // view model is created.
            _firmwareUpdateSupported = DisplayName switch
            {
                "CCI" => false,
                "VCG" => false,
                _ => true
            };

            // Upload progress from the module is shown through Progress and BusyStatus while
            // UpdateFirmware runs.
            Module.FirmwareUpdateProgressChanged += HandleFirmwareUpdateProgress;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// IO physical address
        /// </summary>
        public byte Address
        {
            // Reads the edited value, which may not be saved yet; the allowed range keeps it
            // within module address values.
            get => (byte)AddressInputViewModel.Value;
            set => AddressInputViewModel.Value = value;
        }

        public bool AddressConflict
        {
            get;
            set;
        }

        /// <summary>
        /// View model for <see cref="Address"/>.
        /// </summary>
        public NumericInputViewModel AddressInputViewModel
        {
            get;
        }

        public bool CanUpdateFirmware
        {
            // False whenever any PerformIo operation is running, including a refresh or a save.
            get => _firmwareUpdateSupported && !IsBusy;
        }

        public string DisplayName
        {
            // Worked out from the edited address, so the name follows unsaved edits; Save raises
            // its change notification after writing the address.
            get => GetDisplayName(Address);
        }

        public Version? FirmwareVersion
        {
            get => Module.FirmwareVersion;
            set => Module.FirmwareVersion = value;
        }

        /// <inheritdoc cref="ISavedCollection.HasChanges" />
        public virtual bool HasChanges => _settingViewModels.Any(s => s.HasChanges);

        public bool InBootLoader
        {
            get => Module.InBootLoader;
            set => Module.InBootLoader = value;
        }

        /// <inheritdoc cref="IValidatedCollection.IsInvalid" />
        public virtual bool IsInvalid => _settingViewModels.Any(s => s.IsInvalid);

        public IModuleInterface Module
        {
            get;
        }

        /// <inheritdoc cref="INodeInfo.Serial" />
        public string Serial
        {
            get => SerialInputViewModel.Value;
            // Goes through UpdateSaved rather than Value, unlike Address; Refresh uses this setter
            // to store the serial read from the device.
            set => SerialInputViewModel.UpdateSaved(value);
        }

        /// <summary>
        /// View model for <see cref="Serial"/>.
        /// </summary>
        public TextInputViewModel SerialInputViewModel
        {
            get;
        }

        #endregion Public Properties

        #region Public Methods

        public async Task ExecuteRefresh(bool full)
        {
            // PerformIo has already reported any failure, so its result is dropped here.
            _ = await PerformIo("Failed to refresh module info.", () => Refresh(full)).ConfigureAwait(continueOnCapturedContext: false);

            InvalidateCommands();
        }

        public async Task UpdateFirmware(string file)
        {
            _ = await PerformIo("Failed to update firmware.", async () =>
            {
                try
                {
                    // Both flags are cleared in the finally block, so a failed upload does not
                    // leave the view showing progress; the exception still reaches PerformIo and
                    // is reported there.
                    FirmwareUpdateInProgress = true;

                    Progress = Progress.Indeterminate;

                    await Module.UpdateFirmwareVersion(file).ConfigureAwait(false);

                    // Progress is set back to indeterminate after the upload, because the last
                    // progress event may have left a partial ratio.
                    Progress = Progress.Indeterminate;
                    BusyStatus = "Resetting";

                    // Gives the module five seconds to reset before it is queried again.
                    await Task.Delay(5000).ConfigureAwait(continueOnCapturedContext: false);

                    // The System module is not read back after an update.
                    if (Module.Address != (int)Modules.System)
                    {
                        await Refresh(full: true).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                finally
                {
                    FirmwareUpdateInProgress = false;
                    Progress = Progress.None;
                }
            }).ConfigureAwait(continueOnCapturedContext: false);
            InvalidateCommands();
        }

        public override bool CanNavigateBack()
        {
            return true;
        }
        #endregion Public Methods

        #region Protected Methods

        protected void InvalidateCommands()
        {
            SaveCommand.InvalidateCanExecute();
            RefreshCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Returns true only when the action finished. It returns false when another operation held
        /// IsBusy, and also when the action threw, in which case the error is logged and shown to
        /// the user.
        /// </summary>
        protected async Task<bool> PerformIo(string failMessage, Func<Task> action)
        {
            bool acquired = false;
            try
            {
                lock (_lock)
                {
                    if (IsBusy)
                    {
                        // A call that comes in while busy is dropped without running, for example
                        // a refresh started during a firmware update.
                        return false;
                    }

                    IsBusy = true;
                    acquired = true;
                }
                // Awaited outside the lock, because C# does not allow await inside a lock block.
                await action();
                return true;
            }
            catch (Exception ex)
            {
                ReportError(failMessage, ex);
                return false;
            }
            finally
            {
                // IsBusy is reset only by the caller that set it, so a rejected second caller
                // leaves the flag of the operation still running.
                if (acquired)
                {
                    IsBusy = false;
                }
                InvalidateCommands();
            }
        }

        /// <summary>Refresh all settings.</summary>
        /// <param name="full">
        /// If <see langword="true" />, refresh firmware version and serial unconditionally.<br/>
        /// Otherwise, only refresh values that are missing or stale.
        /// </param>
        protected virtual async Task Refresh(bool full)
        {
            // Reads the firmware version whenever a full refresh is asked for, the module is in
            // the boot loader, or no version is known yet.
            if (full || InBootLoader || FirmwareVersion == default)
            {
                await Module.RefreshFirmwareVersion();
                OnPropertyChanged(nameof(FirmwareVersion));
                OnPropertyChanged(nameof(InBootLoader));
            }

            if (full || string.IsNullOrWhiteSpace(Serial))
            {
                // The serial is not requested while the module is in the boot loader.
                if (!InBootLoader)
                {
                    await Task.Delay(50);   // needed to ensure frame does not conflict with previous
                    Serial = await Module.RefreshSerial();
                }
            }
        }

        protected T RegisterSettingViewModel<T>(T viewModel) where T : IInputViewModel
        {
            _settingViewModels.Add(viewModel);
            // A change in any registered input's state re-evaluates both commands.
            viewModel.HasChangesChanged += SettingHasChangesChanged;
            viewModel.IsInvalidChanged += SettingIsInvalidChanged;
            return viewModel;
        }

        protected void ReportError(string message, Exception ex)
        {
            Logger.LogError(ex, message);
            // DisplayName names the module that the error message refers to.
            UserNotificationPost.SendError($"{message} Error: {ex.Message}", DisplayName);
        }

        /// <summary>
        /// Writes the address before the serial, so if SetNodeId throws, the serial write does not
        /// happen and both stay marked as changed.
        /// </summary>
        protected virtual async Task Save()
        {
            if (AddressInputViewModel.HasChanges)
            {
                await Module.SetNodeId(Address);
                AddressInputViewModel.UpdateSaved();
                OnPropertyChanged(nameof(Address));
                OnPropertyChanged(nameof(DisplayName));
            }

            if (SerialInputViewModel.HasChanges)
            {
                await Module.SetSerial(Serial);
                SerialInputViewModel.UpdateSaved();
                OnPropertyChanged(nameof(Serial));
            }

            InvalidateCommands();
        }
        #endregion Protected Methods

        #region Private Methods
        private bool CanRefresh()
        {
            return !IsBusy;
        }

        private bool CanSave()
        {
            // Saving needs at least one changed input, no invalid input and no running operation.
            return HasChanges && !IsInvalid && !IsBusy;
        }

        private static string GetDisplayName(byte address)
        {
            // Exact matches are tried before the range checks. For example, Actuator1 + 4 does not
            // match exactly, so if IsActuatorModule accepts it the name is "Actuator 5". An
            // address that matches nothing is shown as two hex digits.
            return address switch
            {
                (int)Modules.System => "CAN Converter",
                (int)Modules.Console => "Console",
                (int)Modules.VCG or (int)Modules.VCG_ANS => "VCG",
                (int)Modules.CCI or (int)Modules.CCI_ANS => "CCI",
                (int)Modules.BDS => "BDS",
                (int)Modules.AnalogDSP => "Analog/DSP",
                (int)Modules.DSP => "DSP (Secondary)",
                (int)Modules.Actuator1 => "Actuator 1",
                (int)Modules.Actuator2 => "Actuator 2",
                _ when ModuleAddresses.IsActuatorModule(address) => $"Actuator {(address - (int)Modules.Actuator1) + 1}",
                _ when ModuleAddresses.IsAnalogModule(address) => $"Analog {(address - (int)Modules.AnalogDSP) + 1}",
                _ when ModuleAddresses.IsConsoleModule(address) => $"Unknown Console {(address - (int)Modules.Console) + 1}",
                _ when ModuleAddresses.IsBDSModule(address) => $"BDS {(address - (int)Modules.BDS) + 1}",
                _ => $"Unknown Node ID: {address:X2}",
            };
        }

        private void HandleFirmwareUpdateProgress(object? sender, VcgFirmwareUpdateProgressEventArgs args)
        {
            // A frame count of zero shows indeterminate progress; otherwise, for example, frame 50
            // of 200 gives FromRatio(50, 200).
            Progress = args.OverallProgress.CurrentFrame > 0
                ? Progress.FromRatio(args.OverallProgress.CurrentFrame, args.OverallProgress.TotalFrames)
                : Progress.Indeterminate;
            BusyStatus = args.OverallProgress.Status.ToString();
        }

        partial void OnIsBusyChanged(bool value)
        {
            // Commands are re-evaluated each time the busy flag changes, both when it is set and
            // when it is cleared.
            InvalidateCommands();
        }

        /// <summary>
        /// The toolkit generates SaveCommand from this method. Exceptions that escape ExecuteSave
        /// are logged and shown as a toast.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task OnSave()
        {
            try
            {
                await ExecuteSave();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save");

                await ToastNotification.ShowError($"Saving failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Generates RefreshCommand. This overload takes no arguments and does a partial refresh,
        /// unlike the protected Refresh(bool).
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRefresh))]
        private async Task Refresh()
        {
            try
            {
                await ExecuteRefresh(full: false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to refresh module info");

                await ToastNotification.ShowError($"Refresh failed: {ex.Message}");
            }
        }

        private void SettingHasChangesChanged(object? sender, ValueChangedEventArgs<bool> e)
        {
            InvalidateCommands();
        }

        private void SettingIsInvalidChanged(object? sender, ValueChangedEventArgs<bool> e)
        {
            InvalidateCommands();
        }

        public async Task ExecuteSave()
        {
            // Saving and the full refresh after it run as one busy operation, so no other IO can
            // start between them.
            var saved = await PerformIo("Failed to save module info.", async () =>
            {
                await Save();
                await Refresh(full: true);
            });
            // This runs only when the save succeeded, so a failed address write stays unsaved.
            if (saved)
            {
                // Also runs when there was no address change, and then it only copies the value
                // that is already saved.
                AddressInputViewModel.SavedValue = AddressInputViewModel.Value;
            }

            InvalidateCommands();
        }

        public virtual Task OnLoad()
        {
            // Every registered input is reset when the page loads.
            _settingViewModels.ForEach(setting => setting.Reset());
            InvalidateCommands();

            return Task.CompletedTask;
        }

        public override async Task OnNavigateBack(BackNavigationArgs args)
        {
            // With no unsaved edits, base navigation is not called either.
            if (!HasChanges)
            {
                return;
            }

            // Cancel sets args.Handled so navigation stops, while Discard resets all inputs and
            // lets navigation go on.
            var notification = await BlockingUserNotification.ShowWarning(
                "Module has unsaved changes. Would you like to discard them?",
                "Discard Changes",
                new NotificationAction[]
                {
                    NotificationAction.ForAction(() => args.Handled = true, "Cancel", true),
                    NotificationAction.ForAction(() => _settingViewModels.ForEach(setting => setting.Reset()), "Discard", true)
                });

            // Waits for the user to pick an action before args.Handled is checked.
            await notification;

            if (args.Handled)
            {
                return;
            }

            await base.OnNavigateBack(args);
        }

        #endregion Private Methods
    }
}
