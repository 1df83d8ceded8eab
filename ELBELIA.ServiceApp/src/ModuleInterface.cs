using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using DotNext.Threading;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.ServiceApp.Commands;

namespace ELBELIA.ServiceApp
{
    /// <summary>
    ///     Implementation of the module interface.
    /// </summary>
    public class ModuleInterface : IModuleInterface, IVCGCommunication
    {
        private readonly ModuleCommandProcessor _commandProcessor;

        #region Constructors

        /// <summary>
        ///     Instantiates a ModuleInterface instance.
        /// </summary>
        /// <param name="address">The CAN address of the module.</param>
        /// <param name="portManager">The CAN Port Manager.</param>
        /// <param name="serialPortProvider">The named serial port provider.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="timerProvider">Provides timer instances.</param>
        public ModuleInterface(byte address, ICanPortManager portManager, INamedSerialPortProvider serialPortProvider,
            ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        {
            // The command processor is given this instance as its communication owner and is
            // created before the other members so it is ready when FirmwareCommands is activated
            // below.
            _commandProcessor = new ModuleCommandProcessor(this, portManager, timerProvider,
                loggerFactory.CreateLogger<ModuleCommandProcessor>());
            Logger = loggerFactory.CreateLogger(GetType());
            Address = address;
            CommandRegistry = new VCGCommandRegistry();
            PortManager = portManager;
            LegacyCommands = new LegacyServiceCommands(this, loggerFactory);
            VcgCommands = new VcgServiceCommands(this, serialPortProvider, loggerFactory);

            FirmwareCommands = new VCGFirmwareCommands(this, serialPortProvider, loggerFactory);
            // Progress is forwarded through this instance so subscribers only need to listen to
            // ModuleInterface.
            FirmwareCommands.ProgressChanged += HandleFirmwareUpdateProgress;
            // The firmware command set is activated once for the lifetime of this instance, not
            // once per update.
            _commandProcessor.ActivateCommand(FirmwareCommands);
        }
        #endregion Constructors

        #region Events

        /// <summary>
        ///     Fires when firmware update progress is changed.
        /// </summary>
        public event EventHandler<VcgFirmwareUpdateProgressEventArgs> FirmwareUpdateProgressChanged;

        /// <summary>
        ///     Fires when the module address is changed.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<byte>> AddressChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Enumerates the commands available for use by the module.
        /// </summary>
        public IServiceCommands Commands => UseVcg ? VcgCommands : LegacyCommands;
        
        /// <summary>
        /// Command used to update firmware.  
        /// </summary>
        public VCGFirmwareCommands FirmwareCommands { get; }

        /// <summary>
        /// Gets the command set used when communicating using the old CAN communication protocol.
        /// </summary>
        public LegacyServiceCommands LegacyCommands { get; }

        /// <summary>
        /// Gets the CAN port manager.
        /// </summary>
        public ICanPortManager PortManager { get; }

        /// <summary>
        /// Gets a value indicating whether to use VCG (serial) communication.
        /// </summary>
        public bool UseVcg => FirmwareVersion?.Major >= 7;

        /// <summary>
        /// Gets the command set used when communicating using VCG serial protocol.
        /// </summary>
        public VcgServiceCommands VcgCommands { get; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// Gets the raw serial number of the module.
        /// </summary>
        internal string RawSerial => Commands.SerialNumber.RawSerial;

        /// <summary>
        /// Gets or sets the CAN address of the module.
        /// </summary>
        public byte Address { get; set; }

        /// <summary>
        /// Gets or sets the firmware version of the module.
        /// </summary>
        public Version FirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the module is in its bootloader.
        /// </summary>
        public bool InBootLoader { get; set; }

        /// <summary>
        /// Gets the serial number of the module.
        /// </summary>
        public string Serial => Commands.SerialNumber.Serial;

        /// <summary>
        /// Gets the VCG command registry.
        /// </summary>
        public IVCGCommandRegistry CommandRegistry { get; }

        /// <summary>
        /// Gets the VCG command processor.
        /// </summary>
        public IVCGCommandProcessor CommandProcessor => _commandProcessor;

        #endregion

        #region Functions

        /// <summary>
        /// Reads the firmware version from the module.
        /// </summary>
        /// <returns>The firmware version.</returns>
        public async Task<Version> RefreshFirmwareVersion()
        {
            // The version is stored only after the read succeeds. Because UseVcg is derived from
            // FirmwareVersion, this assignment can switch Commands between the legacy CAN set and
            // the VCG set for all later calls.
            await PerformIo(() => Commands.FirmwareVersion.RetrieveVersion()).ConfigureAwait(false);
            // If the read throws, FirmwareVersion keeps its previous value and the command set
            // stays as it was.
            FirmwareVersion = Commands.FirmwareVersion.Version;
            return FirmwareVersion;
        }

        /// <summary>
        /// Reads the serial number from the module.
        /// </summary>
        /// <returns>The serial number.</returns>
        public async Task<string> RefreshSerial()
        {
            await PerformIo(() => Commands.SerialNumber.RetrieveSerial()).ConfigureAwait(false);
            return Serial;
        }

        /// <summary>
        /// Updates the module firmware from the given file.
        /// </summary>
        /// <param name="firmwarePath">The path of the firmware file.</param>
        public Task UpdateFirmwareVersion(string firmwarePath)
        {
            // The file is loaded before the processor is enabled, so an unreadable file fails
            // without touching the bus.
            var firmware = VCGFirmware.FromFile(firmwarePath);
            return PerformIo(async () =>
            {
                Logger.LogInformation("Updating firmware on module {0:X2} to {1}.", Address, firmwarePath);
                // A single module is updated, so the update list holds one entry that pairs this
                // module's address with the firmware.
                var updates = new List<(byte, IFirmware)> { (Address, firmware) };
                // A full update may take many minutes, so it gets a 20 minute limit; past that the
                // awaited task fails and PerformIo still disables the processor.
                await FirmwareCommands.Update(updates).WithTimeout(TimeSpan.FromMinutes(20)).ConfigureAwait(false);
                Logger.LogInformation("Firmware update complete.");
                // After the update there is a one second pause before the processor is disabled
                // and the call completes.
                await Task.Delay(1000).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Sets the node id (CAN address) of the module.
        /// </summary>
        /// <param name="id">The new node id.</param>
        public async Task SetNodeId(byte id)
        {
            // The old address is captured first so the event can report both the new and the
            // previous value.
            var oldAddress = Address;
            await PerformIo(() => Commands.NodeId.SetNodeId(id)).ConfigureAwait(false);
            // Address and the AddressChanged event are updated only after the module accepts the
            // new node id. If the write fails, the exception skips this and the stored address
            // stays unchanged.
            Address = id;
            AddressChanged?.Invoke(this, new ValueChangedEventArgs<byte>(Address, oldAddress));
        }

        /// <summary>
        /// Writes the serial number to the module.
        /// </summary>
        /// <param name="serial">The serial number.</param>
        public Task SetSerial(string serial)
        {
            return PerformIo(() => Commands.SerialNumber.SetSerial(serial));
        }

        /// <summary>
        /// Notifies that a warning has occurred.
        /// </summary>
        /// <param name="e">The warning event details.</param>
        public void NotifyWarningOccurred(WarningEventArgs e)
        {
            Logger.LogWarning("Device warning occurred: {0}", e.Message);
            ToastNotificationPost.SendWarning($"Device warning occurred: {e.Message}", $"Device Warning: {e.Caption}");
        }

        /// <summary>
        /// Notifies that an error has occurred.
        /// </summary>
        /// <param name="e">The error event details.</param>
        public void NotifyErrorOccurred(ErrorEventArgs e)
        {
            // Device errors are logged at warning level and shown with a warning notification, the
            // same as device warnings. Only the message text and caption differ.
            Logger.LogWarning("Device error occurred: {0}", e.Message);
            ToastNotificationPost.SendWarning($"Device error occurred: {e.Message}", $"Device error: {e.Caption}");
        }

        /// <summary>
        /// Commands the module to enter its bootloader.
        /// </summary>
        public Task EnterBootLoader()
        {
            // The frame carries a data byte of 1 and targets this module's current Address, which
            // is read once here, so a later address change does not affect a call already in
            // progress.
            var canData = new CanData(3, 255, 0, Address, new byte[] { 1 });
            return PerformIo(async () =>
            {
                await CommandProcessor.CanPort.Write(canData).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Processes a received CAN error.
        /// </summary>
        /// <param name="canErrorReceivedEventArgs">The CAN error details.</param>
        public void ProcessCanError(CanErrorReceivedEventArgs canErrorReceivedEventArgs)
        {
            Logger.LogInformation("Can error received: {0}.", canErrorReceivedEventArgs.Error);
        }

        /// <summary>
        /// Enables the command processor, performs the action and disables the processor again.
        /// </summary>
        /// <param name="action">The IO action to perform.</param>
        protected async Task PerformIo(Func<Task> action)
        {
            // The outer finally runs even when the processor fails to enable or the action throws,
            // so the processor is never left enabled after an IO call. The IsEnabled check skips
            // Disable when EnableAsync itself failed.
            try
            {
                try
                {
                    await _commandProcessor.EnableAsync().ConfigureAwait(false);
                    await action().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The exception is logged here and then rethrown unchanged, so callers still
                    // see the original failure and must handle it themselves.
                    Logger.LogError(ex, "Error during IO.");
                    throw;
                }
            }
            finally
            {
                if (_commandProcessor.IsEnabled)
                {
                    await _commandProcessor.Disable().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The sender is replaced with this instance, so handlers see the module rather than the
        /// firmware command set.
        /// </summary>
        private void HandleFirmwareUpdateProgress(object sender, VcgFirmwareUpdateProgressEventArgs e)
        {
            FirmwareUpdateProgressChanged?.Invoke(this, e);
        }

        #endregion
    }
}
