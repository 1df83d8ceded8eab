/*
 * Exposes the receiver's dynamic platform model as a single pick-list parameter. Refresh polls the
 * navigation engine settings on a LegacyUbloxReceiver and selects the item matching the reported
 * DynModel. Save sends a navigation engine settings command carrying only the selected platform.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

internal class EnvironmentConfiguration : ReceiverConfiguration
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public EnvironmentConfiguration(ILoggerFactory loggerFactory)
        : base(2)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<EnvironmentConfiguration>();

        DisplayName = Resources.Environment;
        Description = Resources.EnvironmentDescription;

        PickList = new UbloxPlatformPickList(this);
        Parameters.Add(PickList);
    }

    public UbloxPlatformPickList PickList { get; }

    /// <inheritdoc />
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var ubxReceiver = (LegacyUbloxReceiver)receiver;
        PollNavigationEngineSettingsCommand cfgRsp = await ubxReceiver.RetrieveEngineSettings()
            .ConfigureAwait(false);
        // A reply without DynModel is treated as a failed poll.
        if (cfgRsp.DynModel == null)
        {
            throw new ReceiverCommandFailedException(Resources.FailedToRefreshEnvironment, cfgRsp);
        }

        var dynModel = cfgRsp.DynModel.Value;
        PickList.Select(dynModel);
    }

    /// <inheritdoc />
    public override async Task Save(IGnssReceiver receiver)
    {
        // Covers both a missing selection and a selection whose Item is null; either case only
        // logs and returns without contacting the receiver.
        if (PickList.SelectedItem == null || PickList.SelectedItem.Item == null)
        {
            _logger.LogWarning("Failed to save environment setting because it was not selected");
            return;
        }

        // Only the platform is supplied; staticHoldDistance is passed explicitly as null.
        var cmd = new NavigationEngineSettingsCommand(_loggerFactory.CreateLogger<NavigationEngineSettingsCommand>(),
            (UbloxPlatform)PickList.SelectedItem.Item, staticHoldDistance: null);
        await receiver.SendCommandWithSilentFailure(cmd)
            .ConfigureAwait(false);
    }
}
