/*
 * Presents five receiver operating modes as checkable parameters and keeps them in step with the
 * receiver. Refresh reads the receiver's active configuration, asks it which modes are enabled and
 * ticks exactly those. Save reads the same list again and sends an enable or disable command only
 * for a mode whose checked state differs from it, then expires the receiver's active
 * configuration.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Hemisphere;

internal class ModeConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public ModeConfiguration(ILoggerFactory loggerFactory) : base(HemisphereConfigurations.Mode)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<ModeConfiguration>();
        DisplayName = Resources.ReceiverMode;
        Description = Resources.ReceiverModeDescription;
        
        // The order of this array is the order of the parameters, and so the order in which Save
        // sends their commands.
        foreach (var mode in new[] { JMode.SureTrack, JMode.Mixed, JMode.NullNmea, JMode.SbasR, JMode.Tunnel })
        {
            Parameters.Add(new JModeParameter(mode));
        }
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var jReceiver = (HemisphereReceiver)receiver;
        var show = await jReceiver.GetValidActiveConfiguration().ConfigureAwait(false);

        if (show is null)
        {
            _logger.LogWarning("Failed to refresh receiver mode");
            return;
        }


        var modes = await show.GetEnabledModes(receiver, _loggerFactory.CreateLogger<JshowCommand>()).ConfigureAwait(false);

        // When the enabled modes cannot be read, every box is cleared rather than left showing an
        // earlier state.
        if (modes is null)
        {
            foreach (var modeParameter in Parameters.OfType<JModeParameter>())
            {
                modeParameter.IsChecked = false; 
            }

            _logger.LogWarning("No modes were not found in {Configuration}", show);
            return;
        }

        foreach (var modeParameter in Parameters.OfType<JModeParameter>())
        {
            modeParameter.IsChecked = modes.Contains(modeParameter.Value); 
        }
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        var jReceiver = (HemisphereReceiver)receiver;
        var show = await jReceiver.GetValidActiveConfiguration().ConfigureAwait(false);
        var modes = await show.GetEnabledModes(receiver, _loggerFactory.CreateLogger<JshowCommand>()).ConfigureAwait(false);

        // A missing list counts as no modes enabled, so each checked mode gets an enable command
        // and no disable is sent.
        modes ??= Array.Empty<JMode>();

        // For example, with SureTrack and Tunnel on and only SureTrack and Mixed checked, just an
        // enable for Mixed and a disable for Tunnel are sent.
        foreach (var modeParameter in Parameters.OfType<JModeParameter>())
        {
            var command = new JModeCommand(modeParameter.Value, _loggerFactory.CreateLogger<JModeCommand>());

            if (modeParameter.IsChecked)
            {
                // Do not send an enable command if a mode is already on
                if(modes.Contains(modeParameter.Value))
                    continue;

                _logger.LogInformation("Enabling {Mode}", modeParameter.Value);
                await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
            }
            else 
            {
                if (!modes.Contains(modeParameter.Value))
                    continue;

                _logger.LogDebug("Disabling {Mode}", modeParameter.Value);
                await receiver.SendCommandWithSilentFailure(command.AsDisabled()).ConfigureAwait(false);
            } 
        }

        // Runs after all commands, since the configuration read at the start of Save predates
        // them.
        jReceiver.ExpireActiveConfiguration();
    }
}
