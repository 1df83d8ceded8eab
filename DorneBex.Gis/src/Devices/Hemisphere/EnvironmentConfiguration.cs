/*
 * Maps each named receiver environment to a set of JMode receiver modes and a mask angle, and
 * keeps the receiver and a pick list in step with them. Save takes the pick-list selection and
 * passes it to ConfigureEnvironment. ConfigureEnvironment reads the receiver's active JSHOW
 * configuration and hands the current and required modes and masks to UpdateEnvironment, which
 * sends only the disable, enable and mask commands that differ; the configuration is then queried
 * again. Refresh goes the other way: it reads the same configuration and selects the environment
 * whose mask and exact mode set match, or Custom otherwise.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

#pragma warning disable SA1205 // Partial elements should declare access
namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Environment configuration for the receiver
    /// </summary>
    public class EnvironmentConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// The mask angle for fast speed applications
        /// </summary>
        public const int FastMaskAngle = 5;

        /// <summary>
        /// The mask angle for forest applications
        /// </summary>
        public const int ForestMaskAngle = 10;

        /// <summary>
        /// The mask angle for open sky applications
        /// </summary>
        public const int OpenSkyMaskAngle = 10;

        /// <summary>
        /// The modes which should be active for a Fast environment
        /// </summary>
        protected static readonly ICollection<JMode> FastModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SbasR,
            JMode.NullNmea
        };

        /// <summary>
        /// The modes which should be active for a Forest environment
        /// </summary>
        protected static readonly ICollection<JMode> ForestModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SbasR,
            JMode.NullNmea
        };

        /// <summary>
        /// The modes which should be active for an open sky environment
        /// </summary>
        protected static readonly ICollection<JMode> OpenSkyModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SureTrack,
            JMode.NullNmea
        };

        /// <summary>
        /// Used only by the instance Refresh for its warning; the static methods create their own
        /// loggers from the factory instead.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Kept so Save can pass it to ConfigureEnvironment, which needs it to create loggers for
        /// itself and for every command it sends.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentConfiguration"/> class
        /// </summary>
        /// <param name="loggerFactory">The logger factory</param>
        public EnvironmentConfiguration(ILoggerFactory loggerFactory)
            : base(0)
        {
            // A null factory throws here, before any logger, text or parameter is set up.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<EnvironmentConfiguration>();

            DisplayName = Resources.Environment;
            Description = Resources.EnvironmentDescription;

            // Save and the private Refresh both fetch this pick list with Parameters.First() and
            // cast it, so it must stay the first parameter added.
            Parameters.Add(new EnvironmentPickList(this));
        }

        /// <summary>
        /// Configures the receiver for the given environment
        /// </summary>
        /// <param name="receiver">The receiver</param>
        /// <param name="environment">The environment</param>
        /// <param name="loggerFactory">The logger factory</param>
        /// <returns>A task for asynchronous processing</returns>
        public static async Task ConfigureEnvironment(
            HemisphereReceiver receiver,
            ReceiverEnvironment environment,
            ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger<EnvironmentConfiguration>();

            var response = await receiver
                .GetValidActiveConfiguration()
                .ConfigureAwait(false);
            // Without a JSHOW response the current modes and mask are unknown, so nothing is sent
            // to the receiver.
            if (response == null || response.Response == null)
            {
                logger.LogWarning("Failed to save environment setting because JSHOW did not respond");
                return;
            }

            // Either value may be null; UpdateEnvironment then treats every required mode as
            // missing and always sends the mask command.
            var enabledModes = response.Response.GetEnabledModes();
            var existingMask = response.Response.GetMask();
            logger.LogDebug(
                "Configuring receiver for {Environment} environment",
                environment);
            // Custom and any other value match no case, so no command is sent, though the
            // configuration is still queried again below.
            switch (environment)
            {
                case ReceiverEnvironment.OpenSky:
                    var openSkyModes = ReceiverModes(receiver.ReceiverModel, environment);
                    logger.LogInformation("Updating receiver environment to open sky");
                    await UpdateEnvironment(
                        enabledModes,
                        openSkyModes,
                        existingMask,
                        OpenSkyMaskAngle,
                        receiver,
                        loggerFactory).ConfigureAwait(false);
                    break;

                case ReceiverEnvironment.Forest:
                    var forestModes = ReceiverModes(receiver.ReceiverModel, environment);
                    logger.LogInformation("Updating receiver environment to forest");
                    await UpdateEnvironment(
                        enabledModes,
                        forestModes,
                        existingMask,
                        ForestMaskAngle,
                        receiver,
                        loggerFactory).ConfigureAwait(false);
                    break;

                case ReceiverEnvironment.Fast:
                    var fastModes = ReceiverModes(receiver.ReceiverModel, environment);
                    logger.LogInformation("Updating receiver environment to fast");
                    await UpdateEnvironment(
                        enabledModes,
                        fastModes,
                        existingMask,
                        FastMaskAngle,
                        receiver,
                        loggerFactory).ConfigureAwait(false);
                    break;
            }

            // Queries the active configuration again after the commands have been sent; the
            // returned value is not used here.
            await receiver
                .GetValidActiveConfiguration()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the GNSS modes which are supported on a receiver and are in the prescribed environment
        /// </summary>
        /// <param name="receiverModel">The model of receiver under configuration</param>
        /// <param name="environment">The prescribed environment</param>
        /// <returns>A collection of supported modes in the prescribed environment</returns>
        public static ICollection<JMode> ReceiverModes(string receiverModel, ReceiverEnvironment environment)
        {
            // An environment without a list here, such as Custom, gets a new empty list, so no
            // mode is required for it.
            var modes = environment switch
            {
                ReceiverEnvironment.OpenSky => OpenSkyModes,
                ReceiverEnvironment.Forest => ForestModes,
                ReceiverEnvironment.Fast => FastModes,
                _ => new List<JMode>()
            };
            if (!GeodeModelNames.IsGns3(receiverModel))
            {
                // For models other than GNS3 this is the shared static list itself, so callers
                // must not modify it; the GNS3 branch below builds a new list instead.
                return modes;
            }

            // The GNS3 receiver does not support the GLOFIX command
            return modes.Where(x => x != JMode.GloFix).ToList();
        }

        /// <summary>
        /// Updates the receiver to the desired environment
        /// </summary>
        /// <param name="existingModes">The currently enabled modes</param>
        /// <param name="requiredModes">The modes required for the new environment</param>
        /// <param name="existingMask">The current mask angle</param>
        /// <param name="requiredMask">The requried mask angle</param>
        /// <param name="receiver">The receiver to configure</param>
        /// <param name="loggerFactory">The logger factory</param>
        /// <returns>A task for asynchronous processing</returns>
        public static async Task UpdateEnvironment(
            ICollection<JMode>? existingModes,
            ICollection<JMode> requiredModes,
            int? existingMask,
            int requiredMask,
            IGnssReceiver receiver,
            ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger<EnvironmentConfiguration>();

            // Example: moving from {GloFix, Mixed, SureTrack, NullNmea} to forest {GloFix, Mixed,
            // SbasR, NullNmea} disables SureTrack here, the loop below enables SbasR, and with
            // both masks at 10 no mask command is sent. A null existing set skips disabling
            // entirely.
            if (existingModes != null)
            {
                foreach (var mode in existingModes)
                {
                    if (requiredModes.Contains(mode))
                    {
                        continue;
                    }

                    logger.LogDebug("Disabling mode {Mode} for environment", mode);
                    // The same command type is used for enabling below; IsDisabled marks this one
                    // as a disable of the given mode.
                    var command = new JModeCommand(mode, loggerFactory.CreateLogger<JModeCommand>())
                    {
                        IsDisabled = true
                    };
                    // Commands are awaited one at a time, so every disable reaches the receiver
                    // before any enable.
                    await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
                }
            }

            // Modes already enabled are skipped, so only the missing ones are sent; with a null
            // existing set every required mode is sent.
            foreach (var mode in requiredModes)
            {
                if (existingModes != null && existingModes.Contains(mode))
                {
                    continue;
                }

                logger.LogDebug("Enabling mode {Mode} for environment", mode);
                var command = new JModeCommand(mode, loggerFactory.CreateLogger<JModeCommand>());
                await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
            }

            // A null mask also compares unequal to the requested angle, so an unknown mask is
            // always overwritten.
            if (existingMask == null || existingMask != requiredMask)
            {
                logger.LogDebug(
                    "Updating mask angle from {Existing} to {Required} for environment",
                    existingMask,
                    requiredMask);
                var maskCommand = new JMaskCommand(loggerFactory.CreateLogger<JMaskCommand>())
                {
                    Value = requiredMask
                };
                await receiver.SendCommandWithSilentFailure(maskCommand).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public override async Task Refresh(IGnssReceiver receiver)
        {
            // The configuration is marked disabled while the receiver is queried and enabled again
            // once the pick list is updated or the warning is logged.
            IsEnabled = false;

            // The cast throws for any receiver that is not a HemisphereReceiver.
            var hr = (HemisphereReceiver)receiver;
            var response = await hr.GetValidActiveConfiguration().ConfigureAwait(false);
            if (response?.Response != null)
            {
                Refresh(response.Response, receiver);
            }
            else
            {
                _logger.LogWarning(
                    "Could not determine active environment because JSHOW did not respond with data");
            }

            IsEnabled = true;
        }

        /// <inheritdoc />
        public override async Task Save(IGnssReceiver receiver)
        {
            // A null selection returns without sending anything to the receiver.
            var parameter = (EnvironmentPickList)Parameters.First();
            if (parameter.SelectedItem == null)
            {
                return;
            }

            // Item is unboxed to ReceiverEnvironment, so the pick-list items must hold values of
            // that enum.
            var environment = (ReceiverEnvironment)parameter.SelectedItem.Item;
            var hr = (HemisphereReceiver)receiver;
            await ConfigureEnvironment(hr, environment, _loggerFactory).ConfigureAwait(false);
        }

        /// <summary>
        /// Infers the active environment from a JSHOW response and selects it in the pick list,
        /// falling back to Custom.
        /// </summary>
        private void Refresh(
            IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response,
            IGnssReceiver receiver)
        {
            var mask = response.GetMask();
            var enabledModes = response.GetEnabledModes();
            var parameter = (EnvironmentPickList)Parameters.First();
            // No enabled modes can match any environment list, so the receiver is shown as Custom.
            if (enabledModes == null || enabledModes.Count == 0)
            {
                parameter.Select(ReceiverEnvironment.Custom);
                return;
            }

            // OpenSky and Forest share mask 10, so for that value the guards decide, and OpenSky
            // is tried first. A guard holds only when every enabled mode is in the environment's
            // list and the counts are equal. Example: mask 10 with {GloFix, Mixed, SbasR,
            // NullNmea} on a non-GNS3 model fails OpenSky, whose list lacks SbasR, and then
            // matches Forest. The Fast and Forest lists hold the same modes, so only the mask (5
            // against 10) tells them apart.
            switch (mask)
            {
                // The lists come from ReceiverModes for the receiver's model, so on GNS3 they lack
                // GloFix, and a reported GloFix then prevents any match.
                case FastMaskAngle
                    when enabledModes.All(mode
                            => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Contains(mode)
                        && enabledModes.Count
                            == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Count):
                    parameter.Select(ReceiverEnvironment.Fast);
                    return;

                case OpenSkyMaskAngle
                    when enabledModes.All(mode =>
                            ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Contains(mode)
                        && enabledModes.Count
                            == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Count):
                    parameter.Select(ReceiverEnvironment.OpenSky);
                    return;

                case ForestMaskAngle
                    when enabledModes.All(mode =>
                            ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Contains(mode)
                        && enabledModes.Count
                            == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Count):
                    parameter.Select(ReceiverEnvironment.Forest);
                    return;
            }

            // Reached when the mask is neither 5 nor 10, or when the enabled modes equal no
            // environment list for that mask.
            parameter.Select(ReceiverEnvironment.Custom);
        }
    }
}
