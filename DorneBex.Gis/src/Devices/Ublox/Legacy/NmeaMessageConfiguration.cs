using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
    /// <summary>
    /// The NMEA message output configuration for the Ublox devices
    /// </summary>
    internal class NmeaMessageConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Kept so every poll and set command built below gets its own typed logger.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds only the messages offered to the user, keyed by message type; Refresh and Save
        /// walk this map rather than the base Parameters list.
        /// </summary>
        private readonly Dictionary<UbloxNmeaMessages, UbloxNmeaMessageParameter> _parameters = new();

        /// <summary>
        /// Creates a new instance of the NmeaMessageConfiguration class
        /// </summary>
        /// <param name="loggerFactory">A logger factory</param>
        public NmeaMessageConfiguration(ILoggerFactory loggerFactory) : base(UbloxConfigurationKeys.NmeaMessages)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = _loggerFactory.CreateLogger<NmeaMessageConfiguration>();
            DisplayName = Resources.NMEAMessages;
            Description = Resources.NMEAMessagesDescription + Resources.SensorDriverNmeaMessagesNote;

            // Builds one checkbox parameter per enum value, except the ones skipped below.
            foreach (var messageType in Enum.GetValues(typeof(UbloxNmeaMessages)).Cast<UbloxNmeaMessages>())
            {
                // These message types are never offered, so Refresh never polls them and Save
                // never writes a rate for them.
                if (messageType == UbloxNmeaMessages.Gbq ||
                    messageType == UbloxNmeaMessages.Glq || 
                    messageType == UbloxNmeaMessages.Gnq || 
                    messageType == UbloxNmeaMessages.Gpq ||
                    messageType == UbloxNmeaMessages.Vlw || 
                    messageType == UbloxNmeaMessages.Txt)
                {//Q messages are switched out for P and P are not on the list for the Gussian Kalman filter, so our receiver doesn't send them.
                 //VLW is on the list for the Gussian Kalman filter, but the receiver doesn't send it.
                    continue;
                }

                // The same parameter object goes into both collections, so a check made in the UI
                // is what Save reads.
                var parameter = new UbloxNmeaMessageParameter(messageType);
                _parameters.Add(messageType, parameter);
                Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// A method that refreshes the current values of all the enabled settings
        /// </summary>
        public override async Task Refresh(IGnssReceiver receiver)
        {
            // Throws InvalidCastException if handed any receiver other than the legacy type.
            var legacyReceiver = (LegacyUbloxReceiver)receiver;

            // The send rates come back per port, so the active port must be known before any rate
            // can be read.
            if(legacyReceiver.ActivePortId == null)
            {
                _logger.LogWarning("Active port ID could not be determined. Re-requesting");
                PollPortConfigCommand command = new(_loggerFactory.CreateLogger<PollPortConfigCommand>());
                await legacyReceiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
                // May still be null if the poll fails silently; the lookup below then falls back
                // to index 3.
                legacyReceiver.ActivePortId = command.PortID;
            }

            foreach (var parameter in _parameters)
            {
                // One poll per message; a failed poll leaves that checkbox unchanged rather than
                // aborting the whole refresh.
                PollMessageConfigCommand command = new(parameter.Key, _loggerFactory.CreateLogger<PollMessageConfigCommand>());
                await legacyReceiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
                if (command.PortSendRates != null)
                {
                    // A message counts as enabled when its rate on the active port is above zero,
                    // for example a rate of 1 gives checked.
                    parameter.Value.IsChecked = command.PortSendRates[legacyReceiver.ActivePortId ?? (byte)UbloxMsgOutPort.Usb] > 0;
                }
            }
        }

        /// <summary>
        /// A method that saves any enabled settings that have a value
        /// </summary>
        public override async Task Save(IGnssReceiver receiver)
        {
            foreach (var parameter in _parameters.Values)
            {
                // Writes rate 1 for checked and 0 for unchecked, so any rate above 1 set elsewhere
                // is reset to 1.
                SetMessageRateCommand command = new SetMessageRateCommand(
                    parameter.Message,
                    (byte)(parameter.IsChecked ? 1 : 0), _loggerFactory.CreateLogger<SetMessageRateCommand>());

                // A failure here is turned into a configuration warning naming the message.
                await receiver.SendCommand(command, 
                    (_, ex) => new ConfigurationWarningException(
                        string.Format(Resources.FailedToSaveUpdateRate, parameter.DisplayName),
                        string.Format(Resources.FailedToSetUpdateRate, parameter.DisplayName)))
                    .ConfigureAwait(false);
                _logger.LogInformation("Setting {Message} message enabled: {IsChecked}", parameter.Message, parameter.IsChecked);
            }
        }
    }
}
