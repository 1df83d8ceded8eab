/*
 * Exposes the NMEA decimal precision as one numeric setting limited to 1 through 8, starting at 5.
 * Refresh sends a query command and copies its parsed decimal count into that setting. Save sends
 * a set command built from the setting's current value.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Hemisphere;

internal class NmeaPrecisionConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;

    public NmeaPrecisionConfiguration(ILoggerFactory loggerFactory) : base(HemisphereConfigurations.NmeaPrecision)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        DisplayName = Resources.NmeaPrecisionConfiguration;
        Description = Resources.NmeaPrecisionDescription;
        Parameters.Add(new NumericConfigurationParameter()
        {
            MinValue = 1, 
            MaxValue = 8,
            Value = 5,
        });
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var query = new NmeaPrecisionCommand(_loggerFactory.CreateLogger<NmeaPrecisionCommand>(), query: true);
        var success = await receiver.SendCommandWithSilentFailure(query);

        // If the query fails, the parameter keeps its previous value.
        if(success)
        {
            var param = Parameters.OfType<NumericConfigurationParameter>().First();
            param.Value = query.Decimals;
        }
    }

    public override Task Save(IGnssReceiver receiver)
    {
        // First() relies on the single numeric parameter added in the constructor.
        var param = Parameters.OfType<NumericConfigurationParameter>().First();
        var command = new NmeaPrecisionCommand(_loggerFactory.CreateLogger<NmeaPrecisionCommand>(), param.Value);

        return receiver.SendCommandWithSilentFailure(command);
    }
}
