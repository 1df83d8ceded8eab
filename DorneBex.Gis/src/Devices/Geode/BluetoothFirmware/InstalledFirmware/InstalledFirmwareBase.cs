/*
 * Base for the installed Bluetooth firmware handlers, holding the receiver and the identity read
 * from the device: model, serial, GPS engine, hardware and version. PopulateInfoAsync queries the
 * receiver directly, PopulateInfoViaBluetoothBridgeAsync does nothing here for subclasses to
 * extend, and PopulateInfoViaExternalSourceAsync looks the device up by its serial number. Each of
 * them fills only values that are still unknown or invalid. Subclasses supply the bootloader,
 * configuration check and reconfiguration steps.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

public abstract class InstalledFirmwareBase : IInstalledFirmware
{
    /// <summary>
    /// The validity checks below treat these values the same as an empty string, and V1's
    /// IsConfiguredAsync compares against them too.
    /// </summary>
    public const string DefaultDeviceName = "Amp'ed Up!";
    public const string DefaultModelNumber = "Demo";
    public const string DefaultSerialNumber = "Amp'ed Up!";

    private readonly IGeodeHardwareInfoRetriever? _externalInfoRetriever;

    protected InstalledFirmwareBase(GnssReceiver receiver, IGeodeHardwareInfoRetriever? externalInfoRetriever, ILoggerFactory loggerFactory)
    {
        _externalInfoRetriever = externalInfoRetriever;
        LoggerFactory = loggerFactory;
        Receiver = receiver;
        // GetType() makes the log category the concrete subclass rather than this base class.
        Logger = LoggerFactory.CreateLogger(GetType());
    }

    public abstract Task EnterBootloaderAsync();

    public GpsEngine GpsEngine { get; protected set; }

    public BluetoothHardwareVersion Hardware { get; protected set; }

    protected ILogger Logger { get; }

    protected ILoggerFactory LoggerFactory { get; }

    public string? ModelNumber
    {
        get;
        set;
    }

    protected GnssReceiver Receiver { get; }

    public string? SerialNumber
    {
        get;
        set;
    }

    public Version? Version { get; protected set; }

    protected bool IsModelNumberValid()
    {
        return !string.IsNullOrEmpty(ModelNumber) && ModelNumber != DefaultModelNumber;
    }

    public abstract Task<bool> IsConfiguredAsync();

    /// <summary>
    /// ReconfigureAsync in both subclasses writes ModelNumber and SerialNumber to the device, so
    /// this gate requires both to be non-empty and non-default.
    /// </summary>
    public virtual bool IsReadyToReconfigure()
    {
        return IsModelNumberValid() && IsSerialNumberValid();
    }

    protected bool IsSerialNumberValid()
    {
        return !string.IsNullOrEmpty(SerialNumber) && SerialNumber != DefaultSerialNumber;
    }

    public abstract Task<bool> ReconfigureAsync();

    /// <summary>
    /// Each query runs only when its value is still unknown or invalid, and a failed command leaves
    /// the old value. A returned model equal to DefaultModelNumber is stored but still counts as
    /// invalid.
    /// </summary>
    public virtual async Task PopulateInfoAsync()
    {
        if (GpsEngine == GpsEngine.Unknown)
        {
            var gpsInfoCommand = new JtCommand(LoggerFactory.CreateLogger<JtCommand>());
            var jtSucceeded = await Receiver.SendCommandWithSilentFailure(gpsInfoCommand);
            if (jtSucceeded)
            {
                GpsEngine = gpsInfoCommand.GpsEngine;
            }
        }

        if (!IsModelNumberValid())
        {
            var modelCommand = new ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "MODEL", null)
            {
                FailSilently = true
            };
            var jsiModelSucceeded = await Receiver.SendCommandWithSilentFailure(modelCommand);
            if (jsiModelSucceeded)
            {
                ModelNumber = modelCommand.Value;
            }
        }
    }

    public virtual Task PopulateInfoViaBluetoothBridgeAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validity is captured before any command runs, so only fields that were invalid on entry are
    /// replaced. The serial from ReceiverInfoCommand is used only as the lookup key, and a failed
    /// command or a null result ends the method without changes.
    /// </summary>
    public virtual async Task PopulateInfoViaExternalSourceAsync()
    {
        var isModelNumberValid = IsModelNumberValid();
        var isSerialNumberValid = IsSerialNumberValid();

        var needsMoreInfo = false;
        needsMoreInfo |= !isModelNumberValid;
        needsMoreInfo |= !isSerialNumberValid;
        if (!needsMoreInfo)
        {
            return;
        }

        var receiverInfoCommand = new ReceiverInfoCommand(LoggerFactory.CreateLogger<ReceiverInfoCommand>());
        var succeeded = await Receiver.SendCommandWithSilentFailure(receiverInfoCommand);
        if (!succeeded)
        {
            return;
        }

        var serialNumber = receiverInfoCommand.SerialNumber;

        var infoModel = await _externalInfoRetriever.GetGeodeHardwareInfo(serialNumber);
        if (infoModel == null)
        {
            return;
        }

        if (!isModelNumberValid)
        {
            ModelNumber = infoModel.GetModel();
        }

        if (!isSerialNumberValid)
        {
            SerialNumber = infoModel.SerialNumber;
        }
    }
}
