using System.Globalization;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Nmea;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Configuration for NMEA strings used by Hemisphere receivers
/// </summary>
public class NmeaStringsConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// Stores all supported message types for easier access
    /// </summary>
    private readonly IEnumerable<HemisphereNmeaSentences> _values;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates a new Hemisphere Nmea Strings configuration
    /// </summary>
    public NmeaStringsConfiguration(ILoggerFactory loggerFactory) : base(1)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<NmeaStringsConfiguration>();
        DisplayName = Properties.Resources.NMEASentences;
        Description = Properties.Resources.NMEASentencesDescription;
        _values = Enum.GetValues(typeof(HemisphereNmeaSentences)).Cast<HemisphereNmeaSentences>();
        foreach (var item in _values)
        {
            Parameters.Add(new HemisphereNmeaSentenceParameter(this, item));
        }
    }

    /// <summary>
    /// Sends the command to enable the current sentence
    /// </summary>
    /// <returns>Task</returns>
    private Task EnableString(HemisphereReceiver hemisphere, JascCommand command, HemisphereNmeaSentenceParameter item)
    {
        // A zero target rate would send the sentence out disabled, so enabling forces at least one
        // update per second and stores that back on the receiver.
        if (hemisphere.TargetUpdateRate == ReceiverUpdateRates.Zero)
        {
            hemisphere.TargetUpdateRate = ReceiverUpdateRates.One;
        }
        // The requested rate is capped per command, so the rate sent can be lower than the rate
        // logged on the next line.
        command.AtRate(UpdateRateConfiguration.GetMaxAllowedRate(command.CommandId, hemisphere, hemisphere.TargetUpdateRate));
        _logger.LogInformation("Enabling {0} at {1}", item.Message, hemisphere.TargetUpdateRate);
        return hemisphere.SendConfigurationCommand(command);
    }

    /// <summary>
    /// Parses the update rate from the Port A response from a JSHOW NMEA String
    /// </summary>
    /// <param name="reply">The jshow response line</param>
    /// <returns>The parsed update rate</returns>
    private double ParseUpdateRateFromJshowJascResponse(JshowResponse reply)
    {
        // Element 1 of a JSHOW ASC reply holds the rate; callers only pass replies with at least
        // two elements.
        string portA = reply.Data[1];

        // Invariant culture keeps a decimal point from being read as a group separator on
        // comma-decimal systems; trailing sign and float styles accept forms such as "0.2" or
        // "5-".
        if (double.TryParse(portA, NumberStyles.AllowTrailingSign | NumberStyles.Integer | NumberStyles.Float, CultureInfo.InvariantCulture, out double foo))
        {
            return foo;
        }

        _logger.LogError("Failed to parse update rate from JSHOW response: {0} {1}", reply.Data[0], reply.Data[1]);
        // Returning 0 makes an unparseable reply count as disabled, because callers keep only
        // rates above zero.
        return 0;
    }

    /// <inheritdoc/>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var hemisphere = (HemisphereReceiver)receiver;
        // A null configuration means the receiver gave no usable JSHOW, so the whole configuration
        // is hidden rather than showing stale checkboxes.
        var jshow = await hemisphere.GetValidActiveConfiguration(true);
        if (jshow is null)
        {
            // Not supported
            IsEnabled = false;
            return;
        }
        IsEnabled = true;
        var enabled = await GetEnabledSentences(hemisphere).ConfigureAwait(false);
        var checkedParameters = Parameters.OfType<HemisphereNmeaSentenceParameter>();

        foreach (var item in checkedParameters)
        {
            item.IsChecked = enabled.Contains(item);
        }
    }

    /// <inheritdoc/>
    public override async Task Save(IGnssReceiver receiver)
    {
        var hemisphere = (HemisphereReceiver)receiver;
        // The current state is read before sending anything, so an unchecked sentence is only sent
        // a disable command when the receiver reports it as enabled.
        var enabled = await GetEnabledSentences(hemisphere).ConfigureAwait(false);

        var checkedParameters = Parameters.OfType<HemisphereNmeaSentenceParameter>();

        foreach (var item in checkedParameters)
        {
            // GSV has one sentence per constellation talker, so each talker is set on its own, and
            // GP is also set after this branch.
            if (item.Message == HemisphereNmeaSentences.Gsv)
            {
                string[] suffixes = { "GL", "GA", "GB", "GQ" };
                foreach (string sat in suffixes)
                {
                    var command = new JascCommand(sat, item.Message.ToString().ToUpperInvariant(), _loggerFactory.CreateLogger<JascCommand>());
                    await InvalidateString(command, hemisphere, item, enabled).ConfigureAwait(false);
                }
            }
            else if (item.Message == HemisphereNmeaSentences.D1)
            {
                var d1 = new JascD1Command(ReceiverUpdateRates.One, _loggerFactory.CreateLogger<JascD1Command>());
                await InvalidateString(d1, hemisphere, item, enabled).ConfigureAwait(false);
                // D1 has no talker variants, so the shared GP command below is skipped.
                continue;
            }
            else
            {
                var gn = new JascCommand("GN", item.Message.ToString().ToUpperInvariant(), _loggerFactory.CreateLogger<JascCommand>());
                await InvalidateString(gn, hemisphere, item, enabled).ConfigureAwait(false);
            }

            // Every sentence except D1 reaches this point, so the GP variant is always sent
            // alongside the GN or per-constellation ones.
            var gp = new JascCommand("GP", item.Message.ToString().ToUpperInvariant(), _loggerFactory.CreateLogger<JascCommand>());
            await InvalidateString(gp, hemisphere, item, enabled);
        }

        // Saving changes the receiver's output, so the cached JSHOW is expired and the next read
        // fetches it again.
        hemisphere.ExpireActiveConfiguration();
    }

    /// <summary>
    /// Gets the NMEA sentences currently enabled
    /// </summary>
    /// <param name="hemisphere">Hemisphere receiver</param>
    /// <returns>List of sentences</returns>
    private async Task<List<HemisphereNmeaSentenceParameter>> GetEnabledSentences(HemisphereReceiver hemisphere)
    {
        // A JSHOW that cannot be read yields null here, and then no sentence is reported as
        // enabled.
        var jshow = await hemisphere.GetValidActiveConfiguration(true);
        List<HemisphereNmeaSentenceParameter> enabled = new List<HemisphereNmeaSentenceParameter>();
        if (jshow is null)
        {
            return enabled;
        }
        IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response = jshow.Response;

        // If the user is looking at the non-connected port, we need to translate that
        // to the port opposite the connected port in the JSHOW response since the receiver
        // is updating the opposite port per the Hemisphere command
        string selectedPort = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);

        foreach (var pair in response)
        {
            switch (pair.Key)
            {
                // Only ASC entries describe output sentences; all other JSHOW sections are
                // ignored.
                case JshowCommand.JshowType.Asc:
                    enabled.AddRange(
                        pair.Value
                        // max elements needed = 3, JascD1/Jasc
                        .Where(reply => reply.Data.Count >= 2)
                        .Select(reply => new
                        {
                            reply,
                            updateRate = ParseUpdateRateFromJshowJascResponse(reply)
                        })
                        .Select(a => new
                        {
                            a.reply,
                            a.updateRate,
                            isSelectedPort = PortEnumExtensions.IsJshowDataFromSelectedPort(hemisphere, a.reply, selectedPort)
                        })
                        .Where(a => a.updateRate > 0 && a.isSelectedPort) // default update rate is 0 = disabled, ignore anything else for now
                        .Select(a => a.reply.Data[0])
                        .Select(activeString => NmeaString.GetMessage("$" + activeString + ",").ToString())
                        // For each jshow message, look to see if my supported messages will contain that message
                        .SelectMany(message => _values, (message, sentence) => new { message, sentence })
                        .Where(a => a.message.ToUpperInvariant() == a.sentence.ToString().ToUpperInvariant())
                        .Select(a => Parameters.OfType<HemisphereNmeaSentenceParameter>().FirstOrDefault(p => p.Message == a.sentence))
                        );
                    break;
                default:
                    break;
            }
        }

        return enabled;
    }

    /// <summary>
    /// Enables the command when checked, disables it when unchecked
    /// </summary>
    /// <param name="command">The command for the sentence</param>
    /// <param name="hemisphere">Hemisphere receiver</param>
    /// <param name="item">The sentence parameter</param>
    /// <param name="enabled">The sentences currently enabled</param>
    /// <returns>Task</returns>
    private async Task InvalidateString(JascCommand command, HemisphereReceiver hemisphere, HemisphereNmeaSentenceParameter item, ICollection<HemisphereNmeaSentenceParameter> enabled)
    {
        // A checked sentence is always sent again at the current target rate, even if already
        // enabled, so rate changes take effect.
        if (item.IsChecked)
        {
            await EnableString(hemisphere, command, item).ConfigureAwait(false);
        }
        else if (!item.IsChecked && enabled.Contains(item))
        {
            _logger.LogInformation("Disabling {0}", command.AsciiCommand.Trim());
            command.AtRate(ReceiverUpdateRates.Zero);
            await hemisphere.SendConfigurationCommand(command).ConfigureAwait(false);
        }
        else
        {
            _logger.LogDebug("{0} is already disabled", command.AsciiCommand.Trim());
        }
    }
}
