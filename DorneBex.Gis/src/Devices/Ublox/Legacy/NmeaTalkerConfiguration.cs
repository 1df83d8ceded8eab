/*
 * Reads and writes the receiver's NMEA main talker ID through a single pick-list parameter.
 * Refresh polls the NMEA protocol settings, keeps that poll command in _refreshCommand and selects
 * the reported main talker ID. Save reuses the polled fields, polling again only when no earlier
 * poll supplied a filter value. It then sends a configure command that takes the talker ID and its
 * flag from the selection and copies every other field from the poll. Send failures, missing poll
 * fields and a missing acknowledgement are all raised as ReceiverCommandFailedException.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
    /// <summary>
    /// A talker ID setting parameter
    /// </summary>
    internal class NmeaTalkerConfiguration : ReceiverConfiguration
    {
        private readonly UbloxNmeaTalkerParameter _nmeaTalkerParameter;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by Refresh and Save, so Save can write back the current device values for fields
        /// this parameter does not edit; it is null until the first Refresh or Save.
        /// </summary>
        private PollNmeaProtocolCommand _refreshCommand;

        /// <summary>
        /// Instantiates a new instance of the NmeaTalkerConfiguration class
        /// </summary>
        /// <param name="loggerFactory">A factory used to build loggers</param>
        public NmeaTalkerConfiguration(ILoggerFactory loggerFactory) : base(UbloxConfigurationKeys.NmeaTalker)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = _loggerFactory.CreateLogger<NmeaTalkerConfiguration>();
            DisplayName = Resources.NmeaTalkerId;
            Description = Resources.NmeaTalkerIdDescription;

            // The parameter's selected item is the value that Save writes to the device.
            _nmeaTalkerParameter = new UbloxNmeaTalkerParameter(this);
            Parameters.Add(_nmeaTalkerParameter);
        }

        /// <summary>
        /// A method that refreshes the current value of the NMEA talker ID setting
        /// </summary>
        /// <param name="receiver">The receiver that this setting is for</param>
        public override async Task Refresh(IGnssReceiver receiver)
        {
            _refreshCommand = new PollNmeaProtocolCommand(_loggerFactory.CreateLogger<PollNmeaProtocolCommand>());

            try
            {
                await receiver.SendCommand(_refreshCommand).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new ReceiverCommandFailedException(
                    "Failed to refresh NMEA protocol", ex, _refreshCommand);
            }

            // Both talker IDs must be present for the poll to count as a good read, even though
            // only the main ID is used below.
            if (_refreshCommand.MainTalkerId == null || _refreshCommand.GsvTalkerId == null)
            {
                throw new ReceiverCommandFailedException(
                    "Failed to refresh NMEA protocol", _refreshCommand);
            }

            // The raw byte is cast straight to the enum, so the selection relies on the enum
            // values matching the device's byte values.
            NmeaTalkerIds selectedTalkerId = (NmeaTalkerIds)_refreshCommand.MainTalkerId.Value;
            _logger.LogInformation("Current talker ID: {Id}", selectedTalkerId);
            _nmeaTalkerParameter.Select(selectedTalkerId);
        }

        /// <summary>
        /// A method that saves this value to device
        /// </summary>
        public override async Task Save(IGnssReceiver receiver)
        {
            // A poll left over from an earlier Refresh is reused as-is; a new poll is sent only if
            // there was none or it returned no filter.
            if (_refreshCommand == null ||
                _refreshCommand.Filter == null)
            {
                _refreshCommand = new PollNmeaProtocolCommand(_loggerFactory.CreateLogger<PollNmeaProtocolCommand>());
                try
                {
                    await receiver.SendCommand(_refreshCommand).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new ReceiverCommandFailedException(
                        "Failed to refresh the NMEA protocol so that the command could be saved", ex, _refreshCommand);
                }
            }

            // Every value passed to the configure command is read through .Value, so each one must
            // be present; this check turns a missing field into a command failure before any write
            // happens.
            if (_refreshCommand.Filter == null ||
                _refreshCommand.NmeaVersionByte == null ||
                _refreshCommand.MaxNumSv == null ||
                _refreshCommand.Flags == null ||
                _refreshCommand.GnssToFilter == null ||
                _refreshCommand.SvNumbering == null ||
                _refreshCommand.MainTalkerId == null ||
                _refreshCommand.GsvTalkerId == null)
            {
                throw new ReceiverCommandFailedException(
                    "Failed to refresh the NMEA protocol so that the command could be saved", _refreshCommand);
            }

            var talkerId = (NmeaTalkerIds)_nmeaTalkerParameter.SelectedItem.Item;
            byte mainTalkerId = (byte)talkerId;
            // The flag is 0 for Auto and 1 for any fixed ID; for example, selecting Gp sends
            // (byte)Gp as the main ID with a flag of 1.
            byte mainSpoofTalkerId = (byte)(talkerId == NmeaTalkerIds.Auto? 0 : 1);

            _logger.LogInformation("Updating talker ID to {Id}", talkerId);
            var commandToSave = new ConfigureNmeaProtocolCommand(
                _refreshCommand.Filter.Value,
                _refreshCommand.NmeaVersionByte.Value,
                _refreshCommand.MaxNumSv.Value,
                _refreshCommand.Flags.Value,
                _refreshCommand.GnssToFilter.Value,
                _refreshCommand.SvNumbering.Value,
                mainTalkerId,
                mainSpoofTalkerId,
                _refreshCommand.BdsTalkerId,
                _loggerFactory.CreateLogger<ConfigureNmeaProtocolCommand>());

            try
            {
                await receiver.SendCommand(commandToSave).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new ReceiverCommandFailedException(
                    "Failed to set the NMEA protocol. Command was not acknowledged", ex, commandToSave);
            }

            // A send that completes is not enough: a null (no reply) or false acknowledgement also
            // counts as a failed save.
            if (commandToSave.Acknowledged == null || commandToSave.Acknowledged != true)
            {
                throw new ReceiverCommandFailedException(
                    "Failed to set the NMEA protocol. Command was not acknowledged", commandToSave);
            }
        }
    }
}
