/*
 * Presents one on/off checkbox per supported GNSS constellation, fills the checkboxes from a
 * u-blox receiver and writes back only the ones that changed. The constructor builds a checkbox
 * for each enum value, skipping Galileo, BeiDou, IMES and QZSS. Refresh clears every checkbox,
 * then sets those that have a matching config block from RetrieveGnssConstellations. Save fetches
 * the same configuration again, compares each checkbox with its saved block, and sends one
 * GnssSystemConfigurationCommand holding just the changed blocks, filled from the lookup tables at
 * the end. Refresh and Save both cast the receiver to UbloxReceiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ConstellationConfiguration : ReceiverConfiguration
    {
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// _logger records the per-constellation changes in Save, and _loggerFactory creates the
        /// logger passed to the command that Save sends.
        /// </summary>
        private readonly ILogger _logger;
        public ConstellationConfiguration(ILoggerFactory loggerFactory) : base(7)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<ConstellationConfiguration>();

            DisplayName = Resources.GnssConstellations;
            Description = Resources.GnssConstellationsDescription;
            // Every enum value not skipped below becomes a checkbox; a value missing from
            // ConvertToDisplay or GetDescription makes the constructor throw
            // ArgumentOutOfRangeException.
            IEnumerable<GnssConstellations> systems = Enum.GetValues(typeof(GnssConstellations)).Cast<GnssConstellations>();
            foreach (GnssConstellations system in systems)
            {
                if (system == GnssConstellations.Galileo || system == GnssConstellations.BeiDou ||
                    system == GnssConstellations.Imes || system == GnssConstellations.Qzss)
                {
                    // These are experimental constellations we do not support changing
                    continue;
                }
                // The ID is the enum value itself, which Refresh and Save match against the block
                // GnssId; each box starts unchecked with ON/OFF labels.
                CheckboxConfigurationParameter<GnssConstellations> param =
                    new CheckboxConfigurationParameter<GnssConstellations>(system, ConvertToDisplay(system), false,
                        "ON",
                        "OFF")
                    {
                        Description = GetDescription(system)
                    };
                Parameters.Add(param);
            }
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            // Clearing first means a constellation with no block in the reply reads as off instead
            // of keeping its old state.
            foreach (CheckboxConfigurationParameter item in Parameters.OfType<CheckboxConfigurationParameter>())
            {
                item.IsChecked = false;
            }
            // Query GNSS UbloxConstellations
            UbloxReceiver ubloxReceiver = (UbloxReceiver) receiver;
            PollGnssSystemConfigurationCommand cmd = await ubloxReceiver.RetrieveGnssConstellations();
            // A reply without blocks or without a block count is treated as a failure, and after
            // the throw every checkbox stays unchecked from the reset above.
            if (cmd.ConfigBlocks == null || !cmd.NumberOfConfigurationBlocks.HasValue)
            {
                throw new ReceiverCommandFailedException($"Failed to refresh {DisplayName}", cmd);
            }
            foreach (GnssSystemConfigBlock block in cmd.ConfigBlocks)
            {
                // Blocks for skipped constellations, such as Galileo, find no checkbox and are
                // ignored.
                CheckboxConfigurationParameter<GnssConstellations> queryParam =
                    Parameters
                        .OfType<CheckboxConfigurationParameter<GnssConstellations>>()
                        .FirstOrDefault(c => c.ID == block.GnssId);
                if (queryParam != null)
                {
                    queryParam.IsChecked = block.Enable;
                }
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            // This cast, like the one in Refresh, throws InvalidCastException for a receiver of
            // any other type.
            UbloxReceiver ubloxReceiver = (UbloxReceiver) receiver;
            // Reading the current configuration again, instead of using the values Refresh loaded,
            // keeps the comparison tied to what the receiver holds now.
            PollGnssSystemConfigurationCommand savedConfig = await ubloxReceiver.RetrieveGnssConstellations();
            // The saved tracking channel count is reused unchanged in the command below, so it
            // must be present.
            if (savedConfig == null || !savedConfig.NumberOfTrackingChannelsToUse.HasValue)
            {
                throw new ReceiverCommandFailedException($"Failed to save {DisplayName} because existing GNSS configuration could not be retrieved", savedConfig);
            }
            
            List<GnssSystemConfigBlock> configBlocks = new List<GnssSystemConfigBlock>();
            foreach (CheckboxConfigurationParameter<GnssConstellations> parameter in Parameters
                .OfType<CheckboxConfigurationParameter<GnssConstellations>>())
            {
                bool dirty;
                // An unchecked box is written only when its saved block exists and is enabled; the
                // GnssId test cannot be true here because the matching block was found above.
                if (parameter.IsChecked == false)
                {
                    if (savedConfig.ConfigBlocks.All(b => b.GnssId != parameter.ID))
                    {
                        // If its not already here, we dont know what to set its min and max to
                        continue;
                    }
                    GnssSystemConfigBlock saved = savedConfig.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    dirty = saved.GnssId != parameter.ID || saved.Enable;
                }
                else
                {
                    // A checked box is written when its saved block is not enabled; unlike the
                    // unchecked branch, no early skip is taken when no block matches.
                    GnssSystemConfigBlock saved = savedConfig.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    dirty = saved.GnssId != parameter.ID || !saved.Enable;
                }

                // Example: GPS saved as enabled with its box cleared is dirty, and becomes a block
                // with enable false, min 7, max 16 and mask 0x01.
                if (dirty)
                {
                    _logger.LogInformation("Changing GNSS system {Id} to {State}", parameter.ID,
                        parameter.IsChecked ? "ENABLED" : "DISABLED");
                    // Min and max come from the lookup tables below, not from the saved block, so
                    // a change also resets those limits.
                    configBlocks.Add(new GnssSystemConfigBlock((byte) parameter.ID, GetMinTracking(parameter.ID),
                        GetMaxTracking(parameter.ID), parameter.IsChecked, GetSignalConfigurationMask(parameter.ID)));
                }
            }
            
            // Only dirty blocks are sent; when nothing changed, the command still goes out with an
            // empty block array.
            GnssSystemConfigurationCommand cmd = new GnssSystemConfigurationCommand(savedConfig.NumberOfTrackingChannelsToUse.Value, _loggerFactory.CreateLogger<GnssSystemConfigurationCommand>(), configBlocks.ToArray());
            await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
        }

        private string ConvertToDisplay(GnssConstellations value)
        {
            // Names exist for the skipped constellations too; GPS, SBAS and GLONASS come from
            // localized resources, and the others are fixed text.
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GPS;
                case GnssConstellations.Sbas:
                    return Resources.SBAS;
                case GnssConstellations.Galileo:
                    return "Galileo";
                case GnssConstellations.BeiDou:
                    return "BeiDou";
                case GnssConstellations.Imes:
                    return "IMES";
                case GnssConstellations.Qzss:
                    return "QZSS";
                case GnssConstellations.Glonass:
                    return Resources.GLONASS;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        private string GetDescription(GnssConstellations value)
        {
            // As with the names, only the GPS, SBAS and GLONASS descriptions are localized
            // resources.
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GpsDescription;
                case GnssConstellations.Sbas:
                    return Resources.SBASUbloxDescription;
                case GnssConstellations.Galileo:
                    return "Galileo is the global navigation satellite system (GNSS) that is currently being created by the European Union (EU) through the European Space Agency (ESA)";
                case GnssConstellations.BeiDou:
                    return "BeiDou is a GNSS operated by China.";
                case GnssConstellations.Imes:
                    return "The Indoor MEssaging System (IMES) is an extension to the QZSS specification.";
                case GnssConstellations.Qzss:
                    return "The Quasi Zenith Satellite System (QZSS) is a regional satellite augmentation system operated by Japan Aerospace Exploration Agency(JAXA).It is intended as an enhancement to GPS, to increase availability and positional accuracy.";
                case GnssConstellations.Glonass:
                    return Resources.GLONASSDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        private byte GetMaxTracking(GnssConstellations id)
        {
            // Maximum tracking channels per constellation are 16 for GPS, BeiDou and GLONASS, 3
            // for SBAS, 4 for Galileo, and 5 for IMES and QZSS.
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x10;
                case GnssConstellations.Sbas:
                    return 0x03;
                case GnssConstellations.Galileo:
                    return 0x04;
                case GnssConstellations.BeiDou:
                    return 0x10;
                case GnssConstellations.Imes:
                    return 0x05;
                case GnssConstellations.Qzss:
                    return 0x05;
                case GnssConstellations.Glonass:
                    return 0x10;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }

        private byte GetMinTracking(GnssConstellations id)
        {
            // Minimum tracking channels, paired with the maxima above: GPS, BeiDou and GLONASS
            // reserve 7, SBAS reserves 1, and the rest reserve 0.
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

        private byte GetSignalConfigurationMask(GnssConstellations id)
        {
            // bit 0 is set to 1 to enable the GNSS signal configuration
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x01;
                case GnssConstellations.Sbas:
                    return 0x01;
                case GnssConstellations.Galileo:
                    return 0x01;
                case GnssConstellations.BeiDou:
                    return 0x01;
                case GnssConstellations.Imes:
                    return 0x01;
                case GnssConstellations.Qzss:
                    return 0x05; // Bit 0 =1 to enable GNSS signal configuration bit 2 = 1 to enable QZSS L1CA
                case GnssConstellations.Glonass:
                    return 0x01;
            }

            // Values with no case fall out of the switch to this throw, which matches the default
            // cases in the other tables.
            throw new ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }
}
