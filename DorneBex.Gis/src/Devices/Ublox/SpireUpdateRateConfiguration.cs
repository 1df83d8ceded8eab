using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// The update rate of a receiver whose NMEA output is managed by a
/// <see cref="UbloxNmeaConfigurationManager"/>: choosing a rate applies that rate's sentence policy,
/// and saving writes the rate and the sentences in the order the manager decides.
/// </summary>
public class SpireUpdateRateConfiguration : ReceiverConfiguration
{
    private readonly ILogger<SpireUpdateRateConfiguration> _logger;
    private readonly UbloxNmeaConfigurationManager _nmeaConfigurationManager;

    public SpireUpdateRateConfiguration(UbloxNmeaConfigurationManager nmeaConfigurationManager, ILogger<SpireUpdateRateConfiguration> logger)
        : base((int)UbloxConfigurationKeys.UpdateRate)
    {
        _nmeaConfigurationManager = nmeaConfigurationManager;
        _logger = logger;
        DisplayName = Resources.UpdateRate;
        Description = Resources.UpdateRateDescription;
        Parameter = new ReceiverUpdateRateParameter(this);
        Parameters.Add(Parameter);
    }

    public ReceiverUpdateRateParameter Parameter { get; }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        await _nmeaConfigurationManager.RefreshUpdateRate(receiver).ConfigureAwait(false);
        Parameter.Select(_nmeaConfigurationManager.UpdateRate);
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        if (Parameter.SelectedItem == null)
        {
            _logger.LogWarning("No update rate selected to save");
            return;
        }

        _nmeaConfigurationManager.SetUpdateRate((ReceiverUpdateRates)Parameter.SelectedItem.Item);
        await _nmeaConfigurationManager.Save(receiver).ConfigureAwait(false);
    }
}
