/*
 * Takes one or two subscription codes separated by a colon and sends each one to a Hemisphere
 * receiver as a JK command. After sending, it flags the receiver's active subscription for
 * refresh, then saves and refreshes the Subscription configuration. It then triggers its own
 * refresh, which blanks the entry. If ATLAS was not active before the codes were sent, the
 * receiver is asked to raise its JASC D1 activation event.
 */
using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Hemisphere;

internal class HemisphereSubscriptionApplyCodeConfiguration : ReceiverConfiguration
{
    private readonly StringConfigurationParameter _upgradeSubscriptionKeyParameter;
    private readonly ILoggerFactory _loggerFactory;

    public HemisphereSubscriptionApplyCodeConfiguration(ILoggerFactory loggerFactory) : base(HemisphereConfigurations.SubscriptionApplyCode)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        DisplayName = Properties.Resources.HemisphereSubscriptionConfiguration_ApplyCodeName;
        Description = Properties.Resources.HemisphereSubscriptionConfiguration_ApplyCodeDescription;
        _upgradeSubscriptionKeyParameter = new StringConfigurationParameter(Properties.Resources.HemisphereSubscriptionConfiguration_ApplyCodeEntryName,
            UpgradeSubscriptionKeyValidator, true)
        {
            Description = Properties.Resources.HemisphereSubscriptionConfiguration_ApplyCodeEntryDescription
        };
        Parameters.Add(_upgradeSubscriptionKeyParameter);
    }

    public override Task Refresh(IGnssReceiver receiver)
    {
        _upgradeSubscriptionKeyParameter.Value = "";
        return Task.CompletedTask;
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        // An empty value still gives one empty entry, which is sent as a bare comma.
        var entries = _upgradeSubscriptionKeyParameter.Value.Trim().Split(':');

        var hemisphere = (HemisphereReceiver)receiver;

        // This is read before any code is sent, so the later check compares against the state
        // before the upgrade.
        var atlasActiveBeforeUpgrade = hemisphere.ActiveSubscription.IsAtlasSubscriptionActive;

        foreach (var entry in entries)
        {
            var command = new JkCommand(_loggerFactory.CreateLogger<JkCommand>(), "," + entry, "$> Subscription Accepted\r\n");
            // Each send is awaited in turn, so codes reach the receiver one at a time in entry
            // order.
            await hemisphere.SendCommandWithSilentFailure(command).ConfigureAwait(false);
        }

        hemisphere.ForceActiveSubscriptionRefresh = true;
        // Saving the Subscription configuration only sets its force-refresh flag, so the refresh
        // raised afterwards re-queries subscription and receiver info.
        await UpdateSubscriptionRelatedConfiguration(hemisphere, HemisphereConfigurations.Subscription).ConfigureAwait(false);

        // Trigger apply code configuration refresh
        receiver.GetConfiguration(HemisphereConfigurations.SubscriptionApplyCode).RaiseTriggerRefresh();

        if (!atlasActiveBeforeUpgrade)
        {
            hemisphere.SendJascD1CommandActivationEvent();
        }
    }

    private async Task UpdateSubscriptionRelatedConfiguration(HemisphereReceiver hemisphereReceiver, int configurationId)
    {
        ReceiverConfiguration configuration = hemisphereReceiver.GetConfiguration(configurationId);
        await configuration.Save(hemisphereReceiver).ConfigureAwait(false);

        configuration.RaiseTriggerRefresh();
    }

    /// <summary>
    /// Null or blank input is accepted. Otherwise there must be one or two colon-separated codes of
    /// exactly 56 characters each. For example, two 56-character codes joined by a colon pass,
    /// while three codes or one 55-character code fail.
    /// </summary>
    private bool UpgradeSubscriptionKeyValidator(string arg)
    {
        var entries = arg?.Trim().Split(':');
        if (!string.IsNullOrWhiteSpace(arg) && (entries == null || entries.Length > 2 || entries.Any(x => x.Length != 56)))
        {
            return false;
        }

        return true;
    }
}
