/*
 * Shows a Hemisphere receiver's serial number, its downgrades and activations, and which expirable
 * subscriptions expire and when, as three read-only text parameters. Refresh first needs a valid
 * active configuration from the receiver; without one, this configuration is disabled and nothing
 * else changes. A private flag, true at construction and set again by Save, makes the next Refresh
 * re-query subscription info and receiver info. After that, receiver info is queried only while
 * the serial number is blank. Save writes nothing to the receiver, so the apply-code configuration
 * calls it to force that re-query.
 */
using System;
using System.Collections.Generic;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

internal class HemisphereSubscriptionConfiguration : ReceiverConfiguration
{
    private readonly DisplayTextConfigurationParameter _activationsAndSubscriptionsParameter;
    private readonly DisplayTextConfigurationParameter _expiringSubscriptionsParameter;
    private readonly DisplayTextConfigurationParameter _receiverSerialNumberParameter;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// True at the start so that the first Refresh queries the receiver. It is cleared by every
    /// Refresh that gets past the configuration check.
    /// </summary>
    private bool _forceRefresh = true;

    public HemisphereSubscriptionConfiguration(ILoggerFactory loggerFactory) : base(HemisphereConfigurations.Subscription)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        DisplayName = Resources.HemisphereSubscriptionConfiguration_ActivationsName;
        Description = Resources.HemisphereSubscriptionConfiguration_ActivationsDescription;
        _activationsAndSubscriptionsParameter = new DisplayTextConfigurationParameter(Resources.HemisphereSubscriptionConfiguration_ActiveName)
        {
            Description = Resources.HemisphereSubscriptionConfiguration_ActiveDescription
        };
        Parameters.Add(_activationsAndSubscriptionsParameter);
        _expiringSubscriptionsParameter = new DisplayTextConfigurationParameter(Resources.HemisphereSubscriptionConfiguration_ExpirationName)
        {
            Description = Resources.HemisphereSubscriptionConfiguration_ExpirationDescription
        };
        Parameters.Add(_expiringSubscriptionsParameter);
        _receiverSerialNumberParameter = new DisplayTextConfigurationParameter(Resources.HemisphereSubscriptionConfiguration_SerialNumberName)
        {
            Description = Resources.HemisphereSubscriptionConfiguration_SerialNumberDescription
        };
        Parameters.Add(_receiverSerialNumberParameter);
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var hemisphere = (HemisphereReceiver)receiver;
        var jshow = await hemisphere.GetValidActiveConfiguration(true).ConfigureAwait(false);
        if (jshow == null)
        {
            // The display texts keep whatever a previous refresh set.
            IsEnabled = false;
            return;
        }

        if (_forceRefresh)
        {
            await hemisphere.RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);
        }

        // A blank serial number is asked for again on each refresh until one is obtained.
        if (_forceRefresh || string.IsNullOrWhiteSpace(hemisphere.ReceiverInfo?.SerialNumber))
        {
            await hemisphere.SendCommandWithSilentFailure(new ReceiverInfoCommand(_loggerFactory.CreateLogger<ReceiverInfoCommand>()))
                .ConfigureAwait(false);
        }

        _forceRefresh = false;

        // Serial number
        _receiverSerialNumberParameter.DisplayText = hemisphere.ReceiverInfo.SerialNumber;

        // Subscriptions
        var allActive = hemisphere.ActiveSubscription.AllActive;
        var subscriptionExpiration = hemisphere.ActiveSubscription.SubscriptionsExpirationDate;

        // Only expirable features can appear in the expiration text. If none are active, this mask
        // is zero.
        var expandableSubs = allActive & SubscriptionFeatures.ExpirableSubscriptions;
        var expired = subscriptionExpiration < DateTime.Now;
        // The expiration text is the None label when no expirable feature is active or when the
        // expiration year is more than 25 years from the current year. Otherwise it is the
        // features, this wording, and the date as month name, day and year.
        var tense = expired ? "expired on" : "will expire";

        // This will see a low expiration date as there are no expirable subscriptions i.e. no expiration needed
        _expiringSubscriptionsParameter.DisplayText = Math.Abs(subscriptionExpiration.Year - DateTime.Now.Year) > 25 || expandableSubs == 0
            ? SubscriptionFeatures.None.ToFriendlyString()
            : $"{expandableSubs.ToFriendlyString()} {tense} {subscriptionExpiration:MMMM d, yyyy}";

        // Downgrade features come first, then activations, all joined with commas. An empty list
        // gives empty text.
        var friendlyList = new List<string>();

        // Downgrade
        if (hemisphere.ActiveSubscription.DowngradeFeatures > 0)
        {
            friendlyList.AddRange(hemisphere.ActiveSubscription.DowngradeFeatures.ToFriendlyStringCollection());
        }

        // Activations
        // SubscriptionFeatures holds no demo bit, so no demo flag is masked out here.
        var activations = expired ? allActive & ~expandableSubs : allActive;
        // Once the expiration has passed, expirable features are dropped. For example, with one
        // expirable and one other feature active, only the other is listed.
        if (activations > 0)
        {
            // Add activations
            friendlyList.AddRange(activations.ToFriendlyStringCollection());
        }

        _activationsAndSubscriptionsParameter.DisplayText = string.Join(", ", friendlyList);
    }

    /// <summary>
    /// Nothing is sent to the receiver here; this only makes the next Refresh re-query the
    /// receiver.
    /// </summary>
    public override Task Save(IGnssReceiver receiver)
    {
        _forceRefresh = true;
        return Task.CompletedTask;
    }
}
