/*
 * Exposes a receiver-reset page with one confirmable button. Choosing restore sends
 * ResetDefaultsCommand and, for a LegacyUbloxReceiver, then re-applies a default profile.
 * ConfigureDefaults polls the receiver version to pick the M8N or M8T profile. Each profile first
 * runs ConfigureM8Common (NMEA rates, navigation engine, UART1 port, save) and then sends its own
 * GNSS system table. Every command goes through SendCommandWithSilentFailure and is awaited in
 * turn, so a failed step does not stop later ones, and only the version poll's result is checked.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class ResetReceiverConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// Creates a typed logger for each command built here. A null factory is rejected in the
    /// constructor.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public ResetReceiverConfiguration(ILoggerFactory loggerFactory) : base(8)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        DisplayName = Resources.ReceiverReset;
        Description = Resources.FactoryResetDescription;
        // The cancel button runs OnCancel, which sends nothing to the receiver.
        Parameters.Add(new ButtonConfigurationParameter(Resources.ResetReceiver,
            ButtonConfigurationParameter.New(OnJuniperFactoryReset, Resources.RestoreDefaults),
            ButtonConfigurationParameter.New(OnCancel, Resources.Cancel))
        {
            ConfirmMessageCaption = Resources.ReceiverReset,
            ConfirmMessageText = Resources.Reset_Receiver_Prompt
        });
    }

    /// <summary>
    /// ReceiverType is read only if the version poll succeeds. On failure receiverType stays
    /// Unknown and falls to the default branch, so the receiver gets the M8N profile, as does any
    /// type other than M8T.
    /// </summary>
    public async Task ConfigureDefaults(LegacyUbloxReceiver receiver)
    {
        var receiverVersionCommand = new PollReceiverVersionCommand(_loggerFactory.CreateLogger<PollReceiverVersionCommand>());
        var receiverType = UbloxReceiverType.Unknown;
        if (await receiver.SendCommandWithSilentFailure(receiverVersionCommand))
            receiverType = receiverVersionCommand.ReceiverType;
        switch (receiverType)
        {
            case UbloxReceiverType.M8N:
                await ConfigureDefaultM8N(receiver).ConfigureAwait(false);
                break;
            case UbloxReceiverType.M8T:
                await ConfigureDefaultM8T(receiver).ConfigureAwait(false);
                break;
            default:
                await ConfigureDefaultM8N(receiver).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// The common settings go first, including the save, and then the five-block GNSS table. No
    /// block for id 4 is sent here, unlike the M8T profile.
    /// </summary>
    private async Task ConfigureDefaultM8N(LegacyUbloxReceiver receiver)
    {
        await ConfigureM8Common(receiver).ConfigureAwait(false);
        //no galileo
        await receiver.SendCommandWithSilentFailure(new GnssSystemConfigurationCommand(
            32,
            _loggerFactory.CreateLogger<GnssSystemConfigurationCommand>(),
            [
                new GnssSystemConfigBlock(0, 8, 16), //enable gps
                new GnssSystemConfigBlock(1, 1, 3), //enable sbas
                new GnssSystemConfigBlock(3, 8, 16, false), //disable qzss
                new GnssSystemConfigBlock(5, 0, 3), //enable glonass
                new GnssSystemConfigBlock(6, 8, 14) //enable beidou
            ])).ConfigureAwait(false);
    }

    /// <summary>
    /// This matches the M8N profile except for an extra block for id 4 with its flag false, and
    /// extra arguments on the id 4 and id 5 blocks.
    /// </summary>
    private async Task ConfigureDefaultM8T(LegacyUbloxReceiver receiver)
    {
        await ConfigureM8Common(receiver).ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new GnssSystemConfigurationCommand(
            32,
            _loggerFactory.CreateLogger<GnssSystemConfigurationCommand>(),
            [
                new GnssSystemConfigBlock(0, 8, 16), //enable gps
                new GnssSystemConfigBlock(1, 1, 3), //enable sbas
                new GnssSystemConfigBlock(3, 8, 16, false), //disable qzss
                new GnssSystemConfigBlock(4, 0, 8, false, 3), //disable galelio
                new GnssSystemConfigBlock(5, 0, 3, true, 5), //enable glonass
                new GnssSystemConfigBlock(6, 8, 14) //enable beidou
            ])).ConfigureAwait(false);
    }

    /// <summary>
    /// The order is NMEA output rates, navigation engine settings, UART1 port settings, and
    /// SaveConfigCommand last of the four. Each step runs only after the previous send has
    /// completed.
    /// </summary>
    private async Task ConfigureM8Common(LegacyUbloxReceiver receiver)
    {
        await SetDefaultNmeaRates(receiver).ConfigureAwait(false);
        await SetDefaultNavigationEngineSettings(receiver).ConfigureAwait(false);
        //set UART1 baud rate to 115200
        await receiver.SendCommandWithSilentFailure(new SetPortConfigCommand(
            0x01,
            0x0,
            null,
            115200,
            0,
            0,
            _loggerFactory.CreateLogger<SetPortConfigCommand>()
        ));
        await receiver.SendCommandWithSilentFailure(new SaveConfigCommand(_loggerFactory.CreateLogger<SaveConfigCommand>()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The reset is sent to any IGnssReceiver. The default profile is re-applied only when the
    /// receiver is a LegacyUbloxReceiver; other receivers stop after the reset.
    /// </summary>
    private async Task OnJuniperFactoryReset(IGnssReceiver receiver)
    {
        await receiver.SendCommandWithSilentFailure(new ResetDefaultsCommand(_loggerFactory.CreateLogger<ResetDefaultsCommand>()))
            .ConfigureAwait(false);
        if (receiver is LegacyUbloxReceiver r)
            await ConfigureDefaults(r).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the send task without awaiting it, so the caller's await covers it. It sets the
    /// Pedestrian dynamic model and automatic 2D/3D fixing, and the remaining numeric arguments are
    /// passed positionally to NavigationEngineSettingsCommand.
    /// </summary>
    private Task SetDefaultNavigationEngineSettings(LegacyUbloxReceiver receiver)
    {
        return receiver.SendCommandWithSilentFailure(new NavigationEngineSettingsCommand(_loggerFactory.CreateLogger<NavigationEngineSettingsCommand>(),
            UbloxPlatform.Pedestrian,
            PositionFixingMode.Auto2D3D,
            0,
            10000,
            5,
            250,
            250,
            100,
            300,
            20,
            60,
            0,
            0,
            1,
            UbloxUtcStandard.Unspecified));
    }

    /// <summary>
    /// Sets nine NMEA sentences (GGA, GLL, GSA, GSV, RMC, VTG, GST, ZDA, GNS) to rate 1, one after
    /// another. A single logger instance is shared by all nine commands.
    /// </summary>
    private async Task SetDefaultNmeaRates(LegacyUbloxReceiver receiver)
    {
        var setMessageRateCommandLogger = _loggerFactory.CreateLogger<SetMessageRateCommand>();
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gga, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gll, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gsa, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gsv, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Rmc, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Vtg, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gst, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Zda, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
        await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gns, 1, setMessageRateCommandLogger))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Both overrides complete immediately without contacting the receiver, so refreshing or saving
    /// this page does not touch the device.
    /// </summary>
    public override Task Refresh(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }

    public override Task Save(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes with true without sending anything, so cancelling leaves the receiver untouched.
    /// </summary>
    private Task OnCancel(IGnssReceiver receiver)
    {
        return Task.FromResult(true);
    }
}
