/*
 * Lets the user set the receiver's elevation mask angle as a whole number from 0 to 60. Refresh
 * reads the single configuration key as a signed 8-bit value into the numeric parameter. Save
 * narrows the parameter back to sbyte and writes it to all layers. Both commands fail silently and
 * go through the receiver's retry helper.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Ublox;

public class ElevationMaskAngleConfiguration : ReceiverConfiguration
{
    public static readonly ConfigurationKey ConfigurationKey = 0x201100A4;

    private const int MinValue = 0;
    private const int MaxValue = 60;
    private readonly ILoggerFactory _loggerFactory;

    public ElevationMaskAngleConfiguration(ILoggerFactory loggerFactory) : base((int)UbloxConfigurationKeys.ElevationMask)
    {
        _loggerFactory = loggerFactory;
        DisplayName = Resources.ElevationMaskAngle;
        Description = Resources.ElevationMaskAngleDescription;
        Parameter = new NumericConfigurationParameter(0)
        {
            MinValue = MinValue,
            MaxValue = MaxValue,
        };

        Parameters.Add(Parameter);
    }

    public NumericConfigurationParameter Parameter { get; }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), ConfigurationKey)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
        // The key holds a one-byte signed value, so it is read with GetInt8. Save writes it back
        // as sbyte so the stored width stays the same.
        Parameter.Value = cmd.GetInt8(ConfigurationKey);
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        // The declared range of 0 to 60 fits inside sbyte's range of -128 to 127.
        var value = (sbyte)Parameter.Value;
        var data = new ConfigurationData();
        data.AddData(ConfigurationKey, value);
        var cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
                                                   data, ConfigurationValueSetLayerFlags.All)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
    }
}
