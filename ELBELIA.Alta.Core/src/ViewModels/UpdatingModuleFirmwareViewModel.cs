using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using ELBELIA.Alta.Properties;


namespace ELBELIA.Alta.ViewModels
{
    public partial class UpdatingModuleFirmwareViewModel : ViewModelBase
    {
        // This is the module whose firmware is being updated
        public IDeviceModule Module { get; }

        // The name of the module
        // This will appear in the list of modules
        public string Name => Module.ModuleName;

        /// <summary>
        /// Shown text for the last error reported by the module.
        /// </summary>
        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _hasError;

        /// <summary>
        /// Starts with no progress until the module's first update arrives.
        /// </summary>
        [ObservableProperty]
        private Progress _progress = Progress.None;

        [ObservableProperty]
        private FirmwareUpdateStatus _status;

        public UpdatingModuleFirmwareViewModel(IDeviceModule module, ILogger<UpdatingModuleFirmwareViewModel> logger) : base(logger)
        {
            Module = module;
        }

        // The module has a new progress update
        public void Update(FirmwareUpdateProgress update)
        {
            // Status is set in light of any update
            Status = update.Status;

            // Was there an error?
            if (update.Error != null)
            {
                // Logged with the module name so the failing module can be told apart from the
                // others.
                Logger.LogError(update.Error, Resource.UpdatingModuleFirmwareViewModel_Update_Update_firmware_error_on_module__0_, Name);

                // Display the error
                ErrorMessage = update.Error.Message;
                HasError = true;
                // Returning here leaves Progress at its last value. Only updates without an error
                // reach the progress bar, where a Progress of zero or less shows as indeterminate.
                return;
            }

            // Update the module progress bar
            Progress = update.Progress > 0
                ? Progress.FromPercentage(update.Progress)
                : Progress.Indeterminate;
        }

    }
}
