/*
 * Offers a three-way choice of NMEA output precision, stored on the receiver as two boolean keys:
 * a high-precision flag and a compatibility flag. Refresh reads both flags and maps them to one
 * choice. Save maps the chosen value back to a pair of flags, with at most one of them set, and
 * writes both in one command to all layers. NmeaPrecisionParameter supplies the localized caption
 * for each choice.
 */
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Ublox;

public class NmeaPrecisionConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;
    public static readonly ConfigurationKey NmeaCompatConfigurationKey = 0x10930003;
    public static readonly ConfigurationKey NmeaHighPrecConfigurationKey = 0x10930006;

    public NmeaPrecisionConfiguration(ILoggerFactory loggerFactory) : base((int)UbloxConfigurationKeys.NmeaPrecision)
    {
        _loggerFactory = loggerFactory;
        DisplayName = Resources.NmeaPrecisionConfiguration;
        Description = Resources.NmeaPrecisionDescription;
        Parameter = new NmeaPrecisionParameter(this);
        Parameters.Add(Parameter);
    }

    public NmeaPrecisionParameter Parameter { get; }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        // Both flags are fetched in a single request, so the mapping below works on one consistent
        // reply.
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), NmeaHighPrecConfigurationKey, NmeaCompatConfigurationKey)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
        var highPrecision = cmd.GetBoolean(NmeaHighPrecConfigurationKey);
        var compatibility = cmd.GetBoolean(NmeaCompatConfigurationKey);

        // High precision wins when both flags are on, and with neither on the choice is Standard.
        // For example, high=false and compat=true selects Compatibility.
        if (highPrecision)
        {
            Parameter.Select(UbloxNmeaPrecision.HighPrecision);
        }
        else if (compatibility)
        {
            Parameter.Select(UbloxNmeaPrecision.Compatibility);
        }
        else
        {
            Parameter.Select(UbloxNmeaPrecision.Standard);
        }
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        var data = new ConfigurationData();
        // The selected pick-list item is cast back to the enum. Each branch below writes both
        // keys, so the flag left over from the previous mode is cleared in the same command that
        // sets the new one.
        var mode = (UbloxNmeaPrecision)Parameter.SelectedItem.Item;
        switch (mode)
        {
            case UbloxNmeaPrecision.HighPrecision:
                data.AddData(NmeaCompatConfigurationKey, false);
                data.AddData(NmeaHighPrecConfigurationKey, true);
                break;
            case UbloxNmeaPrecision.Standard:
                data.AddData(NmeaCompatConfigurationKey, false);
                data.AddData(NmeaHighPrecConfigurationKey, false);
                break;
            case UbloxNmeaPrecision.Compatibility:
                data.AddData(NmeaHighPrecConfigurationKey, false);
                data.AddData(NmeaCompatConfigurationKey, true);
                break;
            default:
                // An unknown mode throws before the set command is built, so nothing is sent to
                // the receiver.
                throw new System.ArgumentOutOfRangeException("precision", mode, null);
        }

        var cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
                                                   data, ConfigurationValueSetLayerFlags.All)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
    }
}

public class NmeaPrecisionParameter : EnumPickListConfigurationParameter<UbloxNmeaPrecision>
{
    public NmeaPrecisionParameter(ReceiverConfiguration parent) : base(parent)
    {
    }

    /// <summary>
    /// Maps each of the three precision values to its localized caption, and throws for any other
    /// value.
    /// </summary>
    protected override string GetDisplayValue(UbloxNmeaPrecision type) => type switch
    {
        UbloxNmeaPrecision.HighPrecision => Resources.NmeaPrecision_HighPrecision,
        UbloxNmeaPrecision.Standard => Resources.NmeaPrecision_Standard,
        UbloxNmeaPrecision.Compatibility => Resources.NmeaPrecision_Compatibility,
        _ => throw new System.ArgumentOutOfRangeException(nameof(type), type, null)
    };
}
