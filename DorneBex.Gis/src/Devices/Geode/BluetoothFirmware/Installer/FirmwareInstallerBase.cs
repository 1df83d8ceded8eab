using System;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;

/// <summary>
/// Base class that provides common behavior of firmware installation.
/// </summary>
public abstract class FirmwareInstallerBase : IFirmwareInstaller
{
    private readonly IGeodeHardwareInfoRetriever _geodeInfoRetriever;
    private readonly ILoggerFactory _loggerFactory;
    private Port? _connectedPort;

    /// <inheritdoc />
    public event EventHandler? FirmwareTransferComplete;

    /// <inheritdoc />
    public event EventHandler<ProgressEventArgs>? FirmwareTransferProgressChanged;

    /// <inheritdoc />
    public event EventHandler? FirmwareTransferStarted;

    /// <summary>
    /// Initializes a new instance of the <see cref="FirmwareInstallerBase"/> class.
    /// </summary>
    /// <param name="receiver">
    /// The connected <see cref="GnssReceiver"/> instance. This instance will not be closed when
    /// finished with the installation.
    /// </param>
    /// <param name="installedFirmware">An object representing the currently installed firmware.</param>
    /// <param name="newFirmware">An object representing the new firmware to install.</param>
    /// <param name="geodeInfoRetriever">An instance to delegate hardware info retrieval to.</param>
    /// <param name="loggerFactory">An <see cref="ILoggerFactory"/> instance.</param>
    protected FirmwareInstallerBase(
        GnssReceiver receiver,
        IInstalledFirmware installedFirmware,
        GeodeBluetoothFirmware newFirmware,
        IGeodeHardwareInfoRetriever geodeInfoRetriever,
        ILoggerFactory loggerFactory)
    {
        _geodeInfoRetriever = geodeInfoRetriever;
        _loggerFactory = loggerFactory;

        Receiver = receiver;
        InstalledFirmware = installedFirmware;
        NewFirmware = newFirmware;

        Logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Gets an object representing the currently installed firmware.
    /// </summary>
    protected IInstalledFirmware InstalledFirmware { get; }

    /// <summary>
    /// Gets a logger instance.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// Gets an object representing the new firmware to install.
    /// </summary>
    public GeodeBluetoothFirmware NewFirmware { get; }

    /// <summary>
    /// Gets the connected <see cref="GnssReceiver"/> instance.
    /// </summary>
    protected GnssReceiver Receiver { get; }

    /// <inheritdoc />
    public async Task InstallAsync()
    {
        // Runs first so compatibility is judged on populated model, serial and hardware details;
        // it also throws unless the receiver is on USB.
        await GatherInfoForInstall();

        if (!NewFirmware.IsCompatibleWith(InstalledFirmware))
        {
            throw new IncompatibleFirmwareException(
                $"{NewFirmware.GetFileName()} is incompatible with currently installed firmware: " +
                $"{InstalledFirmware.Version.ToString(3)} {InstalledFirmware.Hardware} {InstalledFirmware.ModelNumber}");
        }

        // Disable incidental data that gets sent to the receiver
        await Task.Delay(50);
        await Receiver.SendCommand(new JOffCommand(true, _loggerFactory.CreateLogger<JOffCommand>()));

        // Setup port bridge
        var receiver = Receiver;
        // Reuses the port cached during the info gathering, so no second query is sent after
        // incidental output has been switched off.
        var connectedPort = await GetConnectedPortAsync();
        await receiver.SetupBluetoothModuleBridgeAsync(connectedPort, _loggerFactory);

        // The try starts only after the bridge exists, so the finally always has a bridge to
        // remove and never runs for a setup that failed.
        try
        {
            await InstalledFirmware.EnterBootloaderAsync();

            // Set before talking to the module so ordinary receiver commands stay off the bridged
            // link while the bootloader and transfer run; the finally clears it on success or
            // failure.
            Receiver.DisableSendCommand = true;
            // Sends "1" and waits up to 10 seconds for "C"; the transfer-started event is raised
            // only once this reply has come back.
            await Receiver.SendCommandToBluetoothModuleAsync(_loggerFactory, "1", TimeSpan.FromSeconds(10), "C");
            RaiseFirmwareTransferStarted();

            await SendFirmwareFile();
            // Raised only when the file send returns without throwing, so a failed transfer
            // reports started but never complete.
            RaiseFirmwareTransferComplete();

            // Wait for post transfer initialization
            await Task.Delay(3000);
        }
        finally
        {
            // Undo bridge set up
            Receiver.DisableSendCommand = false;
            // Runs even when bootloader entry or the transfer fails, leaving the receiver usable
            // for normal commands.
            await Receiver.RemoveBluetoothModuleBridgeAsync(_loggerFactory);
        }

        Logger.LogInformation("Preparing to configure new firmware...");

        // Coming out of bootloader should cause hard reset,
        // try to send firmware specific build command
        BuildCommand buildCommand;
        // The first attempt may fail while the receiver is still resetting, so one retry is made;
        // an exception from the retry propagates to the caller.
        try
        {
            buildCommand = new BuildCommand(_loggerFactory.CreateLogger<BuildCommand>())
            {
                FailSilently = true,
            };
            await Receiver.SendCommand(buildCommand);
        }
        catch (Exception)
        {
            // Retry sending the build command
            buildCommand = new BuildCommand(_loggerFactory.CreateLogger<BuildCommand>())
            {
                FailSilently = true,
            };
            await Receiver.SendCommand(buildCommand);
        }

        // The factory is chosen from the version the new build reports, not from the file that was
        // sent.
        var newInstalledFirmware = InstalledFirmwareInfoFactory.Create(
            buildCommand.Version,
            Receiver,
            _geodeInfoRetriever,
            _loggerFactory);

        // Model and serial are copied from the info gathered before the install, so reconfiguring
        // can restore them without querying the device again.
        newInstalledFirmware.ModelNumber = InstalledFirmware.ModelNumber;
        newInstalledFirmware.SerialNumber = InstalledFirmware.SerialNumber;

        Logger.LogInformation("Configuring new firmware...");

        // Reconfiguring is skipped rather than applied with incomplete details.
        if (!newInstalledFirmware.IsReadyToReconfigure())
        {
            throw new Exception("Not enough info to configure new firmware.");
        }

        if (!await newInstalledFirmware.ReconfigureAsync())
        {
            throw new Exception("Failed to configure new firmware.");
        }

        Logger.LogInformation("Firmware update completed.");
    }

    /// <summary>
    /// Determines whether installed firmware has enough info to begin installing.
    /// </summary>
    /// <returns>True if the installed firmware had enough info to proceed; otherwise, false.</returns>
    protected abstract bool IsReadyForInstall();

    /// <summary>
    /// Gathers info necessary to perform install.
    /// </summary>
    /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
    /// <exception cref="Exception">
    /// Failed to gather required info to perform install.
    /// </exception>
    protected async Task GatherInfoForInstall()
    {
        var port = await GetConnectedPortAsync();
        // Only USB is accepted; a receiver on any other port fails here before anything is sent.
        if (port != Port.PORTU)
        {
            throw new Exception("Firmware update can only be performed via USB.");
        }

        // Stops as soon as the subclass readiness check passes, so fallback sources are used only
        // while details are still missing.
        await InstalledFirmware.PopulateInfoUntilAsync(() => Task.FromResult(IsReadyForInstall()));
    }

    /// <summary>
    /// Gets the port the connected <see cref="GnssReceiver"/> instance is communicating on.
    /// </summary>
    /// <returns>
    /// A <see cref="Task{TResult}"/> representing the asynchronous operation. The
    /// <see cref="Task.Result"/> property will be the port the receiver is currently connected to.
    /// </returns>
    /// <exception cref="Exception">
    /// The port the receiver is currently connected to could not be be determined.
    /// </exception>
    protected async Task<Port> GetConnectedPortAsync()
    {
        // The port is cached after the first successful query; a failed query leaves it null so
        // the next call asks again.
        if (_connectedPort is null)
        {
            var jshow = new JshowCommand(_loggerFactory);
            var jshowSucceeded = await Receiver.SendCommandWithSilentFailure(jshow);
            if (jshowSucceeded)
            {
                _connectedPort = jshow.ConnectedPort;
            }
        }

        return _connectedPort ?? throw new Exception("Failed to get connected port");
    }

    /// <summary>
    /// Event handler for the <see cref="FirmwareTransferProgressChanged"/> event from <see cref="YModemClient"/>.
    /// </summary>
    /// <param name="sender">Who sent this event.</param>
    /// <param name="e">Contains info about progress change.</param>
    private void OnProgressUpdated(object? sender, ProgressEventArgs e)
    {
        RaiseFirmwareTransferProgressChanged(e);
    }

    /// <summary>
    /// Raises the <see cref="FirmwareTransferComplete"/> event.
    /// </summary>
    protected void RaiseFirmwareTransferComplete()
    {
        FirmwareTransferComplete?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the <see cref="FirmwareTransferProgressChanged"/> event.
    /// </summary>
    /// <param name="args">Contains info about progress change.</param>
    protected void RaiseFirmwareTransferProgressChanged(ProgressEventArgs args)
    {
        FirmwareTransferProgressChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Raises the <see cref="FirmwareTransferStarted"/> event.
    /// </summary>
    protected void RaiseFirmwareTransferStarted()
    {
        FirmwareTransferStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the current <see cref="GeodeBluetoothFirmware"/> contents to the receiver via YModem.
    /// </summary>
    /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
    protected async Task SendFirmwareFile()
    {
        // The client is built on the receiver's data provider, so the file goes over the link
        // bridged to the module.
        using var ymodemClient = new YModemClient(Receiver.DataProvider);

        Logger.LogInformation("Beginning firmware file transfer...");

        // The handler is detached in the finally so a disposed client never keeps a reference to
        // this installer.
        ymodemClient.ProgressUpdated += OnProgressUpdated;
        try
        {
            using var stream = NewFirmware.GetFirmwareContents();
            await ymodemClient.SendFile(stream, NewFirmware.GetFileName());
        }
        finally
        {
            ymodemClient.ProgressUpdated -= OnProgressUpdated;
        }

        Logger.LogInformation("Completed firmware file transfer.");
    }
}
