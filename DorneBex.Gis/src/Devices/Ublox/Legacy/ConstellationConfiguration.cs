/*
 * Exposes a uBlox receiver's GNSS constellation selection as a set of on/off checkbox parameters,
 * one per supported constellation. The constructor builds the checkboxes from the
 * GnssConstellations enum and skips Galileo, BeiDou, IMES and QZSS. Refresh polls the receiver's
 * current GNSS configuration and copies each reported block's enable flag onto the matching
 * checkbox. Save polls again, compares each checkbox with the reported blocks, and sends a
 * CFG-GNSS command. That command reuses the receiver's existing tracking-channel count and carries
 * a block only for constellations whose state differs. Both Refresh and Save require the receiver
 * to be a LegacyUbloxReceiver.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Represents a configuration for selecting which GNSS constellations should be used
/// by a uBlox receiver.
/// </summary>
public class ConstellationConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// Kept so Save can create a typed logger for each GnssSystemConfigurationCommand it builds.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates an instance for a <see cref="ConstellationConfiguration"/>.
    /// </summary>
    public ConstellationConfiguration(ILoggerFactory loggerFactory)
        : base(7)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<ConstellationConfiguration>();

        DisplayName = Resources.GnssConstellations;
        Description = Resources.GnssConstellationsDescription;

        // Enumerates every declared constellation. Each value that survives the skip below must
        // also be handled by ConvertToDisplay and GetDescription, which throw
        // ArgumentOutOfRangeException for unlisted values and so would make construction fail.
        foreach (GnssConstellations id in Enum.GetValues(typeof(GnssConstellations))
                     .Cast<GnssConstellations>())
        {
            // Not supported
            if (id is GnssConstellations.Galileo or
                GnssConstellations.BeiDou or
                GnssConstellations.Imes or
                GnssConstellations.Qzss)
            {
                // Skipped constellations get no checkbox, so Refresh ignores their reported blocks
                // and Save never sends a block for them.
                continue;
            }

            // The enum value becomes the checkbox ID, which Refresh and Save match against
            // GnssSystemConfigBlock.GnssId; the box starts unchecked until Refresh runs.
            var p = new CheckboxConfigurationParameter<GnssConstellations>(
                id, ConvertToDisplay(id),
                false,
                "ON",
                "OFF")
            {
                Description = GetDescription(id)
            };

            Parameters.Add(p);
        }
    }

    /// <inheritdoc />
    public override async Task Refresh(IGnssReceiver receiver)
    {
        // Uncheck all
        foreach (CheckboxConfigurationParameter p in Parameters.OfType<CheckboxConfigurationParameter>())
        {
            // Clearing first means any constellation the receiver does not report ends up
            // unchecked instead of keeping a state from an earlier refresh.
            p.IsChecked = false;
        }

        // The cast throws InvalidCastException for any other IGnssReceiver implementation.
        var ubxReceiver = (LegacyUbloxReceiver)receiver;
        PollGnssSystemConfigurationCommand cfgRsp = await ubxReceiver.RetrieveGnssConstellations();

        // Both the block array and the block count must be present. Otherwise the reply is treated
        // as a failed poll and the exception below is thrown, with every checkbox already cleared.
        if (cfgRsp.ConfigBlocks != null && cfgRsp.NumberOfConfigurationBlocks.HasValue)
        {
            // Check based on current settings
            foreach (GnssSystemConfigBlock block in cfgRsp.ConfigBlocks)
            {
                // Blocks for constellations without a checkbox, such as the skipped ones, find no
                // match and are ignored.
                CheckboxConfigurationParameter<GnssConstellations>? p =
                    Parameters.OfType<CheckboxConfigurationParameter<GnssConstellations>>()
                        .FirstOrDefault(c => c.ID == block.GnssId);
                if (p != null)
                {
                    p.IsChecked = block.Enable;
                }
            }

            return;
        }

        throw new ReceiverCommandFailedException($"Failed to refresh {DisplayName}", cfgRsp);
    }

    /// <inheritdoc />
    public override async Task Save(IGnssReceiver receiver)
    {
        var ubxReceiver = (LegacyUbloxReceiver)receiver;

        // Need to retrieve existing number of tracking channels
        PollGnssSystemConfigurationCommand configResponse = await ubxReceiver.RetrieveGnssConstellations();
        // The current tracking-channel count is needed because the CFG-GNSS command writes it
        // again; without it nothing is sent and the exception carries the poll reply.
        if (configResponse == null || configResponse.NumberOfTrackingChannelsToUse == null)
        {
            throw new ReceiverCommandFailedException(
                $"Failed to save {DisplayName} because existing GNSS configuration could not be retrieved",
                configResponse);
        }

        // Collects only the constellations whose requested state differs from the receiver's, so
        // unchanged systems are left out of the command.
        var blocks = new List<GnssSystemConfigBlock>();
        foreach (CheckboxConfigurationParameter<GnssConstellations> parameter in Parameters
                     .OfType<CheckboxConfigurationParameter<GnssConstellations>>())
        {
            // If both the UI and config response say this is disabled, then continue as nothing changes
            if (!parameter.IsChecked && !configResponse.ConfigBlocks.Any(b => b.GnssId == parameter.ID))
            {
                // An unchecked box for a constellation the receiver does not list at all needs no
                // block.
                continue;
            }

            // If both the UI and config response agree on the state, then continue as nothing changes
            GnssSystemConfigBlock currentBlock = configResponse.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
            // Example: the receiver reports GLONASS enabled and the box is checked, so no block is
            // added; if the box were unchecked, a disabling block would be added below.
            if (currentBlock.GnssId == parameter.ID && currentBlock.Enable == parameter.IsChecked)
            {
                continue;
            }

            _logger.LogInformation("Changing GNSS system {Id} to {State}", parameter.ID,
                parameter.IsChecked ? "ENABLED" : "DISABLED");

            // Reserved and maximum channel counts and the signal mask come from the fixed tables
            // below, not from the polled block. Enabling GLONASS, for instance, adds a block with
            // 7 reserved channels, 16 maximum, enabled, and mask 1.
            blocks.Add(new GnssSystemConfigBlock((byte)parameter.ID, GetMinTracking(parameter.ID),
                GetMaxTracking(parameter.ID), parameter.IsChecked, GetSignalConfigurationMask(parameter.ID)));
        }

        // When no checkbox differs, the command is still built and sent, with a block count of
        // zero.
        var state = new GnssSystemConfigurationCommand(configResponse.NumberOfTrackingChannelsToUse.Value,
            _loggerFactory.CreateLogger<GnssSystemConfigurationCommand>(), blocks.ToArray());
        await receiver.SendCommandWithSilentFailure(state)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Maps each of the seven listed constellations to its localized display name.
    /// </summary>
    private string ConvertToDisplay(GnssConstellations value)
    {
        switch (value)
        {
            case GnssConstellations.Gps:
                return Resources.GPS;
            case GnssConstellations.Sbas:
                return Resources.SBAS;
            case GnssConstellations.Galileo:
                return Resources.Galileo;
            case GnssConstellations.BeiDou:
                return Resources.BeiDou;
            case GnssConstellations.Imes:
                return Resources.IMES;
            case GnssConstellations.Qzss:
                return Resources.QZSS;
            case GnssConstellations.Glonass:
                return Resources.GLONASS;
            default:
                throw new ArgumentOutOfRangeException(nameof(value), value, null);
        }
    }

    /// <summary>
    /// Maps each listed constellation to its localized description; SBAS uses the uBlox-specific
    /// text.
    /// </summary>
    private string GetDescription(GnssConstellations value)
    {
        switch (value)
        {
            case GnssConstellations.Gps:
                return Resources.GpsDescription;
            case GnssConstellations.Sbas:
                return Resources.SBASUbloxDescription;
            case GnssConstellations.Galileo:
                return Resources.GalileoDescription;
            case GnssConstellations.BeiDou:
                return Resources.BeiDouDescription;
            case GnssConstellations.Imes:
                return Resources.IMESDescription;
            case GnssConstellations.Qzss:
                return Resources.QZSSDescription;
            case GnssConstellations.Glonass:
                return Resources.GLONASSDescription;
            default:
                throw new ArgumentOutOfRangeException(nameof(value), value, null);
        }
    }

    /// <summary>
    /// Maximum tracking channels, written as a block's third byte; only an enum value outside the
    /// seven listed throws.
    /// </summary>
    private byte GetMaxTracking(GnssConstellations id)
    {
        switch (id)
        {
            case GnssConstellations.Gps:
                return 16;
            case GnssConstellations.Sbas:
                return 3;
            case GnssConstellations.Galileo:
                return 4;
            case GnssConstellations.BeiDou:
                return 16;
            case GnssConstellations.Imes:
                return 5;
            case GnssConstellations.Qzss:
                return 5;
            case GnssConstellations.Glonass:
                return 16;
            default:
                throw new ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }

    /// <summary>
    /// Reserved tracking channels, passed as the second argument of GnssSystemConfigBlock and
    /// written as a block's second byte.
    /// </summary>
    private byte GetMinTracking(GnssConstellations id)
    {
        switch (id)
        {
            case GnssConstellations.Gps:
                return 7;
            case GnssConstellations.Sbas:
                return 1;
            case GnssConstellations.Galileo:
                return 0;
            case GnssConstellations.BeiDou:
                return 7;
            case GnssConstellations.Imes:
                return 0;
            case GnssConstellations.Qzss:
                return 0;
            case GnssConstellations.Glonass:
                return 7;
            default:
                throw new ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }

    /// <summary>
    /// Signal configuration mask byte for each block; QZSS is the only listed system not given 1.
    /// </summary>
    private byte GetSignalConfigurationMask(GnssConstellations id)
    {
        switch (id)
        {
            case GnssConstellations.Gps:
                return 1;
            case GnssConstellations.Sbas:
                return 1;
            case GnssConstellations.Galileo:
                return 1;
            case GnssConstellations.BeiDou:
                return 1;
            case GnssConstellations.Imes:
                return 1;
            case GnssConstellations.Qzss:
                return 5;
            case GnssConstellations.Glonass:
                return 1;
            default:
                throw new ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }
}
