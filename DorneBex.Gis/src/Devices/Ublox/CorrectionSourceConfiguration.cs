/*
 * Exposes two checkboxes for the GNSS correction services the receiver may use, SBAS and SLAS.
 * Refresh reads both enable flags with one configuration-get command and copies them into the
 * checkboxes. Save writes both checkbox states back with one configuration-set command. Both
 * commands are marked to fail silently and are sent through the receiver's retry helper.
 */
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Ublox;

public class CorrectionSourceConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;

    public CorrectionSourceConfiguration(ILoggerFactory loggerFactory) : base((int)UbloxConfigurationKeys.CorrectionSource)
    {
        _loggerFactory = loggerFactory;
        DisplayName = Resources.EnabledCorrectionSources;
        Description = Resources.EnabledCorrectionSourcesDescription;
        SbasParameter = new CorrectionsParameter(CorrectionSourceType.SBAS);
        SlasParameter = new CorrectionsParameter(CorrectionSourceType.SLAS);

        Parameters.Add(SbasParameter);
        Parameters.Add(SlasParameter);
        // This text-only parameter has an empty name and shows an explanatory note under the two
        // checkboxes. It holds no value, and neither Refresh nor Save reads or writes it.
        Parameters.Add(new DisplayTextConfigurationParameter(string.Empty)
        {
            DisplayText = Resources.EnabledCorrectionSourcesRtkNote
        });
    }

    public static readonly ConfigurationKey SbasConfigurationKey = 0x10360004;
    public static readonly ConfigurationKey SlasConfigurationKey = 0x10370005;

    public CorrectionsParameter SbasParameter { get; }
    public CorrectionsParameter SlasParameter { get; }

    /// <summary>
    /// Both keys are requested in one command, so the two checkboxes are filled from the same
    /// reply.
    /// </summary>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), SbasConfigurationKey, SlasConfigurationKey)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
        SbasParameter.IsChecked = cmd.GetBoolean(SbasConfigurationKey);
        SlasParameter.IsChecked = cmd.GetBoolean(SlasConfigurationKey);
    }

    /// <summary>
    /// Both flags are written even if only one changed, so the receiver ends up matching the two
    /// checkboxes exactly. ConfigurationValueSetLayerFlags.All is passed as the layer selection.
    /// </summary>
    public override async Task Save(IGnssReceiver receiver)
    {
        var showSbas = SbasParameter.IsChecked;
        var showSlas = SlasParameter.IsChecked;

        var data = new ConfigurationData();
        data.AddData(SbasConfigurationKey, showSbas);
        data.AddData(SlasConfigurationKey, showSlas);

        var cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(),
                                                   data, ConfigurationValueSetLayerFlags.All)
        {
            FailSilently = true,
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
    }
}

/// <summary>
/// This checkbox is bound to one correction service. Its caption is the enum name, for example
/// SBAS, and any enum value other than SBAS or SLAS gets an empty description.
/// </summary>
public class CorrectionsParameter : CheckboxConfigurationParameter
{
    public CorrectionsParameter(CorrectionSourceType correctionOption) : base(null, false)
    {
        CorrectionOption = correctionOption;
        DisplayName = correctionOption.ToString();
        Description = GetDescription(correctionOption);
    }

    public CorrectionSourceType CorrectionOption { get; }

    private static string GetDescription(CorrectionSourceType value) => value switch
    {
        CorrectionSourceType.SBAS => Resources.SbasCorrectionOptionDescription,
        CorrectionSourceType.SLAS => Resources.SlasCorrectionOptionDescription,
        _ => string.Empty
    };
}
