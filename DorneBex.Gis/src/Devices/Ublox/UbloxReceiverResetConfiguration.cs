/*
 * Resets a u-blox receiver to a set of default values and also checks and applies a smaller
 * "optimal" subset of settings. The only UI element is a confirm-guarded button: choosing Restore
 * Defaults runs ConfigureDefaults, which writes the defaults as one value-set command and then
 * hard-resets the receiver with a cold start. ConfigureOptimally and IsOptimallyConfigured form
 * the optimizer side, one writing a subset of keys and the other reading three of them back.
 * Refresh reads nothing because this configuration holds no receiver state.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class UbloxReceiverResetConfiguration : ReceiverConfiguration, IReceiverConfigurationOptimizer
{
    public const sbyte DefaultMaskAngleConfiguration = 10;
    /// <summary>
    /// This is an inclusive upper limit. IsOptimallyConfigured fails only when the stored angle is
    /// greater than 45, so 45 passes and 46 fails.
    /// </summary>
    public const sbyte MaskAngleOutOfRange = 45;

    /// <summary>
    /// These two values match what IsOptimallyConfigured accepts: compat off and high precision on.
    /// </summary>
    public const bool DefaultNmeaCompatConfiguration = false;
    public const bool DefaultNmeaHighPrecConfiguration = true;

    public const bool DefaultSbasEnabled = true;
    public const ulong DefaultSbasPrnConfiguration = 0;
    public const bool DefaultSbasUseIntegrity = false;
    public const bool DefaultSbasUseRanging = true;
    public const bool DefaultSbasUseTestMode = false;

    public const bool DefaultSlasEnabled = true;

    public const ushort DefaultUpdateRateMs = 1000;

    public UbloxReceiverResetConfiguration(ILoggerFactory loggerFactory) : base(8)
    {
        LoggerFactory = loggerFactory;
        Logger = LoggerFactory.CreateLogger<UbloxReceiverResetConfiguration>();

        DisplayName = Resources.ReceiverReset;
        Description = Resources.FactoryResetDescription;
        // The button first shows the confirm caption and text. Restore Defaults then calls
        // ConfigureDefaults with the receiver, while Cancel returns an already completed task.
        Parameters.Add(new ButtonConfigurationParameter(Resources.ResetReceiver,
            ButtonConfigurationParameter.New(ConfigureDefaults, Resources.RestoreDefaults),
            [ButtonConfigurationParameter.New(_ => Task.CompletedTask, Resources.Cancel)])
        {
            ConfirmMessageCaption = Resources.ReceiverReset,
            ConfirmMessageText = Resources.Reset_Receiver_Prompt
        });
    }

    protected ILogger<UbloxReceiverResetConfiguration> Logger { get; }
    protected ILoggerFactory LoggerFactory { get; }

    /// <summary>
    /// The order is fixed: the defaults are sent, with retries, before the reset, and the returned
    /// task completes only after the post-reset delay.
    /// </summary>
    public async Task ConfigureDefaults(IGnssReceiver receiver)
    {
        await SetDefaults(receiver);

        await PerformColdStart(receiver);
    }

    /// <summary>
    /// This is virtual so subclasses can change what is written; the base version sends ten keys in
    /// a single command.
    /// </summary>
    protected virtual async Task SetDefaults(IGnssReceiver receiver)
    {
        Logger.LogDebug("Setting default configuration.");

        var data = new ConfigurationData();
        data.AddData(UpdateRateConfiguration.ConfigurationKey, DefaultUpdateRateMs);
        data.AddData(NmeaPrecisionConfiguration.NmeaCompatConfigurationKey, DefaultNmeaCompatConfiguration);
        data.AddData(NmeaPrecisionConfiguration.NmeaHighPrecConfigurationKey, DefaultNmeaHighPrecConfiguration);
        data.AddData(ElevationMaskAngleConfiguration.ConfigurationKey, DefaultMaskAngleConfiguration);
        data.AddData(CorrectionSourceConfiguration.SbasConfigurationKey, DefaultSbasEnabled);
        data.AddData(CorrectionSourceConfiguration.SlasConfigurationKey, DefaultSlasEnabled);
        data.AddData(SbasConfiguration.ConfigurationKey, DefaultSbasPrnConfiguration);
        data.AddData(SbasSettingsConfiguration.UseIntegrityKey, DefaultSbasUseIntegrity);
        data.AddData(SbasSettingsConfiguration.UseRangingKey, DefaultSbasUseRanging);
        data.AddData(SbasSettingsConfiguration.UseTestModeKey, DefaultSbasUseTestMode);
        // The values are written with all layer flags set, so every layer is targeted.
        var setCmd = new ConfigurationValueSetCommand(LoggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All);
        await receiver.SendCommandWithRetry(setCmd).ConfigureAwait(false);
    }

    private async Task PerformColdStart(IGnssReceiver receiver)
    {
        Logger.LogDebug("Performing cold start.");

        // Cold start with an immediate hardware reset; this command goes through SendCommand, not
        // SendCommandWithRetry.
        var resetCmd = new ResetReceiverCommand(
            ResetReceiverCommand.StartType.ColdStart,
            ResetReceiverCommand.ResetType.HardwareResetImmediate,
            LoggerFactory.CreateLogger<ResetReceiverCommand>());
        await receiver.SendCommand(resetCmd).ConfigureAwait(false);

        // delay for device to boot up
        await Task.Delay(2000).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes only the mask angle, the two NMEA precision flags and the SBAS PRN setting, leaving
    /// the update rate and correction sources untouched. It is virtual so subclasses can add keys.
    /// </summary>
    protected virtual void SetOptimalConfigurationData(ConfigurationData configData)
    {
        configData.AddData(ElevationMaskAngleConfiguration.ConfigurationKey, DefaultMaskAngleConfiguration);
        // These literals equal DefaultNmeaCompatConfiguration and
        // DefaultNmeaHighPrecConfiguration.
        configData.AddData(NmeaPrecisionConfiguration.NmeaCompatConfigurationKey, false);
        configData.AddData(NmeaPrecisionConfiguration.NmeaHighPrecConfigurationKey, true);
        configData.AddData(SbasConfiguration.ConfigurationKey, DefaultSbasPrnConfiguration);
    }

    /// <summary>
    /// Returns the send task directly instead of awaiting it, so failures surface to whoever awaits
    /// the result.
    /// </summary>
    public Task ConfigureOptimally(IGnssReceiver receiver)
    {
        var data = new ConfigurationData();
        SetOptimalConfigurationData(data);

        var setCmd = new ConfigurationValueSetCommand(LoggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All);
        return receiver.SendCommandWithRetry(setCmd);
    }

    /// <summary>
    /// Reads the three keys in a single get command, then checks them in order. For example, a mask
    /// angle of 50 returns false before the NMEA flags are looked at, and a mask angle of 10 with
    /// compat off and high precision on returns true.
    /// </summary>
    public virtual async Task<bool> IsOptimallyConfigured(IGnssReceiver receiver)
    {
        var keys = new[]
        {
            ElevationMaskAngleConfiguration.ConfigurationKey,
            NmeaPrecisionConfiguration.NmeaCompatConfigurationKey,
            NmeaPrecisionConfiguration.NmeaHighPrecConfigurationKey
        };
        var cmd = new ConfigurationValueGetCommand(LoggerFactory.CreateLogger<ConfigurationValueGetCommand>(), keys);
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        var maskAngle = cmd.GetInt8(ElevationMaskAngleConfiguration.ConfigurationKey);
        if (maskAngle > MaskAngleOutOfRange)
        {
            return false;
        }

        var compat = cmd.GetBoolean(NmeaPrecisionConfiguration.NmeaCompatConfigurationKey);
        var highPrec = cmd.GetBoolean(NmeaPrecisionConfiguration.NmeaHighPrecConfigurationKey);
        // Either compat mode being on or high precision being off is enough to fail.
        if (compat || !highPrec)
        {
            return false;
        }

        return true;
    }

    public override Task Refresh(IGnssReceiver receiver)
    {
        // send nothing
        return Task.CompletedTask;
    }
}
