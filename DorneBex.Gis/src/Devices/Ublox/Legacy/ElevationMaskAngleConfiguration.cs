using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Represents a configuration for setting the elevation mask angle on a uBlox receiver.
/// </summary>
public class ElevationMaskAngleConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Creates an instance of a <see cref="ElevationMaskAngleConfiguration"/>.
    /// </summary>
    public ElevationMaskAngleConfiguration(ILoggerFactory loggerFactory)
        : base(5)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        DisplayName = Resources.ElevationMaskAngle;
        Description = Resources.ElevationMaskAngleDescription;

        // Default of 5 degrees, limited to 0..60 so that the sbyte cast in Save cannot overflow.
        MaskAngleParameter = new NumericConfigurationParameter(5, null, null)
        {
            MinValue = 0,
            MaxValue = 60
        };

        Parameters.Add(MaskAngleParameter);
    }

    /// <summary>
    /// The mask angle parameter
    /// </summary>
    public NumericConfigurationParameter MaskAngleParameter { get; }

    /// <inheritdoc />
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var ubxReceiver = (LegacyUbloxReceiver)receiver;
        PollNavigationEngineSettingsCommand cfgRsp =
            await ubxReceiver
                .RetrieveEngineSettings();
        // A reply without a minimum elevation counts as a failed refresh; the parameter keeps its
        // previous value.
        if (cfgRsp.MinElevation == null)
        {
            throw new ReceiverCommandFailedException("Failed to refresh elevation mask", cfgRsp);
        }

        MaskAngleParameter.Value = cfgRsp.MinElevation.Value;
    }

    /// <inheritdoc />
    public override Task Save(IGnssReceiver receiver)
    {
        // Only the minimum elevation is set; every other engine setting is passed as null.
        var cmd = new NavigationEngineSettingsCommand(
            _loggerFactory.CreateLogger<NavigationEngineSettingsCommand>(),
            null /* no platform */, 
            null /* no fix mode */,
            (sbyte)MaskAngleParameter.Value /* min elevation*/, 
            null /* no dgps tout */, 
            null /* no pdop */);
        // Failures are not raised to the caller, so a rejected save is not reported here.
        return (receiver.SendCommandWithSilentFailure(cmd));
    }
}
