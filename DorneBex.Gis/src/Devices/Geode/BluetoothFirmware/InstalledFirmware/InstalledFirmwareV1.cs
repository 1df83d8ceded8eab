/*
 * Handles version 1 Bluetooth firmware, which is read and configured by sending at+ab commands to
 * the Bluetooth module through a bridge on the receiver's connected port. Every method that opens
 * the bridge removes it again in a finally block. ConfigureAsync and
 * PopulateInfoViaBluetoothBridgeAsync also set DisableSendCommand during their module traffic and
 * clear it in that same block. The connected port is queried once with JshowCommand and cached for
 * later calls, and ReconfigureAsync writes the current model, serial and version through the
 * static ConfigureAsync.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;
using JSI = DorneBex.Gis.Devices.Hemisphere.JSI;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

public class InstalledFirmwareV1 : InstalledFirmwareBase
{
    /// <summary>
    /// IsConfiguredAsync accepts a module only if its product plan value equals one of these two.
    /// </summary>
    private const string Gns2ProductPlanUid = "YOUR_GNS2_PRODUCT_PLAN_UID";
    private const string Gns3ProductPlanUid = "YOUR_GNS3_PRODUCT_PLAN_UID";

    /// <summary>
    /// Each key keeps its trailing space. The same string is both requested from GetAtAbConfigAsync
    /// and used to look up its result, so the request and the lookup change together.
    /// </summary>
    private const string DeviceNameConfigKey = "DeviceName ";
    private const string ModelNumberConfigKey = "AccModelNumber ";
    private const string HardwareTypeConfigKey = "HardwareType ";
    private const string ProductPlanConfigKey = "iAP2ProductPlanUID ";
    private const string SerialNumberConfigKey = "AccSerialNumber ";

    /// <summary>
    /// Cached by GetConnectedPortAsync; it stays null until the first JshowCommand succeeds.
    /// </summary>
    private Port? _connectedPort;

    public InstalledFirmwareV1(GnssReceiver receiver, Version installedVersion, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILoggerFactory loggerFactory)
        : base(receiver, geodeInfoRetriever, loggerFactory)
    {
        Version = installedVersion;
    }

    /// <summary>
    /// Order matters: MODEL goes to the receiver before the bridge opens, then DisableSendCommand
    /// is set and the module settings are sent one by one, ending with a module reset and a
    /// six-second wait. The device name and the iAP2 location name both end in the serial, so
    /// serial 12345 gives names ending in ' 12345'. The finally block clears DisableSendCommand and
    /// removes the bridge even if a step throws.
    /// </summary>
    public static async Task ConfigureAsync(GnssReceiver receiver, string modelNumber, string serialNumber, string versionNumber, Port connectedPort, ILoggerFactory loggerFactory)
    {
        try
        {
            await receiver.SendCommand(new JSI.ConfigCommand(loggerFactory.CreateLogger<JSI.ConfigCommand>(), "MODEL", modelNumber));
            await receiver.SetupBluetoothModuleBridgeAsync(connectedPort, loggerFactory);

            receiver.DisableSendCommand = true;
            await receiver.SetAtAbConfig($"DeviceName = Geode {serialNumber}", loggerFactory);
            await receiver.SetAtAbConfig("PIN = 0000", loggerFactory);
            await receiver.SetAtAbConfig("HostEvents = false", loggerFactory);
            await receiver.SetAtAbConfig("COD = 010000", loggerFactory);
            await receiver.SetAtAbConfig("DefaultAuth = 4", loggerFactory);
            await receiver.SetAtAbConfig("ProfileRole = c", loggerFactory);
            await receiver.SetAtAbConfig("BLEModemMode = 2", loggerFactory);
            await receiver.SetAtAbConfig("EnableIAP = false", loggerFactory);
            await receiver.SetAtAbConfig("EnableIAP = true", loggerFactory);
            await receiver.SetAtAbConfig("iAPAppID = YOUR_IAP_APP_ID", loggerFactory);
            await receiver.SetAtAbConfig("IAPAppIDStr = com.example.geodeconnect", loggerFactory);
            await receiver.SetAtAbConfig("iAPProtocolStrMain = com.example.geode", loggerFactory);
            await receiver.SetAtAbConfig("iAPProtocolStrAlt = com.example.geodealt", loggerFactory);
            await receiver.SetAtAbConfig($"iAP2LocationInfoName = Geode {serialNumber}", loggerFactory);
            await receiver.SetAtAbConfig("AccName = Geode", loggerFactory);
            await receiver.SetAtAbConfig("AccManufacturer = Example Instruments Inc.", loggerFactory);
            await receiver.SetAtAbConfig($"AccModelNumber = {modelNumber}", loggerFactory);
            await receiver.SetAtAbConfig($"AccSerialNumber = {serialNumber}", loggerFactory);
            await receiver.SendCommandToBluetoothModuleAsync(loggerFactory, "at+ab AutoReconnectSetup 60 15\r\n", expectedResponses: ["at-ab autoreconnectsetupdone"]);
            await receiver.SetAtAbConfig("StreamingSerial = false", loggerFactory);
            await receiver.SetAtAbConfig("iAPAutoLaunchEnable = false", loggerFactory);
            await receiver.SetAtAbConfig("iAP2HardwareVersion = 28114-01", loggerFactory);
            await receiver.SetAtAbConfig("iAP2ProductPlanUID = YOUR_GNS3_PRODUCT_PLAN_UID", loggerFactory);
            await receiver.SetAtAbConfig($"iAP2FirmwareVersion = {versionNumber}", loggerFactory);
            await receiver.SendCommand("at+ab reset\r\n");
            await Task.Delay(6000);
        }
        finally
        {
            receiver.DisableSendCommand = false;
            await receiver.RemoveBluetoothModuleBridgeAsync(loggerFactory);
        }
    }

    /// <summary>
    /// Unlike V2, the bootloader request is an at+ab command to the module; the call carries a
    /// six-second TimeSpan and lists the two texts expected in reply.
    /// </summary>
    public override async Task EnterBootloaderAsync()
    {
        await Receiver.SendCommandToBluetoothModuleAsync(LoggerFactory, "at+ab invalidateapplication\r\n", TimeSpan.FromSeconds(6), expectedResponses: ["Download Application Image", "Enter:"]);
    }

    /// <summary>
    /// If JshowCommand fails, nothing is cached and the method throws; a later call queries again.
    /// </summary>
    private async Task<Port> GetConnectedPortAsync()
    {
        if (!_connectedPort.HasValue)
        {
            var jshow = new JshowCommand(LoggerFactory);
            var succeeded = await Receiver.SendCommandWithSilentFailure(jshow);
            if (succeeded)
            {
                _connectedPort = jshow.ConnectedPort;
            }
        }

        if (!_connectedPort.HasValue)
        {
            throw new Exception("Failed to get connected port");
        }

        return _connectedPort.Value;
    }

    /// <summary>
    /// Reads four module keys over the bridge. The module counts as configured only when name,
    /// model and serial are each present, non-empty and not the defaults, and the product plan
    /// matches a known value, so a module still reporting DefaultDeviceName returns false.
    /// Exceptions propagate, but the finally block still removes the bridge.
    /// </summary>
    public override async Task<bool> IsConfiguredAsync()
    {
        var isConfigured = false;
        try
        {
            var receiver = Receiver;
            var connectedPort = await GetConnectedPortAsync();
            await receiver.SetupBluetoothModuleBridgeAsync(connectedPort, LoggerFactory);

            var configDetails = await Receiver.GetAtAbConfigAsync(LoggerFactory, null, DeviceNameConfigKey, ModelNumberConfigKey, SerialNumberConfigKey, ProductPlanConfigKey);
            if (configDetails.TryGetValue(DeviceNameConfigKey, out var deviceName) && !string.IsNullOrEmpty(deviceName) && deviceName != DefaultDeviceName
                && configDetails.TryGetValue(ModelNumberConfigKey, out var modelNumber) && !string.IsNullOrEmpty(modelNumber) && modelNumber != DefaultModelNumber
                && configDetails.TryGetValue(SerialNumberConfigKey, out var serialNumber) && !string.IsNullOrEmpty(serialNumber) && serialNumber != DefaultSerialNumber
                && configDetails.TryGetValue(ProductPlanConfigKey, out var productPlanUid))
            {
                if (productPlanUid == Gns2ProductPlanUid || productPlanUid == Gns3ProductPlanUid)
                {
                    isConfigured = true;
                }
            }
        }
        finally
        {
            await Receiver.RemoveBluetoothModuleBridgeAsync(LoggerFactory);
        }

        return isConfigured;
    }

    /// <summary>
    /// Validity is captured before the bridge opens, and only the items missing at that point are
    /// filled. If hardware, model and serial are all already known, the bridge is never opened.
    /// </summary>
    public async override Task PopulateInfoViaBluetoothBridgeAsync()
    {
        await base.PopulateInfoViaBluetoothBridgeAsync();

        var isModelNumberValid = IsModelNumberValid();
        var isSerialNumberValid = IsSerialNumberValid();

        var needsMoreInfo = false;
        needsMoreInfo |= Hardware == BluetoothHardwareVersion.Unknown;
        needsMoreInfo |= !isModelNumberValid;
        needsMoreInfo |= !isSerialNumberValid;
        if (!needsMoreInfo)
        {
            return;
        }

        var receiver = Receiver;
        var connectedPort = await GetConnectedPortAsync();
        // The bridge is opened before the try, so a failure here skips the finally; once it is
        // open, it is always removed.
        await receiver.SetupBluetoothModuleBridgeAsync(connectedPort, LoggerFactory);

        try
        {
            Receiver.DisableSendCommand = true;
            var configDetails = await Receiver.GetAtAbConfigAsync(LoggerFactory, TimeSpan.FromSeconds(5), HardwareTypeConfigKey, ModelNumberConfigKey, SerialNumberConfigKey);
            if (Hardware == BluetoothHardwareVersion.Unknown
                && configDetails.TryGetValue(HardwareTypeConfigKey, out var hardwareVersionString)
                && Enum.TryParse<BluetoothHardwareVersion>(hardwareVersionString, out var firmwareType))
            {
                Hardware = firmwareType;
            }
            if (!isModelNumberValid && configDetails.TryGetValue(ModelNumberConfigKey, out var modelNumber))
            {
                ModelNumber = modelNumber;
            }
            if (!isSerialNumberValid && configDetails.TryGetValue(SerialNumberConfigKey, out var serialNumber))
            {
                SerialNumber = serialNumber;
            }

            return;
        }
        finally
        {
            Receiver.DisableSendCommand = false;
            await Receiver.RemoveBluetoothModuleBridgeAsync(LoggerFactory);
        }
    }

    public override async Task<bool> ReconfigureAsync()
    {
        var receiver = Receiver;
        var modelNumber = ModelNumber;
        var serialNumber = SerialNumber;
        var versionNumber = Version.ToString(3);
        var connectedPort = await GetConnectedPortAsync();
        await ConfigureAsync(receiver, modelNumber, serialNumber, versionNumber, connectedPort, LoggerFactory);
        return true;
    }
}
