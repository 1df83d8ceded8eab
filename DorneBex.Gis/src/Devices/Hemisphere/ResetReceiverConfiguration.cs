/*
 * Resets a Hemisphere receiver through a three-button parameter (soft reset, hard reset, cancel),
 * then pushes a fixed set of default settings and saves them on the receiver. Both reset paths end
 * in ConfigureDefaults, which reads the active JSHOW configuration once and reuses it for the
 * baud, JAGE and JMode/JMask decisions, sending every command with silent failure. The hard path
 * also waits for the device and receiver to answer again before configuring, and both button paths
 * raise OnResetCompleted at the end. As an optimizer, it judges a receiver not optimal when a
 * preferred NMEA sentence group is fully disabled, and repairs it with a soft reset.
 */
using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using DorneBex.Gis.Properties;
using System.Linq;
using System;

namespace DorneBex.Gis.Devices.Hemisphere;

public class ResetReceiverConfiguration : ReceiverConfiguration, IReceiverConfigurationOptimizer
{
    /// <summary>
    /// Each inner array is one group tested by IsOptimallyConfigured; if every sentence of any one
    /// group is unchecked, the receiver counts as not optimally configured, e.g. GGA and RMC both
    /// off fails the first group.
    /// </summary>
    private static readonly HemisphereNmeaSentences[][] PreferredSentences =
    [
        [HemisphereNmeaSentences.Gga, HemisphereNmeaSentences.Rmc],
        [HemisphereNmeaSentences.Rmc, HemisphereNmeaSentences.Vtg],
        [HemisphereNmeaSentences.Rre, HemisphereNmeaSentences.Gst, HemisphereNmeaSentences.Gns, HemisphereNmeaSentences.Gsa]
    ];

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ResetReceiverConfiguration> _logger;

    /// <summary>
    /// Raised only by the button handlers OnSoftReset and OnHardReset, so also by
    /// ConfigureOptimally, but not by the public SoftReset or ConfigureDefaults.
    /// </summary>
    public event EventHandler? OnResetCompleted;

    /// <summary>
    /// Throws on a null factory; the button parameter asks for confirmation with the factory-reset
    /// warning before any action runs.
    /// </summary>
    public ResetReceiverConfiguration(ILoggerFactory loggerFactory) : base(7)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<ResetReceiverConfiguration>();

        DisplayName = Resources.ReceiverReset;
        Description = Resources.FactoryResetDescription;
        Parameters.Add(new ButtonConfigurationParameter(Resources.ResetReceiver,
            ButtonConfigurationParameter.New(OnSoftReset, Resources.SoftReset),
            ButtonConfigurationParameter.New(OnHardReset, Resources.ReceiverReset),
            ButtonConfigurationParameter.New(OnCancel, Resources.Cancel))
        {
            ConfirmMessageCaption = Resources.ReceiverReset,
            ConfirmMessageText = Resources.FactoryResetWarning
        });
    }


    /// <summary>
    /// Does nothing when the JSHOW result or its response is null; otherwise targets PORTA at
    /// 115200 and PORTB at 19200, leaving alone whichever of them is the connected port.
    /// </summary>
    public async Task ConfigureDefaultBaudrate(IGnssReceiver receiver, JshowCommand config)
    {
        if (config != null &&
            config.Response != null)
        {
            string portName = config.GetThisPortName();

            await UpdateBaudRate(receiver, config, portName, "PORTA", BaudRate.B115200).ConfigureAwait(false);
            await UpdateBaudRate(receiver, config, portName, "PORTB", BaudRate.B19200).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a JBAUD command only when the rate reported in the JSHOW Baud entries differs from the
    /// target, or when no entry was found.
    /// </summary>
    private async Task UpdateBaudRate(IGnssReceiver receiver, JshowCommand config, string portName, string targetPortName, BaudRate targetBaudRate)
    {
        // changing baud rate while currently connected causes communication issue and failure to connect.
        if (portName != targetPortName)
        {
            var baudConfiguration = config.Response[JshowCommand.JshowType.Baud];
            // Entries whose last field is "OTHER" also match, and FirstOrDefault takes whichever
            // matching entry comes first in the response.
            var targetBaudConfiguration = baudConfiguration.Where(baudConfiguration => baudConfiguration.Data.Last() == targetPortName || baudConfiguration.Data.Last() == "OTHER");
            var portABaudRate = targetBaudConfiguration.Select(baudConfiguration => baudConfiguration.Data[0]).FirstOrDefault();

            // Strips "B" from the enum name, e.g. BaudRate.B19200 becomes "19200" for comparison
            // with the trimmed first data field.
            var targetBaudRateString = targetBaudRate.ToString().Replace("B", string.Empty);

            // A missing entry gives null, which never equals the target string, so the command is
            // sent.
            if (portABaudRate?.Trim() != targetBaudRateString)
            {
                var baudCommand = new JBaudCommand(_loggerFactory.CreateLogger<JBaudCommand>()).AtRate(targetBaudRate).ForPort(targetPortName);
                _logger.LogWarning("{PortName} baud rate is set to {PortABaudRate}.  Setting back to default of {BaudRate}", targetPortName, portABaudRate, targetBaudRateString);
                await receiver.SendCommandWithSilentFailure(baudCommand).ConfigureAwait(false);
            }
        }
        else
        {
            _logger.LogInformation("Current port {PortName} cannot change baud rate while it is currently connected", portName);
        }
    }

    /// <summary>
    /// Returns at once without contacting the receiver; the parameter only carries button actions.
    /// </summary>
    public override Task Refresh(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }

    public override Task Save(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }

    private Task OnCancel(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies defaults in a fixed order and ends with JSAVE, so every setting sent here must come
    /// before the save to be persisted.
    /// </summary>
    public async Task ConfigureDefaults(HemisphereReceiver receiver)
    {
        receiver.ExpireActiveConfiguration();

        _logger.LogInformation("Setting receiver to defaults");

        receiver.LastCorrectionMatchTimeStamp = null;

        // The multi-constellation block runs when there is no subscription, when its code is
        // empty, or when it includes the MultiConstellation feature.
        if (receiver.ActiveSubscription == null ||
            string.IsNullOrEmpty(receiver.ActiveSubscription.ActivationsAndSubscriptionsCode) ||
            receiver.ActiveSubscription.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiConstellation))
        {
            var nmeaGgaGlonassCommand = new JNmeaGgaGlonassCommand(true, _loggerFactory.CreateLogger<JNmeaGgaGlonassCommand>());
            await receiver.SendCommandWithSilentFailure(nmeaGgaGlonassCommand).ConfigureAwait(false);

            // Enables GSV for four talker IDs on every port, i.e. four commands per entry in
            // PortList.
            foreach (string talkerId in new[] { "GL", "GB", "GA", "GQ" })
            {
                foreach (var port in PortEnumExtensions.PortList)
                {
                    var gnGlonassType = new JascCommand(talkerId, "GSV", _loggerFactory.CreateLogger<JascCommand>());
                    gnGlonassType.ForPort(port);
                    await receiver.SendCommandWithSilentFailure(gnGlonassType).ConfigureAwait(false);
                }
            }
        }

        // This single JSHOW result feeds the baud, JAGE and JMode/JMask steps below, so those
        // compare against values read here, before later commands change the receiver.
        var jshowCommand = await receiver.GetValidActiveConfiguration().ConfigureAwait(false);

        await ConfigureDefaultBaudrate(receiver, jshowCommand).ConfigureAwait(false);


        var sentences = new List<HemisphereNmeaSentences> { HemisphereNmeaSentences.D1, HemisphereNmeaSentences.Gga, HemisphereNmeaSentences.Gsa, HemisphereNmeaSentences.Gsv, HemisphereNmeaSentences.Rmc, HemisphereNmeaSentences.Gst, HemisphereNmeaSentences.Gns, HemisphereNmeaSentences.Vtg };

        foreach (var sentence in sentences)
        {
            foreach (var port in PortEnumExtensions.PortList)
            {
                // D1 is sent at rate One only on the DF5r engine and skipped on others; the
                // continue keeps D1 out of the JASC commands below.
                if (sentence == HemisphereNmeaSentences.D1)
                {
                    if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
                    {
                        var jascD1CommandF5r = new JascD1Command(ReceiverUpdateRates.One, _loggerFactory.CreateLogger<JascD1Command>());
                        jascD1CommandF5r.ForPort(port);
                        await receiver.SendCommandWithSilentFailure(jascD1CommandF5r).ConfigureAwait(false);
                    }

                    continue;
                }

                // GSV gets only its plain form, GNS only the GN-talker form, and the others get
                // both, e.g. GGA sends JASC for GN/GGA and for Gga.
                if (sentence != HemisphereNmeaSentences.Gsv)
                {
                    var jascCommand = new JascCommand("GN", sentence.ToString().ToUpperInvariant(), _loggerFactory.CreateLogger<JascCommand>());
                    jascCommand.ForPort(port);
                    await receiver.SendCommandWithSilentFailure(jascCommand).ConfigureAwait(false);
                }

                // Ignores GNS because its not a GN message like the others in the list.
                if (sentence != HemisphereNmeaSentences.Gns)
                {
                    var jascCommand = new JascCommand(sentence, _loggerFactory.CreateLogger<JascCommand>());
                    jascCommand.ForPort(port);
                    await receiver.SendCommandWithSilentFailure(jascCommand).ConfigureAwait(false);
                }
            }
        }

        // A receiver whose SBAS mode is None keeps it; any other mode is switched to Auto.
        if (receiver.SbasCorrectionMode != SBAS.None)
        {
            // could fail if receiver has no need for sbas capability.  For now we don't care because the GPS series supports it and we are setting this always for that engine
            await receiver.ConfigureSbasCorrectionMode(SBAS.Auto).ConfigureAwait(false);
        }

        // Includes the automatic differential sources; FailSilently is set on the command as well
        // as sending it silently.
        var diffxCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AutoSources, _loggerFactory.CreateLogger<JDiffXCommand>())
        { FailSilently = true };

        await receiver.SendCommandWithSilentFailure(diffxCommand).ConfigureAwait(false);

        await SetDefaultJAge(receiver, jshowCommand).ConfigureAwait(false);
        await SetDefaultJNmeaPrecision(receiver).ConfigureAwait(false);

        // DF5r receivers also get SUREFIX RTK fix mode, and GNS3M or GNS3H models get their Atlas
        // limit checked against the active subscription.
        if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
        {
            await SetJphoenix(receiver).ConfigureAwait(false);

            if (GeodeModelNames.IsGns3M(receiver.GeodeModel) ||
                GeodeModelNames.IsGns3H(receiver.GeodeModel))
            {
                await receiver.EnsureProperAtlasLimitConfigured(receiver.ActiveSubscription).ConfigureAwait(false);
            }
        }

        // Expires and re-reads the active configuration after the commands above, before the
        // environment is set.
        receiver.ExpireActiveConfiguration();

        await receiver.GetValidActiveConfiguration().ConfigureAwait(false);

        await EnvironmentConfiguration.ConfigureEnvironment(receiver, ReceiverEnvironment.Fast, _loggerFactory).ConfigureAwait(false);

        // Sets the battery report rate to every ten seconds.
        await receiver.SendCommandWithSilentFailure(new DorneBex.Gis.Devices.Hemisphere.JSI.ConfigCommand(_loggerFactory.CreateLogger<DorneBex.Gis.Devices.Hemisphere.JSI.ConfigCommand>(), "BAT", BatteryReportRate.TenSecond.AsHzString())).ConfigureAwait(false);
        // Sends an exclude with a single default signal value first, then includes the combined
        // signal set for this receiver; the include must follow the exclude.
        await receiver.SendCommandWithSilentFailure(JSignalCommand.WithExclude(_loggerFactory.CreateLogger<JSignalCommand>(), new JSignalCommand.JSignals[] { default })).ConfigureAwait(false);

        var signalCommand = JSignalConfigurations.GetCombinedSignalsForReceiver(receiver);
        await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(_loggerFactory.CreateLogger<JSignalCommand>(), signalCommand)).ConfigureAwait(false);

        _logger.LogInformation("Saving receiver defaults after reset");

        // Uses the JSHOW result read earlier for the mask and enabled modes.
        await SetDefaultJModeAndJMask(receiver, jshowCommand).ConfigureAwait(false);

        receiver.ExpireActiveConfiguration();

        await receiver.SendCommandWithSilentFailure(new JSaveCommand(_loggerFactory.CreateLogger<JSaveCommand>())).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends $JAGE,2700 only when the age read from JSHOW differs from 2700 seconds; otherwise just
    /// logs.
    /// </summary>
    private async Task SetDefaultJAge(HemisphereReceiver receiver, JshowCommand jshowCommand)
    {
        const int defaultJageSeconds = 2700;

        if (jshowCommand.Response.GetAge() != defaultJageSeconds)
        {
            var commandString = $"$JAGE,{defaultJageSeconds}";

            var receiverCommand = new ReceiverCommand("JAGE", commandString, "$>\r\n", _loggerFactory.CreateLogger<ReceiverCommand>());
            await receiver.SendCommandWithSilentFailure(receiverCommand).ConfigureAwait(false);
        }
        else
        {
            _logger.LogDebug("JAGE is already default of {Age}", defaultJageSeconds);
        }
    }

    /// <summary>
    /// Enables Mixed and NullNmea, plus L1Only on GNS3S models; the currently enabled modes are
    /// handed over as the ones to disable, and the current mask is kept.
    /// </summary>
    private async Task SetDefaultJModeAndJMask(HemisphereReceiver receiver, JshowCommand jshowCommand)
    {
        var modesToEnable = new List<JMode> { JMode.Mixed, JMode.NullNmea };

        if (GeodeModelNames.IsGns3S(receiver.GeodeModel))
        {
            modesToEnable.Add(JMode.L1Only);
        }

        var modesToDisable = await jshowCommand.GetEnabledModes(receiver, _loggerFactory.CreateLogger<JshowCommand>()).ConfigureAwait(false);

        var defaultMask = jshowCommand.Response.GetMask();

        await EnvironmentConfiguration.UpdateEnvironment(modesToDisable, modesToEnable, defaultMask, 10, receiver, _loggerFactory).ConfigureAwait(false);
    }

    private Task SetDefaultJNmeaPrecision(HemisphereReceiver receiver)
    {
        // Sets NMEA precision to 8.
        var jNmeaPrecision = new NmeaPrecisionCommand(_loggerFactory.CreateLogger<NmeaPrecisionCommand>(), 8);

        return receiver.SendCommandWithSilentFailure(jNmeaPrecision);
    }

    private Task SetJphoenix(HemisphereReceiver receiver)
    {
        // Sets the RTK fix mode to SUREFIX; called only for DF5r receivers.
        var jphoenixCommand = new JPhoenixCommand("RTKFIXMODE,SUREFIX", _loggerFactory.CreateLogger<JPhoenixCommand>());
        return receiver.SendCommandWithSilentFailure(jphoenixCommand);
    }

    /// <summary>
    /// Ignores receivers that are not Hemisphere. Correction polling is disabled before the reset.
    /// If a boot wait throws, defaults are not applied and OnResetCompleted is not raised.
    /// </summary>
    private async Task OnHardReset(IGnssReceiver receiver)
    {
        if (receiver is not HemisphereReceiver hemisphere)
            return;


        await hemisphere.DisableCorrectionSourcePolling().ConfigureAwait(false);

        var config = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);
        // The hard reset is aimed at the port the app is connected through, taken from the active
        // configuration.
        await receiver.SendCommandWithSilentFailure(new JResetCommand(_loggerFactory.CreateLogger<JResetCommand>()).AsHardReset(config.ConnectedPort)).ConfigureAwait(false);

        // U boards take longer to shutdown and restart so give the receiver a chance to shutdown and restart
        if (config.ConnectedPort == Port.PORTU)
        {
            await Task.Delay(3000).ConfigureAwait(false);
            // After three seconds, reconnects the device if it is no longer connected or enabled,
            // before polling the receiver itself.
            await WaitForHemisphereDeviceToBoot(hemisphere).ConfigureAwait(false);
        }

        await WaitForHemisphereReceiverToBoot(hemisphere).ConfigureAwait(false);

        await ConfigureDefaults(hemisphere).ConfigureAwait(false);

        OnResetCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends a reset without the hard option and configures defaults immediately, with no boot wait
    /// and without raising OnResetCompleted.
    /// </summary>
    public async Task SoftReset(HemisphereReceiver receiver)
    {
        await receiver.SendCommandWithSilentFailure(new JResetCommand(_loggerFactory.CreateLogger<JResetCommand>())).ConfigureAwait(false);
        await ConfigureDefaults(receiver).ConfigureAwait(false);
    }

    private async Task OnSoftReset(IGnssReceiver receiver)
    {
        if (receiver is HemisphereReceiver hemisphere)
        {
            await SoftReset(hemisphere).ConfigureAwait(false);
            OnResetCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Acts only when the receiver is disconnected or disabled: it disables, then retries Enable
    /// through AsyncSpinWait.SpinUntil with five-second and one-second spans, rethrowing the last
    /// Enable error, or InvalidOperationException if none was caught.
    /// </summary>
    private static async Task WaitForHemisphereDeviceToBoot(HemisphereReceiver hemisphere)
    {
        if (!hemisphere.IsConnected || !hemisphere.IsEnabled)
        {
            await hemisphere.Disable().ConfigureAwait(false);

            Exception? enableException = null;
            var success = await AsyncSpinWait.SpinUntil(async () =>
            {
                try
                {
                    await hemisphere.Enable().ConfigureAwait(false);
                    return true;
                }
                catch (Exception e)
                {
                    enableException = e;
                    return false;
                }

            }, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1)).ConfigureAwait(false);

            if (!success)
            {
                throw enableException ?? new InvalidOperationException();
            }
        }
    }

    /// <summary>
    /// Retries a JT command with the same five-second and one-second spans until one send completes
    /// without throwing; on failure rethrows the last error or an InvalidOperationException.
    /// </summary>
    private async Task WaitForHemisphereReceiverToBoot(HemisphereReceiver hemisphere)
    {
        Exception? sendCommandException = null;
        var success = await AsyncSpinWait.SpinUntil(async () =>
        {
            try
            {
                await hemisphere.SendCommand(new JtCommand(_loggerFactory.CreateLogger<JtCommand>()) { FailSilently = true }).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                sendCommandException = e;
                return false;
            }
        }, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1)).ConfigureAwait(false);

        if (!success)
        {
            throw sendCommandException ?? new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns true when the receiver has no NMEA strings configuration. Otherwise refreshes it and
    /// returns false as soon as one preferred group has all its parameters unchecked; a group with
    /// no matching parameters also counts, since All is true on an empty sequence.
    /// </summary>
    public async Task<bool> IsOptimallyConfigured(IGnssReceiver receiver)
    {
        var config = receiver.GetConfiguration(HemisphereConfigurations.NmeaStrings) as NmeaStringsConfiguration;
        if (config == null)
            return true;

        await config.Refresh(receiver).ConfigureAwait(false);

        var matchFound = false;
        foreach (var preferredSet in PreferredSentences)
        {
            matchFound = config.Parameters.OfType<HemisphereNmeaSentenceParameter>()
                .Where(p => preferredSet.Contains(p.Message))
                .All(p => !p.IsChecked);
            if (matchFound)
                break;
        }

        return !matchFound;
    }

    /// <summary>
    /// Runs the soft reset handler, so non-Hemisphere receivers are left untouched and
    /// OnResetCompleted is raised after defaults are saved.
    /// </summary>
    public Task ConfigureOptimally(IGnssReceiver receiver)
    {
        return OnSoftReset(receiver);
    }
}
