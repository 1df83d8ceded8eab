using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines class for the Spire configurable settings
/// </summary>
public class SpireResetConfiguration(UbloxMsgOutPort port, ILoggerFactory loggerFactory)
    : UbloxReceiverResetConfiguration(loggerFactory)
{
    /// <summary>
    /// The UBX factory baud rate
    /// </summary>
    public const uint UbloxFactoryBaudRate = 38400;

    /// <summary>
    ///     The default baud rate for Spire
    /// </summary>
    public const uint DefaultBaudRate = 115200;

    /// <summary>
    /// The default battery status output rate in Hz
    /// </summary>
    private const string DefaultBatteryStatusOutputRateHz = "0.1";

    /// <summary>
    /// The UART 1 baud rate configuration key.
    /// </summary>
    public static readonly ConfigurationKey Uart1BaudRateConfigurationKey =
        (ConfigurationKey)1079115777u;

    /// <summary>
    /// The UART 2 baud rate configuration key.
    /// </summary>
    public static readonly ConfigurationKey Uart2BaudRateConfigurationKey =
        (ConfigurationKey)1079181313u;


    /// <summary>
    /// NMEA frozen course over ground
    /// </summary>
    public static readonly ConfigurationKey NmeaOutFrozenCog =
        (ConfigurationKey)278069286;

    /// <summary>
    /// If true, assist now AOP uses QZSS system to assist the receiver in acquiring a signal.
    /// </summary>
    public static readonly ConfigurationKey SignalQzssEnable = (ConfigurationKey)271646756;

    /// <summary>
    /// The port
    /// </summary>
    private readonly UbloxMsgOutPort _port = port;

    /// <summary>
    /// The default NMEA sentences
    /// </summary>
    public static readonly IReadOnlyList<UbloxNmeaSentence> DefaultNmeaSentences =
    [
        UbloxNmeaSentence.Gga,
        UbloxNmeaSentence.Gns,
        UbloxNmeaSentence.Gsa,
        UbloxNmeaSentence.Gst,
        UbloxNmeaSentence.Gsv,
        UbloxNmeaSentence.Rmc,
        UbloxNmeaSentence.Vtg
    ];

    /// <summary>
    /// The preferred sentences
    /// </summary>
    private static readonly UbloxNmeaSentence[][] PreferredSentences =
    [
        // GGA + RMC
        [UbloxNmeaSentence.Gga, UbloxNmeaSentence.Rmc],

        // VTG + RMC
        [UbloxNmeaSentence.Rmc, UbloxNmeaSentence.Vtg],

        // GNS + GSA + GST
        [UbloxNmeaSentence.Gst, UbloxNmeaSentence.Gns, UbloxNmeaSentence.Gsa],
    ];

    /// <summary>
    /// Determines whether the receiver is optimally configured.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    public override async Task<bool> IsOptimallyConfigured(IGnssReceiver receiver)
    {
        // Only an NMEA sentence configuration at index 0 allows the preferred-sentence check;
        // otherwise the base check alone decides.
        var config = receiver.GetConfiguration(0);

        if (config is not NmeaSentenceConfiguration nmeaConfig)
        {
            return await base.IsOptimallyConfigured(receiver);
        }

        // Refresh values.
        await nmeaConfig.Refresh(receiver).ConfigureAwait(false);

        // Check whether any of our preferred NMEA sentence sets is fully disabled.
        var result = false;
        // Not optimal if every sentence of any one preferred set is off; for example, GGA and RMC
        // both unchecked fails the check.
        foreach (var preferredSet in PreferredSentences)
        {
            // All() is true for an empty selection, so a set whose sentences have no parameters
            // counts as fully disabled.
            result = nmeaConfig.UbloxNmeaSentenceParameters.Values.Where(p => preferredSet.Contains(p.NmeaSentence))
                .All(p => !p.IsChecked);
            if (result)
            {
                break;
            }
        }

        // Short-circuits, so the base check runs only when no preferred set is fully off.
        return !result && await base.IsOptimallyConfigured(receiver);
    }

    /// <summary>
    /// Writes an explicit on or off for every sentence on this port, so sentences left over from
    /// earlier settings are turned off.
    /// </summary>
    private void SetDefaultNmeaConfigurationData(ConfigurationData configData)
    {
        // Go through standard NMEA sentence configuration parameters and turn them on/off
        foreach (var sentence in Enum.GetValues(typeof(UbloxNmeaSentence)).Cast<UbloxNmeaSentence>())
        {
            var bSentenceEnabled = DefaultNmeaSentences.Contains(sentence);
            // Sentence enable flags are written as one byte, 1 for on and 0 for off.
            configData.AddData(UbloxNmeaSentenceParameter.CreateConfigurationKey(sentence, this._port), (byte)(bSentenceEnabled ? 1 : 0));
        }
    }

    /// <summary>
    ///     Sets the default configuration for the device.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    protected override async Task SetDefaults(IGnssReceiver receiver)
    {
        // Clear out configuration many times
        await this.ClearConfiguration(receiver).ConfigureAwait(false);

        // Set default baud rate
        await this.SetDefaultBaudRate(receiver);

        // Do normal defaults
        await base.SetDefaults(receiver).ConfigureAwait(false);

        // Added after base.SetDefaults so these values are the last written for their keys.
        var configData = new ConfigurationData();

        // Turn on frozen COG
        configData.AddData(NmeaOutFrozenCog, true);

        // Turn on QZSS assistance
        configData.AddData(SignalQzssEnable, true);

        // Go through standard NMEA sentence configuration parameters and turn them on/off
        this.SetDefaultNmeaConfigurationData(configData);

        var command = new ConfigurationValueSetCommand(this.LoggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
            configData, ConfigurationValueSetLayerFlags.All);

        // Written to all layers so the settings apply now and also persist.
        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);

        // Battery reporting goes through the proprietary PJSI command rather than configuration
        // keys, so it is sent separately at 0.1 Hz.
        await this.ConfigureBatteryReporting(receiver).ConfigureAwait(false);
    }

    /// <summary>
    ///     Configures the battery reporting.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    protected virtual async Task ConfigureBatteryReporting(IGnssReceiver receiver)
    {
        // Send request for enabling battery reporting data.
        var command = new SpireBatteryCommand(DefaultBatteryStatusOutputRateHz, this.LoggerFactory.CreateLogger<SpireBatteryCommand>());

        // Sent without retry; a failure here propagates to the caller, unlike the baud rate
        // writes.
        await receiver.SendCommand(command).ConfigureAwait(false);
    }

    /// <summary>
    ///     Clears the configuration.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    private async Task ClearConfiguration(IGnssReceiver receiver)
    {
        // Try to communicate at 38400, the factory default.
        this.Logger.LogDebug("Setting baud to 38400 before clearing configuration.");
        // Flash is written before RAM because writing RAM switches the live baud rate, which can
        // break the link.
        await this.SetBaudRate(receiver, UbloxFactoryBaudRate, ConfigurationValueSetLayerFlags.Flash)
            .ConfigureAwait(false);
        await this.SetBaudRate(receiver, UbloxFactoryBaudRate, ConfigurationValueSetLayerFlags.Ram)
            .ConfigureAwait(false);

        this.Logger.LogDebug("Clearing configuration.");
        var command = new ConfigurationResetCommand(this.LoggerFactory.CreateLogger<ConfigurationResetCommand>());

        // The reset is sent only after the UART is at 38400, the rate the receiver uses once its
        // configuration is cleared.
        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);
    }

    /// <summary>
    ///     Sets the baud rate.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <param name="baudRate">The baud rate to be set.</param>
    /// <param name="layer">The configuration layer to write.</param>
    private async Task SetBaudRate(IGnssReceiver receiver, uint baudRate, ConfigurationValueSetLayerFlags layer)
    {
        var configData = new ConfigurationData();
        // Only UART1 is set here; UART2 is configured separately in SetDefaultBaudRate.
        configData.AddData(Uart1BaudRateConfigurationKey, baudRate);

        var command = new ConfigurationValueSetCommand(this.LoggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
            configData, layer) { FailSilently = true };

        // Any exception is swallowed because a reply can be lost when the baud rate changes, even
        // though the setting was applied.
        try
        {
            await receiver.SendCommand(command).ConfigureAwait(false);
        }
        catch
        {
            // Spire drops baud rate very often but still sets it, so expect failures.
        }
    }

    /// <summary>
    ///     Sets the default baud rate.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    private async Task SetDefaultBaudRate(IGnssReceiver receiver)
    {
        this.Logger.LogDebug("Setting default baud rate.");

        // Set at Spire's default baud.
        await this.SetBaudRate(receiver, DefaultBaudRate, ConfigurationValueSetLayerFlags.Flash)
            .ConfigureAwait(false);
        // RAM is written last so the live port switches to 115200 only after flash holds the same
        // rate.
        await this.SetBaudRate(receiver, DefaultBaudRate, ConfigurationValueSetLayerFlags.Ram).ConfigureAwait(false);

        var configData = new ConfigurationData();

        // Enable UART2 for monitoring.
        configData.AddData(SpireResetConfiguration.Uart2BaudRateConfigurationKey, DefaultBaudRate);

        var command = new ConfigurationValueSetCommand(this.LoggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
            configData, ConfigurationValueSetLayerFlags.All) { FailSilently = true };

        // Sent after the UART1 switch, so it relies on the link already running at 115200.
        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the optimal configuration data.
    /// </summary>
    /// <param name="configData">The configuration data.</param>
    protected override void SetOptimalConfigurationData(ConfigurationData configData)
    {
        // Sentence settings are added first, so any key the base also sets is added after them.
        this.SetDefaultNmeaConfigurationData(configData);
        base.SetOptimalConfigurationData(configData);
    }
}
