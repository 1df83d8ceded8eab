/*
 * Exposes the receiver's measurement period as a pick list. Refresh reads the period in
 * milliseconds, maps it to a ReceiverUpdateRates value and selects it. Save converts the selected
 * rate back to milliseconds and writes it to all layers.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class UpdateRateConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// The same key is used for reading and writing; UbloxReceiverResetConfiguration writes its
    /// default period under this key too.
    /// </summary>
    public static readonly ConfigurationKey ConfigurationKey = ConfigurationKey.RateMeasurementPeriodMillis;

    private readonly ILogger<UpdateRateConfiguration> _logger;
    private readonly ILoggerFactory _loggerFactory;
    public UpdateRateConfiguration(ILoggerFactory loggerFactory) : base(1)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<UpdateRateConfiguration>();

        DisplayName = Resources.UpdateRate;
        Description = Resources.UpdateRateDescription;
        // Parameter is kept as a property so Refresh and Save can reach the selection directly
        // instead of searching Parameters.
        Parameter = new ReceiverUpdateRateParameter(this);
        Parameters.Add(Parameter);
    }

    public ReceiverUpdateRateParameter Parameter { get; }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), [ConfigurationKey]);
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        // The period is read as a 16-bit value, matching the ushort written in Save.
        var value = cmd.GetUInt16(ConfigurationKey);

        var rate = ReceiverUpdateRateExtensions.FromMilliseconds(value);

        Parameter.Select(rate);
    }

    /// <summary>
    /// With nothing selected, Save logs a warning and returns without sending anything.
    /// </summary>
    public override async Task Save(IGnssReceiver receiver)
    {
        if (Parameter.SelectedItem == null)
        {
            _logger.LogWarning("No update rate selected to save");
            return;
        }

        // The selected item is assumed to hold a ReceiverUpdateRates; the cast throws if it holds
        // anything else.
        var updateRate = (ReceiverUpdateRates)Parameter.SelectedItem.Item;
        // Casting to ushort truncates milliseconds above 65535.
        var intVal = (ushort)updateRate.ToMilliseconds();

        var data = new ConfigurationData();
        data.AddData(ConfigurationKey, intVal);

        var setCmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All);
        await receiver.SendCommandWithRetry(setCmd).ConfigureAwait(false);
    }
}
