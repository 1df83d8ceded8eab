/*
 * Handles version 2 Bluetooth firmware, which reads and writes the model and serial directly with
 * JSI ConfigCommand MODEL and SERIAL queries instead of a module bridge. ReconfigureAsync writes
 * the current ModelNumber and SerialNumber and confirms each one by reading it back.
 * PopulateInfoAsync extends the base queries with the serial and the Bluetooth hardware type.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using JSI = DorneBex.Gis.Devices.Hemisphere.JSI;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

public class InstalledFirmwareV2 : InstalledFirmwareBase
{
    public InstalledFirmwareV2(GnssReceiver receiver, Version installedVersion, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILoggerFactory loggerFactory)
         : base(receiver, geodeInfoRetriever, loggerFactory)
    {
        Version = installedVersion;
    }

    /// <summary>
    /// The serial is written even when the model could not be confirmed; the result is true only
    /// when both values read back as equal.
    /// </summary>
    public async Task<bool> ConfigureAsync(IGnssReceiver receiver, string modelNumber, string serialNumber)
    {
        var configuredModelNumber = await ConfigureModelNumber(receiver, modelNumber);
        var configuredSerialNumber = await ConfigureSerialNumber(receiver, serialNumber);
        return configuredModelNumber && configuredSerialNumber;
    }

    /// <summary>
    /// Writes MODEL, reads it back into a fresh command and compares the two with ==, up to
    /// maxAttemptCount times (two by default). If the first read-back differs and the second
    /// matches, it returns true after two writes; if both differ, it returns false.
    /// </summary>
    private async Task<bool> ConfigureModelNumber(IGnssReceiver receiver, string modelNumber, int maxAttemptCount = 2)
    {
        var configured = false;
        var attempt = 1;
        while (!configured && attempt <= maxAttemptCount)
        {
            await receiver.SendCommand(new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "MODEL", modelNumber));

            var getModelCommand = new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "MODEL", null);
            await receiver.SendCommand(getModelCommand);

            configured = getModelCommand.Value == modelNumber;
            attempt++;
        }

        return configured;
    }

    /// <summary>
    /// Same write-then-verify loop as ConfigureModelNumber, applied to SERIAL.
    /// </summary>
    private async Task<bool> ConfigureSerialNumber(IGnssReceiver receiver, string serialNumber, int maxAttemptCount = 2)
    {
        var configured = false;
        var attempt = 1;
        while (!configured && attempt <= maxAttemptCount)
        {
            await receiver.SendCommand(new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "SERIAL", serialNumber));

            var getSerialCommand = new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "SERIAL", null);
            await receiver.SendCommand(getSerialCommand);

            configured = getSerialCommand.Value == serialNumber;
            attempt++;
        }

        return configured;
    }

    /// <summary>
    /// Sends $PJSI,BOOT through the module call with the same six-second TimeSpan and the same
    /// expected replies as V1's at+ab request.
    /// </summary>
    public override async Task EnterBootloaderAsync()
    {
        await Receiver.SendCommandToBluetoothModuleAsync(LoggerFactory, "$PJSI,BOOT\r\n", TimeSpan.FromSeconds(6), expectedResponses: ["Download Application Image", "Enter:"]);
    }

    /// <summary>
    /// The serial is queried before the model, and a failure of either returns false at once.
    /// Unlike V1, any non-empty values count, default ones included.
    /// </summary>
    public override async Task<bool> IsConfiguredAsync()
    {
        var serialCommand = new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "SERIAL", null) { FailSilently = true };
        var serialSucceeded = await Receiver.SendCommandWithSilentFailure(serialCommand);
        if (!serialSucceeded)
        {
            return false;
        }

        var modelCommand = new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "MODEL", null) { FailSilently = true };
        var modelSucceeded = await Receiver.SendCommandWithSilentFailure(modelCommand);
        if (!modelSucceeded)
        {
            return false;
        }

        return !string.IsNullOrEmpty(serialCommand.Value) && !string.IsNullOrEmpty(modelCommand.Value);
    }

    /// <summary>
    /// Runs the base queries for GPS engine and model first. It then asks for the serial and the
    /// Bluetooth hardware only while they are invalid or Unknown, and a failed command leaves the
    /// old value.
    /// </summary>
    public override async Task PopulateInfoAsync()
    {
        await base.PopulateInfoAsync();

        if (!IsSerialNumberValid())
        {
            var serialSNCommand = new JSI.ConfigCommand(LoggerFactory.CreateLogger<ConfigCommand>(), "SERIAL", null) { FailSilently = true };
            var serialSucceeded = await Receiver.SendCommandWithSilentFailure(serialSNCommand);
            if (serialSucceeded)
            {
                SerialNumber = serialSNCommand.Value;
            }
        }

        if (Hardware == BluetoothHardwareVersion.Unknown)
        {
            var bluetoothHardwareCommand = new JSI.BluetoothHardwareCommand(LoggerFactory.CreateLogger<BluetoothHardwareCommand>())
            {
                FailSilently = true
            };

            var bluetoothSuccessful = await Receiver.SendCommandWithSilentFailure(bluetoothHardwareCommand);
            if (bluetoothSuccessful)
            {
                Hardware = bluetoothHardwareCommand.Value;
            }
        }
    }

    /// <summary>
    /// Passes the current values without checking them; IsReadyToReconfigure is the gate that
    /// rejects empty or default ones.
    /// </summary>
    public override Task<bool> ReconfigureAsync()
    {
        return ConfigureAsync(Receiver, ModelNumber, SerialNumber);
    }
}
