/*
 * Exposes the receiver's mask angle as one numeric parameter limited to 0–59 degrees. Refresh and
 * Save both read the mask from the receiver's active configuration and use it only when that
 * result is not expired. Save sends a mask command only when the stored mask is unknown or differs
 * from the parameter. Afterwards it expires the active configuration so that the next read fetches
 * it again.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// This configuration is to handle the cross firmware support for Mask Angle.
/// </summary>
internal class MaskAngleConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public MaskAngleConfiguration(ILoggerFactory loggerFactory) : base(4)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<MaskAngleConfiguration>();
        DisplayName = Resources.MaskAngle;
        Description = Resources.MaskAngleDescription;
        Parameters.Add(new NumericConfigurationParameter(5)
        {
            MinValue = 0,
            MaxValue = 59,
            ImperialUnits = Core.Units.Unit.Degrees,
            MetricUnits = Core.Units.Unit.Degrees
        });
    }
    
    public override async Task Refresh(IGnssReceiver receiver)
    {
        // Receivers of any other type throw InvalidCastException here and in Save.
        var hsrRec = (HemisphereReceiver)receiver;
        var jshow = await hsrRec.GetValidActiveConfiguration().ConfigureAwait(false);
        int? mask = null;

        if (jshow is { Expired: false })
        {
            mask = jshow.Response.GetMask();
        }

        // Relies on the parameter added in the constructor being first in Parameters.
        var parameter = (NumericConfigurationParameter)Parameters.First();

        if (mask.HasValue)
        {
            parameter.Value = mask.Value;
        }
        else
        {
            _logger.LogWarning("Failed to determine mask angle");
        }
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        var hsrRec = (HemisphereReceiver)receiver;
        var jshow = await hsrRec.GetValidActiveConfiguration().ConfigureAwait(false);
        int? mask = null;

        if (jshow is { Expired: false })
        {
            mask = jshow.Response.GetMask();
        }

        var parameter = (NumericConfigurationParameter)Parameters.First();

        // For example, a stored mask of 10 with a parameter value of 10 sends nothing, while a
        // value of 15 or an unreadable mask sends the new value.
        if (mask is null || parameter.Value != mask)
        {
            await receiver
                .SendCommandWithSilentFailure(new JMaskCommand(_loggerFactory.CreateLogger<JMaskCommand>()).WithValue(parameter.Value))
                .ConfigureAwait(false);
        }

        ((HemisphereReceiver?)receiver)?.ExpireActiveConfiguration();
    }
}
