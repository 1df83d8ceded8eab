/*
 * Sends "$JK,SHOW" with a three-second timeout and parses the reply into five codes: permanent
 * activations, temporary subscriptions, expiration date, downgrade and option. A list of further
 * named activations follows them. The hex codes are decoded into SubscriptionFeatures and
 * DowngradeFeatures flags on each property read. AllActive merges them into the feature set that
 * GetFeatureSubscriptions, GetMaxUpdateRate and IsAtlasSubscriptionActive rely on.
 * NotifyUserIfNearExpiration turns the parsed expiration date into warnings through
 * NotificationHelper, and every field is buffered so ResponseString can rebuild the reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JkShowCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Static, so one value is shared by all instances; the constructor taking additionalInfo
        /// appends to it, and ResponseString reads it.
        /// </summary>
        public static string ID = "JK,SHOW";
        private readonly StringBuilder _replyBuilder = new();

        public List<string> AllActivationsAndSubscriptions { get; } = [];

        public SubscriptionFeatures AllActive
        {
            get
            {
                // Permanent and temporary flags are OR-ed together. TenHertz is then added only
                // when none of the OneHertz, FiveHertz or ZeroHertz downgrade flags is set and
                // TwentyHertz is not already active.
                var active = PermanentActivations | ExpireableSubscriptions;
                if (!DowngradeFeatures.HasFlag(DowngradeFeatures.OneHertz) &&
                    !DowngradeFeatures.HasFlag(DowngradeFeatures.FiveHertz) &&
                    !DowngradeFeatures.HasFlag(DowngradeFeatures.ZeroHertz) &&
                    !active.HasFlag(SubscriptionFeatures.TwentyHertz))
                {
                    active |= SubscriptionFeatures.TenHertz;
                }

                return active;
            }
        }

        public JkShowCommand(ILogger<JkShowCommand> logger, string? fixedResponse = null)
        : base(ID, $"${ID}\r\n", logger)
        {
            Timeout = TimeSpan.FromSeconds(3);
            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public JkShowCommand(string additionalInfo, ILogger<JkShowCommand> logger, string fixedResponse = null)
        : base(ID + additionalInfo, $"${ID}{additionalInfo}\r\n", logger)
        {
            ID += additionalInfo;
            Timeout = TimeSpan.FromSeconds(3);
            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public string? ActivationsAndSubscriptionsCode { get; }

        public string? DowngradeCode { get; private set; }

        public DowngradeFeatures DowngradeFeatures
        {
            get
            {
                // The code is read as hexadecimal, so "1A" gives 26; a missing or unparsable code
                // gives 0.
                int.TryParse(DowngradeCode, NumberStyles.HexNumber, null, out var downgradeFeatures);
                return (DowngradeFeatures)downgradeFeatures;
            }
        }

        public SubscriptionFeatures ExpireableSubscriptions
        {
            get
            {
                // Uses the same hex decoding as DowngradeFeatures, with 0 on failure.
                int.TryParse(TemporarySubscriptionsCode, NumberStyles.HexNumber, null, out var subscriptions);
                return (SubscriptionFeatures)subscriptions;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The result is true when AtlasBasic is in AllActive, or
        /// when H10 or H30 is a temporary subscription and the expiration date is still in the
        /// future.
        /// </summary>
        public bool IsAtlasSubscriptionActive => AllActive.HasFlag(SubscriptionFeatures.AtlasBasic) ||
                                                       (ExpireableSubscriptions.HasFlag(SubscriptionFeatures.AtlasH10) ||
                                                        ExpireableSubscriptions.HasFlag(SubscriptionFeatures.AtlasH30)) && SubscriptionsExpirationDate > DateTime.Now;

        public string? OptCode { get; private set; }

        /// <summary>
        /// Current Permanent activations
        /// </summary>
        public SubscriptionFeatures PermanentActivations
        {
            get
            {
                int.TryParse(PermanentActivationsCode, NumberStyles.HexNumber, null, out var activations);
                return (SubscriptionFeatures)activations;
            }
        }

        public string? PermanentActivationsCode { get; private set; }

        /// <summary>
        /// Each buffered field carries a trailing comma, which is cut here; fields "A" and "B" give
        /// "$&gt;JK,SHOW,A,B" while ID is unchanged.
        /// </summary>
        public override string ResponseString => $"$>{ID},{(_replyBuilder.Length > 0 ? _replyBuilder.ToString(0, _replyBuilder.Length - 1) : string.Empty)}";

        /// <summary>
        /// Current Subscriptions expiration date. It will not be available if there are no expirable subscriptions.
        /// </summary>
        public DateTime SubscriptionsExpirationDate
        {
            get
            {
                // Only the exact MM/dd/yyyy form parses; anything else, including a missing code,
                // yields DateTime.MinValue.
                DateTime.TryParseExact(SubscriptionsExpirationDateCode, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result);
                return result;
            }
        }

        public string? SubscriptionsExpirationDateCode { get; private set; }

        public string? TemporarySubscriptionsCode { get; private set; }

        public SubscriptionFeatures GetFeatureSubscriptions()
        {
            // Returns the same value as AllActive, including the added TenHertz.
            return AllActive;
        }

        public ReceiverUpdateRates GetMaxUpdateRate(HemisphereReceiver hemisphereReceiver)
        {
            // A missing or "0" downgrade code means no rate cap is given, so the rate comes from
            // the features instead.
            if (string.IsNullOrEmpty(DowngradeCode) || DowngradeCode == "0")
            {
                // Without an expiration-date code the method falls back to 1 Hz.
                if (string.IsNullOrEmpty(SubscriptionsExpirationDateCode))
                {
                    return ReceiverUpdateRates.One;
                }

                // DF5r engines look only at permanent activations. Other engines use AllActive,
                // which also counts temporary subscriptions and the implied TenHertz.
                var subscriptionFeatures = hemisphereReceiver.InfoCommand.GpsEngine == GpsEngine.DF5r
                    ? PermanentActivations
                    : GetFeatureSubscriptions();

                if (subscriptionFeatures.HasFlag(SubscriptionFeatures.TwentyHertz))
                {
                    return ReceiverUpdateRates.Twenty;
                }

                return ReceiverUpdateRates.Ten;
            }

            // Here the downgrade code is read as decimal and bucketed downward: "12" gives Ten,
            // "3" gives Two, and a non-decimal code such as "1A" gives One.
            if (int.TryParse(DowngradeCode, out var maxUpdateRate))
            {
                if (maxUpdateRate >= 20)
                {
                    return ReceiverUpdateRates.Twenty;
                }

                if (maxUpdateRate >= 10)
                {
                    return ReceiverUpdateRates.Ten;
                }

                if (maxUpdateRate >= 5)
                {
                    return ReceiverUpdateRates.Five;
                }

                if (maxUpdateRate >= 2)
                {
                    return ReceiverUpdateRates.Two;
                }

                return ReceiverUpdateRates.One;
            }

            return ReceiverUpdateRates.One;
        }

        public void NotifyUserIfNearExpiration()
        {
            var expirationDate = SubscriptionsExpirationDate;
            // TimeSpan.Days truncates toward zero, so 3.5 days ahead gives 3, and a date up to a
            // day in the past still gives 0. An unparsed date (MinValue) gives a large negative
            // number and no notice.
            var timeUntilExpiration = expirationDate - DateTime.Now;
            var totalDaysUntilExpiration = timeUntilExpiration.Days;

            // A date that expired one to five days ago raises a user notification instead of a
            // toast.
            if (totalDaysUntilExpiration is < 0 and > -6)
            {
                NotificationHelper.SendUser(this,
                    new NotificationArgs(
                        string.Format(Resources.Atlas_ExpiredMessageFormat, expirationDate.ToString("d", CultureInfo.CurrentCulture))
                        , Resources.Atlas_ExpiredTitle, Severity.Warning, NotificationActionGroup.None));
            }
            else if (totalDaysUntilExpiration is >= 0 and <= 5)
            {
                // With 0 to 5 days left, the toast names the day count.
                NotificationHelper.SendToast(this,
                    new NotificationArgs(
                        string.Format(Resources.Atlas_ExpiresMessageFormat, expirationDate.ToString("d", CultureInfo.CurrentCulture)),
                        string.Format(Resources.Atlas_ExpiresDaysFormat, timeUntilExpiration.Days),
                        Severity.Warning, NotificationActionGroup.None));
            }
            else if (totalDaysUntilExpiration is > 5 and <= 12)
            {
                // Covers 6 to 12 days left.
                NotificationHelper.SendToast(this,
                    new NotificationArgs(
                        string.Format(Resources.Atlas_ExpiresMessageFormat, expirationDate.ToString("d", CultureInfo.CurrentCulture)),
                        Resources.Atlas_ExpiresNextWeek, Severity.Warning, NotificationActionGroup.None));
            }
            else if (totalDaysUntilExpiration is > 12 and <= 23)
            {
                // Covers 13 to 23 days left.
                NotificationHelper.SendToast(this,
                    new NotificationArgs(
                        string.Format(Resources.Atlas_ExpiresMessageFormat, expirationDate.ToString("d", CultureInfo.CurrentCulture)),
                        Resources.Atlas_ExpiresIn2Weeks, Severity.Warning, NotificationActionGroup.None));
            }
            else if (totalDaysUntilExpiration is > 23 and < 32)
            {
                // Covers 24 to 31 days left; anything later, or further in the past, sends
                // nothing.
                NotificationHelper.SendToast(this,
                    new NotificationArgs(
                        string.Format(Resources.Atlas_ExpiresMessageFormat, expirationDate.ToString("d", CultureInfo.CurrentCulture)),
                        Resources.Atlas_ExpiresNextMonth, Severity.Warning, NotificationActionGroup.None));
            }
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // Every field is buffered for ResponseString before the switch, even ones later
            // rejected.
            _replyBuilder.Append(fieldData);
            _replyBuilder.Append(',');

            switch (fieldIndex)
            {
                case 0:
                    PermanentActivationsCode = fieldData;
                    return true;

                case 1:
                    TemporarySubscriptionsCode = fieldData;
                    return true;

                case 2:
                    SubscriptionsExpirationDateCode = fieldData;
                    return true;

                case 3:
                    DowngradeCode = fieldData;
                    return true;

                case 4:
                    OptCode = fieldData;
                    return true;

                default:
                    // Index 5 is the first list entry, so the list is cleared there before
                    // refilling. From index 5 on, blank fields are rejected and non-blank ones are
                    // appended in order.
                    if (fieldIndex == 5)
                    {
                        AllActivationsAndSubscriptions.Clear();
                    }

                    if (!string.IsNullOrWhiteSpace(fieldData))
                    {
                        AllActivationsAndSubscriptions.Add(fieldData);
                        return true;
                    }

                    return false;
            }
        }
    }
}
