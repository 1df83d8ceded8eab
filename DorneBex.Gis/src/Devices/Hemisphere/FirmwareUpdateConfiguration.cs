/*
 * Builds a settings page for a Hemisphere receiver's Bluetooth firmware. It shows the installed
 * and available versions and offers buttons to update to the latest version, update from a picked
 * file or run a troubleshooter, plus a progress parameter. Refresh must run first: it stores the
 * receiver, creates a GeodeBluetoothFirmwareManager, loads the installed version, looks for
 * updates and sets which parameters are visible from the connected port. Both update buttons go
 * through UpdateFirmware, which turns the manager's transfer events into progress status text and
 * drops the manager after every attempt. The optional delegates given through the setters decide
 * whether the file and troubleshoot buttons can appear.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Geode;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Represents the firmware update configuration for Hemisphere receivers.
/// </summary>
public class FirmwareUpdateConfiguration : ReceiverConfiguration, IFirmwareUpdateConfiguration
{
    /// <summary>
    /// Kept so each new firmware manager gets its own loggers, since a manager is rebuilt after
    /// every install attempt.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly DisplayTextConfigurationParameter _availableVersionParameter;
    private readonly DisplayTextConfigurationParameter _connectViaUsbParameter;
    private readonly DisplayTextConfigurationParameter _currentVersionParameter;
    private readonly ProgressConfigurationParameter _firmwareUpdateProgress;
    private readonly ButtonConfigurationParameter _troubleshootButtonParameter;
    private readonly ButtonConfigurationParameter _updateFirmwareButtonParameter;
    private readonly ButtonConfigurationParameter _updateFirmwareFromFileButtonParameter;
    /// <summary>
    /// Created lazily by GetOrCreateFirmwareManager and set back to null by DisposeFirmwareManager;
    /// while set, its three transfer events are hooked to this class.
    /// </summary>
    private GeodeBluetoothFirmwareManager? _firmwareManager;
    /// <summary>
    /// Only read when a manager is created, so a retriever set later takes effect for the next
    /// manager built.
    /// </summary>
    private IGeodeHardwareInfoRetriever? _geodeInfoRetriever;
    /// <summary>
    /// When null, InnerRefresh hides the from-file button; the button action dereferences it
    /// without a check, relying on that hiding.
    /// </summary>
    private Func<Task<GeodeBluetoothFirmware?>>? _pickFirmwareDelegate;
    /// <summary>
    /// Set only by InnerRefresh and used with the null-forgiving operator elsewhere, so Refresh
    /// must run before any update.
    /// </summary>
    private HemisphereReceiver? _receiver;
    private Func<Task>? _troubleshootDelegate;
    private readonly ILogger<FirmwareUpdateConfiguration> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FirmwareUpdateConfiguration"/> class.
    /// </summary>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory"/> service to get loggers.</param>
    public FirmwareUpdateConfiguration(ILoggerFactory loggerFactory)
        : base(11)
    {
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<FirmwareUpdateConfiguration>();

        DisplayName = Resources.FirmwareUpdate_BluetoothFirmware;
        Description = Resources.FirmwareUpdate_Description;

        _currentVersionParameter = new DisplayTextConfigurationParameter(Resources.FirmwareUpdate_CurrentVersion);
        _availableVersionParameter = new DisplayTextConfigurationParameter(Resources.FirmwareUpdate_Update);

        // The confirm dialog offers two actions: update to the latest version, or cancel, which
        // completes without doing anything.
        _updateFirmwareButtonParameter = new ButtonConfigurationParameter(
            Resources.FirmwareUpdate_UpdateFirmware,
            ButtonConfigurationParameter.New(async _ =>
            {
                await UpdateFirmwareToLatestAsync();
            }, Resources.FirmwareUpdate_UpdateFirmwareAction),
            ButtonConfigurationParameter.New(_ => Task.CompletedTask, Resources.Cancel))
        {
            ConfirmMessageCaption = Resources.FirmwareUpdate_UpdateFirmware,
            ConfirmMessageText = Resources.FirmwareUpdate_ConfirmMessage
        };

        var updateFirmwareFromFileButtonAction = ButtonConfigurationParameter.New(async _ =>
        {
            var firmware = await _pickFirmwareDelegate!();
            // A null result from the picker means no file was chosen, so no update runs and no
            // progress events are raised.
            if (firmware != null)
            {
                await UpdateFirmware(firmware);
            }
        }, Resources.FirmwareUpdate_FromFile);

        _updateFirmwareFromFileButtonParameter = new ButtonConfigurationParameter(
            Resources.FirmwareUpdate_FromFile,
            updateFirmwareFromFileButtonAction);

        // The label is empty; the visible text is carried in DisplayText.
        _connectViaUsbParameter = new DisplayTextConfigurationParameter(string.Empty)
        {
            DisplayText = Resources.FirmwareUpdate_ConnectViaUsb,
        };

        _troubleshootButtonParameter = new ButtonConfigurationParameter(
            Resources.FirmwareUpdate_Troubleshoot,
            ButtonConfigurationParameter.New(async receiver =>
            {
                // Without a troubleshoot delegate the button does nothing; Refresh also shows it
                // only when a delegate is set.
                if (_troubleshootDelegate != null)
                {
                    await _troubleshootDelegate();
                }
            }, Resources.FirmwareUpdate_Troubleshoot));

        _firmwareUpdateProgress = new ProgressConfigurationParameter();

        Parameters.Add(_currentVersionParameter);
        Parameters.Add(_availableVersionParameter);
        Parameters.Add(_updateFirmwareButtonParameter);
        Parameters.Add(_updateFirmwareFromFileButtonParameter);
        Parameters.Add(_connectViaUsbParameter);
        Parameters.Add(_troubleshootButtonParameter);
        Parameters.Add(_firmwareUpdateProgress);

        // Called last because it touches the parameters created above; the page starts with a
        // getting-version placeholder and the other text and button parameters hidden.
        ResetParameters();
    }

    /// <summary>
    /// Unhooks the three handlers so the dropped manager can no longer write progress, then clears
    /// the field so the next call builds a new manager.
    /// </summary>
    private void DisposeFirmwareManager()
    {
        if (_firmwareManager != null)
        {
            _firmwareManager.FirmwareTransferStarted -= OnFirmwareTransferStarted;
            _firmwareManager.FirmwareTransferProgressChanged -= OnFirmwareTransferProgressChanged;
            _firmwareManager.FirmwareTransferComplete -= OnFirmwareTransferComplete;
            _firmwareManager = null;
        }
    }

    /// <summary>
    /// The manager is shared by Refresh and both update actions until it is dropped; it captures
    /// the current receiver and info retriever at creation.
    /// </summary>
    private GeodeBluetoothFirmwareManager GetOrCreateFirmwareManager()
    {
        if (_firmwareManager == null)
        {
            _firmwareManager = new GeodeBluetoothFirmwareManager(_receiver!, _loggerFactory, _geodeInfoRetriever);
            _firmwareManager.FirmwareTransferStarted += OnFirmwareTransferStarted;
            _firmwareManager.FirmwareTransferProgressChanged += OnFirmwareTransferProgressChanged;
            _firmwareManager.FirmwareTransferComplete += OnFirmwareTransferComplete;
        }
        return _firmwareManager;
    }

    private async Task InnerRefresh(IGnssReceiver receiver)
    {
        // A receiver that is not a HemisphereReceiver throws here; Refresh catches it and shows
        // the version error.
        _receiver = (HemisphereReceiver)receiver;

        var firmwareManager = GetOrCreateFirmwareManager();
        await firmwareManager.LoadAsync();

        if (firmwareManager.InstalledFirmware == null)
        {
            throw new InvalidOperationException(Resources.FirmwareUpdate_VersionError);
        }

        _logger.LogInformation($"Detected installed Bluetooth firmware version {firmwareManager.InstalledFirmware.Version}");

        _currentVersionParameter.DisplayText = firmwareManager.InstalledFirmware.Version.ToString(3);
        _currentVersionParameter.TriggerDisplayTextUpdated();
        _availableVersionParameter.IsVisible = true;
        bool updateAvailable;
        // The online check runs only when this manager has no latest version yet; because the
        // manager is rebuilt after each install, the refresh after an install checks again.
        if (firmwareManager.LatestFirmware == null)
        {
            await firmwareManager.CheckForUpdatesAsync();
        }

        // Only a strictly newer version counts: installed 2.1.0 with latest 2.1.0 gives no update,
        // and a null latest version also gives no update.
        updateAvailable = firmwareManager.LatestFirmware != null &&
                          firmwareManager.LatestFirmware.Version > firmwareManager.InstalledFirmware.Version;
        if (updateAvailable)
        {
            _availableVersionParameter.DisplayText = string.Format(Resources.FirmwareUpdate_AvailableFormat, firmwareManager.LatestFirmware!.Version.ToString(3));
            _logger.LogInformation($"Bluetooth firmware update available: {firmwareManager.InstalledFirmware.Version} -> {firmwareManager.LatestFirmware.Version}");
        }
        else
        {
            _availableVersionParameter.DisplayText = Resources.FirmwareUpdate_NoUpdate;
            _logger.LogInformation($"No bluetooth firmware update available: {firmwareManager.InstalledFirmware.Version} -> {firmwareManager.LatestFirmware?.Version}");
        }
        _availableVersionParameter.TriggerDisplayTextUpdated();

        // Update buttons are offered only on Port.PORTU; on any other port the connect-via-USB
        // text is shown and both update buttons are hidden.
        if (_receiver.ConnectedPort == Port.PORTU)
        {
            _connectViaUsbParameter.IsVisible = false;
            _updateFirmwareButtonParameter.IsVisible = updateAvailable;
            _updateFirmwareFromFileButtonParameter.IsVisible = _pickFirmwareDelegate != null;
        }
        else
        {
            _connectViaUsbParameter.IsVisible = true;
            _updateFirmwareButtonParameter.IsVisible = false;
            _updateFirmwareFromFileButtonParameter.IsVisible = false;
        }
    }

    private void OnFirmwareTransferComplete(object? sender, EventArgs args)
    {
        // Only the transfer has ended here; the complete status is set in UpdateFirmware once
        // UpdateFirmwareAsync returns.
        _firmwareUpdateProgress.Status = Resources.FirmwareUpdate_Configuring;
    }

    private void OnFirmwareTransferProgressChanged(object? sender, Core.ProgressEventArgs args)
    {
        // The percent is rounded to a whole number, e.g. 42.7 shows as "43"; the newline is passed
        // for the format resource to place.
        _firmwareUpdateProgress.Status = string.Format(Resources.FirmwareUpdate_InstallingProgressFormat, $"{args.ProgressPercent:0}", Environment.NewLine);
        _firmwareUpdateProgress.RaiseProgressChanged(args);
    }

    private void OnFirmwareTransferStarted(object? sender, EventArgs args)
    {
        _firmwareUpdateProgress.Status = string.Format(Resources.FirmwareUpdate_Installing, Environment.NewLine);
    }

    /// <inheritdoc />
    public override async Task Refresh(IGnssReceiver receiver)
    {
        // The page is reset and disabled while loading; the finally block enables it again whether
        // the refresh succeeds or fails.
        ResetParameters();
        IsEnabled = false;
        try
        {
            await InnerRefresh(receiver);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Failed to refresh firmware update configuration");

            // The second reset hides anything InnerRefresh had already shown before it failed,
            // then the placeholder is replaced with the version error.
            ResetParameters();
            _currentVersionParameter.DisplayText = Resources.FirmwareUpdate_VersionError;
            _currentVersionParameter.TriggerDisplayTextUpdated();
            if (_troubleshootDelegate != null)
            {
                _troubleshootButtonParameter.IsVisible = true;
            }
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// The progress parameter is left untouched, so progress from an earlier update stays as it
    /// was.
    /// </summary>
    private void ResetParameters()
    {
        _currentVersionParameter.DisplayText = Resources.FirmwareUpdate_GettingVersion;
        _currentVersionParameter.TriggerDisplayTextUpdated();
        _availableVersionParameter.IsVisible = false;
        _connectViaUsbParameter.IsVisible = false;
        _updateFirmwareButtonParameter.IsVisible = false;
        _updateFirmwareFromFileButtonParameter.IsVisible = false;
        _troubleshootButtonParameter.IsVisible = false;
    }

    /// <summary>
    /// Sets the geode info retriever which is used to get the current firmware version.
    /// </summary>
    /// <param name="geodeInfoRetriever">The <see cref="IGeodeHardwareInfoRetriever"/> instance to use to get the current
    /// firmware version.</param>
    public void SetGeodeInfoRetriever(IGeodeHardwareInfoRetriever geodeInfoRetriever)
    {
        // Only managers created after this call use the new retriever.
        _geodeInfoRetriever = geodeInfoRetriever;
    }

    /// <summary>
    /// Sets the delegate to pick the firmware file to use to update the receiver.
    /// </summary>
    /// <remarks>
    /// If no delegate is provided, the update configuration will not allow the firmware to be picked as a file.
    /// </remarks>
    /// <param name="pickFirmwareDelegate">The <see cref="Func{Task}"/> delegate to that picks the firmware file
    /// to use to update the receiver.</param>
    public void SetPickFirmwareDelegate(Func<Task<GeodeBluetoothFirmware?>> pickFirmwareDelegate)
    {
        // The from-file button's visibility follows this at the next Refresh.
        _pickFirmwareDelegate = pickFirmwareDelegate;
    }

    /// <summary>
    /// Sets the delegate that runs a receiver troubleshooter.
    /// </summary>
    public void SetTroubleshootDelegate(Func<Task> troubleshootDelegate)
    {
        // The troubleshoot button is shown only after a failed Refresh, and only if this delegate
        // was set.
        _troubleshootDelegate = troubleshootDelegate;
    }

    /// <summary>
    /// Raises progress started, then preparing, then the manager's transfer events, then complete;
    /// any failure raises a progress error instead, with the original exception kept as the inner
    /// exception.
    /// </summary>
    private async Task UpdateFirmware(GeodeBluetoothFirmware firmware)
    {
        try
        {
            _firmwareUpdateProgress.RaiseProgressStarted();
            _firmwareUpdateProgress.Status = Resources.FirmwareUpdate_Preparing;

            var firmwareManager = GetOrCreateFirmwareManager();
            await firmwareManager.UpdateFirmwareAsync(firmware);

            _firmwareUpdateProgress.Status = Resources.FirmwareUpdate_Complete;
            _firmwareUpdateProgress.RaiseProgressComplete();
        }
        catch (Exception exc)
        {
            string message;
            // Incompatible firmware and network errors leave the receiver running; any other
            // failure disables the receiver and its data provider, and the message tells the user
            // to reboot.
            if (exc is IncompatibleFirmwareException)
            {
                message = Resources.FirmwareUpdate_Incompatible;
            }
            else if (exc is HttpRequestException)
            {
                message = Resources.FirmwareUpdate_NetworkError;
            }
            else
            {
                message = Resources.FirmwareUpdate_FailedReboot;

                // The receiver is disabled first; DataProvider may be null, in which case only the
                // receiver is disabled.
                await _receiver!.Disable();
                _receiver.DataProvider?.Disable();
            }

            _firmwareUpdateProgress.Status = Resources.FirmwareUpdate_Failed;
            var e = new Exception(message, exc);
            _firmwareUpdateProgress.RaiseProgressError(new Core.ExceptionEventArgs(e));

            _logger.LogWarning(exc, $"Failed to upgrade firmware");
        }
        finally
        {
            // The manager is dropped after every install attempt, whether it succeeded or failed,
            // so the next refresh or update builds a new one and reloads the installed and latest
            // versions instead of reusing the state from before the install. The update button
            // stays hidden until a refresh has loaded the new manager.
            DisposeFirmwareManager();
            _updateFirmwareButtonParameter.IsVisible = false;
        }
    }

    /// <summary>
    /// Relies on LatestFirmware having been loaded by a Refresh on the same manager; the update
    /// button is shown only when an update was found, which means LatestFirmware was not null.
    /// </summary>
    private Task UpdateFirmwareToLatestAsync()
    {
        var firmwareManager = GetOrCreateFirmwareManager();
        return UpdateFirmware(firmwareManager.LatestFirmware!);
    }
}
