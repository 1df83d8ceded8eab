/*
 * Reads and writes the output rate of a Hemisphere receiver's ASCII and binary messages through a
 * single pick-list parameter. Refresh takes the active JSHOW configuration, keeps the ASC and BIN
 * responses for the port being configured, and selects the pick-list item matching the fastest
 * rate among them. Save sends a JASC or JBIN command for each such message whose rate differs from
 * the selection, capping the rate per message and by the active subscription, then expires the
 * active configuration. MaximumRate is set by Refresh and read by the parameter's eligibility
 * check, so the offered items follow the subscription.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class UpdateRateConfiguration : ReceiverConfiguration
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        public UpdateRateConfiguration(ILoggerFactory loggerFactory) : base(2)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = _loggerFactory.CreateLogger<UpdateRateConfiguration>();

            DisplayName = Properties.Resources.UpdateRate;
            Description = Properties.Resources.UpdateRateDescription;

            Parameters.Add(new ReceiverUpdateRateParameter(this));
        }

        /// <summary>
        /// Highest rate the pick list may offer; null means no cap, and it is only set when the
        /// receiver has an active subscription.
        /// </summary>
        public ReceiverUpdateRates? MaximumRate { get; set; }

        /// <summary>
        /// Gets the rate actually sent for one message: the per-message cap first, then the
        /// subscription limit, taking the lower. Example: an RMC request for Twenty becomes Ten,
        /// and a subscription maximum of Five then lowers it to Five. Throws InvalidCastException
        /// if the cap is above One and the receiver is not a HemisphereReceiver.
        /// </summary>
        protected internal static ReceiverUpdateRates GetMaxAllowedRate(string commandId, IGnssReceiver receiver, ReceiverUpdateRates updateRate)
        {
            var maxAllowedByMessage = GetMaximumAllowedMessageRate(commandId, updateRate);
            // At One or below, the subscription cannot lower the value any further, so it is not
            // consulted.
            if (maxAllowedByMessage <= ReceiverUpdateRates.One)
                return maxAllowedByMessage;

            var hemisphere = (HemisphereReceiver)receiver;
            if (hemisphere.ActiveSubscription == null)
                return maxAllowedByMessage;
            var maxSupported = hemisphere.ActiveSubscription.GetMaxUpdateRate(hemisphere);
            return maxSupported < maxAllowedByMessage ? maxSupported : maxAllowedByMessage;
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so one failing message does not stop Save's loop
        /// over the remaining responses.
        /// </summary>
        private async Task ChangeConfigurationUpdateRate(HemisphereReceiver hemisphere, JshowCommand.JshowType type, JshowResponse response, string selectedPort, ReceiverUpdateRates updateRate)
        {
            try
            {
                var commandId = string.Empty;
                var successful = false;

                // Only ASC and BIN responses carry a message id in Data[0]; any other type, or a
                // response from another port, leaves successful false and returns.
                if (type == JshowCommand.JshowType.Asc || type == JshowCommand.JshowType.Bin)
                {
                    commandId = response.Data[0];
                    successful = hemisphere.IsJshowDataFromSelectedPort(response, selectedPort);
                }

                if (!successful)
                {
                    return;
                }

                // Field 1 of the JSHOW response is the message's current rate, used by SendCommand
                // to skip unchanged messages.
                var existingUpdateRate = response.GetDouble(1);

                await SendCommand(commandId, hemisphere, updateRate, existingUpdateRate, type).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to change update rate for {Response}", response);
            }
        }

        /// <summary>
        /// Caps a requested rate by message id using substring tests. Listed ids are held to One or
        /// lower, ids containing RMC to Ten, and all others pass through unchanged. Because the
        /// tests are substring matches, an id such as "GPGSV" matches GSV, and the BIN pairs match
        /// any id containing both BIN and that digit string anywhere.
        /// </summary>
        private static ReceiverUpdateRates GetMaximumAllowedMessageRate(
            string commandId,
            ReceiverUpdateRates updateRate)
        {
            if (commandId.Contains("ALM") ||
                commandId.Contains("DTM") ||
                commandId.Contains("GBS") ||
                commandId.Contains("GSA") ||
                commandId.Contains("GST") ||
                commandId.Contains("GSV") ||
                commandId.Contains("RRE") ||
                commandId.Contains("INTLT") ||
                commandId.Contains("GRS") ||
                commandId.Contains("D1") ||
                (commandId.Contains("BIN") && commandId.Contains("2")) ||
                (commandId.Contains("BIN") && commandId.Contains("35")) ||
                (commandId.Contains("BIN") && commandId.Contains("36")) ||
                (commandId.Contains("BIN") && commandId.Contains("62")) ||
                (commandId.Contains("BIN") && commandId.Contains("65")) ||
                (commandId.Contains("BIN") && commandId.Contains("69")) ||
                (commandId.Contains("BIN") && commandId.Contains("80")) ||
                (commandId.Contains("BIN") && commandId.Contains("89")) ||
                (commandId.Contains("BIN") && commandId.Contains("92")) ||
                (commandId.Contains("BIN") && commandId.Contains("94")) ||
                (commandId.Contains("BIN") && commandId.Contains("95")) ||
                (commandId.Contains("BIN") && commandId.Contains("98")) ||
                (commandId.Contains("BIN") && commandId.Contains("99")) ||
                (commandId.Contains("BIN") && commandId.Contains("100")))
            {
                // Lower rates, such as Zero, are returned as they are; only faster rates are
                // lowered to One.
                return updateRate > ReceiverUpdateRates.One ? ReceiverUpdateRates.One : updateRate;
            }
            else if (commandId.Contains("RMC"))
            {
                updateRate = updateRate > ReceiverUpdateRates.Ten ? ReceiverUpdateRates.Ten : updateRate;
            }
            return updateRate;
        }

        /// <summary>
        /// Returns the fastest rate among the qualifying responses: ASC messages whose id starts
        /// with G (in any case) and every BIN message on the selected port. Example: GPGGA at 5 and
        /// GPGSV at 1 give 5.
        /// </summary>
        private static double GetUpdateRateFromConfiguration(JshowCommand configuration, HemisphereReceiver hemisphere)
        {
            // Update rate of port being configured
            string selectedPort = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);
            double updateRateValue = 0;

            // The extra 0 appended to the sequence keeps Max from throwing when nothing qualifies,
            // and makes 0 the result meaning no such message is logging.
            updateRateValue = configuration.Response.Where(item => item.Key == JshowCommand.JshowType.Asc || item.Key == JshowCommand.JshowType.Bin)
                                                       .SelectMany(item => item.Value, (item, response) => new { item, response })
                                                       .Where(a => hemisphere.IsJshowDataFromSelectedPort(a.response, selectedPort))
                                                       .Select(a => new { a, message = a.response.Data[0] })
                                                       .Where(a => !string.IsNullOrEmpty(a.message) && (a.message.ToUpperInvariant().StartsWith("G") || a.a.item.Key == JshowCommand.JshowType.Bin))
                                                       .Select(a => a.a.response.GetDouble(1))
                                                       .Concat(new[] { updateRateValue }).Max();

            return updateRateValue;
        }

        /// <summary>
        /// Does nothing when the requested rate already equals the message's current rate after
        /// conversion with ToUpdateRate.
        /// </summary>
        private async Task SendCommand(string commandId, HemisphereReceiver hemisphere, ReceiverUpdateRates updateRate, double existingUpdateRate, JshowCommand.JshowType type)
        {
            if (updateRate != existingUpdateRate.ToUpdateRate())
            {
                updateRate = GetMaxAllowedRate(commandId, hemisphere, updateRate);

                ReceiverCommand command;
                if (type == JshowCommand.JshowType.Bin)
                {
                    // For binary messages the id must parse as an integer; a non-numeric id throws
                    // here and is logged by ChangeConfigurationUpdateRate.
                    var msgId = (HemisphereBinaryMessages)Convert.ToInt32(commandId);
                    command = new JBinCommand(msgId, updateRate, _loggerFactory.CreateLogger<JBinCommand>());
                }
                else
                {
                    command = new JascCommand(commandId, updateRate, _loggerFactory.CreateLogger<JascCommand>());
                }

                _logger.LogDebug("Changing update rate");
                await hemisphere.SendConfigurationCommand(command).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Maps the configured rate onto a pick-list item. A rate of 0 or one above 20 clears the
        /// selection.
        /// </summary>
        public override async Task Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;

            var configuration = await hemisphere.GetValidActiveConfiguration()
                .ConfigureAwait(false);

            double updateRateFromConfiguration;
            if (configuration != null && configuration.Response != null)
            {
                updateRateFromConfiguration = GetUpdateRateFromConfiguration(configuration, hemisphere);
            }
            else
            {
                _logger.LogError("Failed to refresh update rate");
                return;
            }

            var parameter = (ReceiverUpdateRateParameter)Parameters.First();
            // Raising AvailableItemsChanged after updating MaximumRate makes the pick list re-run
            // IsEligible with the new cap.
            if (hemisphere.ActiveSubscription != null)
            {
                MaximumRate = hemisphere.ActiveSubscription.GetMaxUpdateRate(hemisphere);
                parameter.RaiseAvailableItemsChanged();
            }

            // Inside this range each case claims an interval: (0,1] One, (1,2] Two, (2,5] Five, at
            // most 10 Ten, and 20 Twenty. Example: 3.0 falls in (2,5] and selects Five.
            if ((updateRateFromConfiguration > 0) && (updateRateFromConfiguration <= 20))
            {
                foreach (var item in parameter.AvailableItems)
                {
                    var updateRate = (ReceiverUpdateRates)item.Item;
                    // TargetUpdateRate is assigned each visited item in turn, so after a match it
                    // holds the selected rate.
                    hemisphere.TargetUpdateRate = updateRate;
                    switch (updateRate)
                    {
                        case ReceiverUpdateRates.Zero:
                            if (updateRateFromConfiguration <= 0.0)
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                        case ReceiverUpdateRates.One:
                            if ((updateRateFromConfiguration <= 1.0) && (updateRateFromConfiguration > 0.0))
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                        case ReceiverUpdateRates.Two:
                            if ((updateRateFromConfiguration <= 2.0) && (updateRateFromConfiguration > 1))
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                        case ReceiverUpdateRates.Five:
                            if ((updateRateFromConfiguration <= 5.0) && (updateRateFromConfiguration > 2))
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                        case ReceiverUpdateRates.Ten:
                            // Ten has no lower bound, so lower values go to One, Two or Five only
                            // when those items are visited first in AvailableItems.
                            if (updateRateFromConfiguration <= 10.0)
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                        case ReceiverUpdateRates.Twenty:
                            // A value above 10 and below 20 matches no case, so the selection is
                            // left unchanged and the method falls through to the call below.
                            if (updateRateFromConfiguration >= 20)
                            {
                                parameter.SelectedItem = item;
                                return;
                            }
                            break;
                    }
                }
            }
            else
            {
                parameter.SelectedItem = null;
            }

            await hemisphere.GetValidActiveConfiguration()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the selected rate to every ASC and BIN message on the port being configured, one
        /// awaited command at a time.
        /// </summary>
        public override async Task Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;
            var parameter = (ReceiverUpdateRateParameter)Parameters.First();

            if (parameter.SelectedItem == null)
            {
                _logger.LogWarning("No update rate selected to save");
                return;
            }

            var updateRateFromConfiguration = 0.0;

            var configuration = await hemisphere.GetValidActiveConfiguration()
                .ConfigureAwait(false);

            if (configuration != null && configuration.Response != null)
            {
                updateRateFromConfiguration = GetUpdateRateFromConfiguration(configuration, hemisphere);
            }

            // If no qualifying message is logging on the selected port, nothing would receive the
            // rate, so a configuration warning is raised instead.
            if (updateRateFromConfiguration <= 0)
            {
                throw new ConfigurationWarningException(Properties.Resources.UpdateConfigurationWarning, Properties.Resources.NoLoggingEnabled);
            }

            var updateRate = (ReceiverUpdateRates) parameter.SelectedItem.Item;

            // The target rate is recorded before the expiry check, so it changes even when no
            // command is sent.
            hemisphere.TargetUpdateRate = updateRate;

            // A missing or expired configuration returns here, because its responses would not
            // reflect the receiver's current message rates.
            if (configuration is not { Expired: false })
            {
                return;
            }
                
            var serialToMatch = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);
            var responseValue = configuration.Response ??
                                new System.Collections.Concurrent.ConcurrentDictionary<JshowCommand.JshowType,
                                    List<JshowResponse>>();

            var ascTypes = responseValue.Where(p =>
                p.Key == JshowCommand.JshowType.Asc || p.Key == JshowCommand.JshowType.Bin);

            foreach (var item in ascTypes)
            {
                foreach (var response in item.Value)
                {
                    await ChangeConfigurationUpdateRate(hemisphere, item.Key, response, serialToMatch, updateRate)
                        .ConfigureAwait(false);
                }
            }

            // Runs after every command has been awaited, so the responses read above are not
            // reused as the active configuration.
            hemisphere.ExpireActiveConfiguration();
        }

        /// <summary>
        /// Pick-list parameter over ReceiverUpdateRates whose eligible items depend on the parent's
        /// MaximumRate.
        /// </summary>
        internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
        {
            private readonly UpdateRateConfiguration _updateRateConfig;

            public ReceiverUpdateRateParameter(UpdateRateConfiguration parent) : base(parent)
            {
                _updateRateConfig = parent;
            }

            /// <summary>
            /// Every enum value has a display string; any other value throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            protected override string GetDisplayValue(ReceiverUpdateRates type)
            {
                switch (type)
                {
                    case ReceiverUpdateRates.Zero:
                        return Properties.Resources.Off;
                    case ReceiverUpdateRates.One:
                        return Properties.Resources.Rate1Hz;
                    case ReceiverUpdateRates.Two:
                        return Properties.Resources.Rate2Hz;
                    case ReceiverUpdateRates.Four:
                        return Properties.Resources.Rate4Hz;
                    case ReceiverUpdateRates.Five:
                        return Properties.Resources.Rate5Hz;
                    case ReceiverUpdateRates.Ten:
                        return Properties.Resources.Rate10Hz;
                    case ReceiverUpdateRates.Twenty:
                        return Properties.Resources.Rate20Hz;
                    case ReceiverUpdateRates.FiveSeconds:
                        return Properties.Resources.Rate5Sec;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            /// <summary>
            /// Offers only One, Two, Five, Ten and Twenty, never Zero, Four or FiveSeconds, and
            /// drops any above MaximumRate when it is set. Example: with MaximumRate Ten, Twenty is
            /// excluded.
            /// </summary>
            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                return !(_updateRateConfig.MaximumRate != null && enumValue > _updateRateConfig.MaximumRate) &&
                       (enumValue == ReceiverUpdateRates.One ||
                        enumValue == ReceiverUpdateRates.Two ||
                        enumValue == ReceiverUpdateRates.Five ||
                        enumValue == ReceiverUpdateRates.Ten ||
                        enumValue == ReceiverUpdateRates.Twenty);
            }
        }
    }
}
