using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Nmea;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Configuration for NMEA Talker ID used by Hemisphere receivers
/// </summary>
public class NmeaTalkerConfiguration : ReceiverConfiguration
{
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Creates a new Hemisphere Nmea Talker configuration
    /// </summary>
    public NmeaTalkerConfiguration(ILoggerFactory loggerFactory) : base(9)
    {
        // Each command gets its own logger, so the factory is kept in addition to this class's
        // logger.
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<NmeaTalkerConfiguration>();
        DisplayName = Properties.Resources.ActiveGNSSConstellations;
        Description = Properties.Resources.NmeaTalkerIdDescription + Environment.NewLine + Environment.NewLine + NmeaTalker.Gp.ToFullTalkerName() + ": " + Properties.Resources.GPTalkerDescription + Environment.NewLine + Environment.NewLine + NmeaTalker.Gn.ToFullTalkerName() + ": " + Properties.Resources.GNTalkerDescription;
        Parameter = new(this);
        Parameters.Add(Parameter);
    }

    /// <summary>
    /// NMEA Talker Parameter
    /// </summary>
    public NmeaTalkerParameter Parameter { get; }

    /// <summary>
    /// Check if GPS is selected
    /// </summary>
    public bool IsGpsEnabled
    {
        get
        {
            var item = Parameter.SelectedItem;
            if (item is not null && item.Item is NmeaTalker talker)
            {
                return talker == NmeaTalker.Gp;
            }
            return false;
        }
    }

    /// <summary>
    /// Check if multignss is selected
    /// </summary>
    public bool IsMultiGnssEnabled
    {
        get
        {
            var item = Parameter.SelectedItem;
            if (item is not null && item.Item is NmeaTalker talker)
            {
                return talker == NmeaTalker.Gn;
            }
            return false;
        }
    }

    /// <summary>
    /// Sets up the j-signals for gps/multignss support
    /// </summary>
    public async Task ConfigureJSignal(HemisphereReceiver receiver)
    {
        // Clear all first
        await receiver.SendCommandWithSilentFailure(JSignalCommand.WithExclude(_loggerFactory.CreateLogger<JSignalCommand>(), [JSignalCommand.JSignals.All])).ConfigureAwait(false);
        JSignalCommand.JSignals[]? signals = null;
        // Then include what we are supporting
        if (IsGpsEnabled)
        {
            signals = JSignalConfigurations.GetGpsSignalsForReceiver(receiver);
        }

        // The checks run in this order, so if both flags were true the multi-constellation set
        // would win.
        if (IsMultiGnssEnabled)
        {
            signals = JSignalConfigurations.GetCombinedSignalsForReceiver(receiver);
        }

        // With nothing selected, all signals stay excluded.
        if (signals is not null)
        {
            await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(_loggerFactory.CreateLogger<JSignalCommand>(), signals));
        }
    }

    /// <inheritdoc/>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var command = JSignalCommand.IncludeQuery(_loggerFactory.CreateLogger<JSignalCommand>());
        // Gets config on connect, useful only on refresh
        if (await ((HemisphereReceiver)receiver).SendCommandWithSilentFailure(command))
        {
            NmeaTalker? talker = null;
            // GNS3M doesn't return the subscription, so it can't be checked, so skip checking if GNSS
            if (!GeodeModelNames.IsGns3S(receiver.ReceiverModel)
                && ((HemisphereReceiver)receiver).ActiveSubscription?.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiFrequency) == false)
            {
                // GNS3S returns errors for invalid gnss signals for receivers that don't support it
                if (JSignalConfigurations.GNS3SCombinedSignals.All(signal => command.Response.Contains(signal)))
                {
                    // Multignss detected - they are all enabled
                    talker = NmeaTalker.Gn;
                }
                else if (JSignalConfigurations.GNS3SGpsSignals.All(signal => command.Response.Contains(signal)))
                {
                    // GPS detected - they are all enabled
                    talker = NmeaTalker.Gp;
                }
            }
            else if (GeodeModelNames.IsGns3M(receiver.ReceiverModel))
            {
                if (JSignalConfigurations.GNS3MCombinedSignals.All(signal => command.Response.Contains(signal)))
                {
                    // Multignss detected - they are all enabled
                    talker = NmeaTalker.Gn;
                }
                else if (JSignalConfigurations.GNS3MGpsSignals.All(signal => command.Response.Contains(signal)))
                {
                    // GPS detected - they are all enabled
                    talker = NmeaTalker.Gp;
                }
            }
            else if (GeodeModelNames.IsGns3H(receiver.ReceiverModel))
            {
                if (JSignalConfigurations.GNS3HCombinedSignals.All(signal => command.Response.Contains(signal)))
                {
                    // Multignss detected - they are all enabled
                    talker = NmeaTalker.Gn;
                }
                else if (JSignalConfigurations.GNS3HGpsSignals.All(signal => command.Response.Contains(signal)))
                {
                    // GPS detected - they are all enabled
                    talker = NmeaTalker.Gp;
                }
            }
            else if (JSignalConfigurations.GNSLegacyCombinedSignals.All(signal => command.Response.Contains(signal)))
            {
                // Multignss detected - they are all enabled
                talker = NmeaTalker.Gn;
            }
            else if (JSignalConfigurations.GNSLegacyGpsSignals.All(signal => command.Response.Contains(signal)))
            {
                // GPS detected - they are all enabled
                talker = NmeaTalker.Gp;
            }

            // If neither set is fully present, the selection is cleared and no mode is shown.
            Parameter.SelectedItem = talker.HasValue ? Parameter.AvailableItems.FirstOrDefault(i => (NmeaTalker)i.Item == talker.Value) : null;
        }
    }

    /// <inheritdoc/>
    public override async Task Save(IGnssReceiver receiver)
    {
        await ConfigureJSignal((HemisphereReceiver)receiver);
    }
}
