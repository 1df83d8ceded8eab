/*
 * Builds a settings page that lets the user pick subscription features and then request their
 * activation by email. The constructor adds a description text and one or more checkboxes for each
 * feature, then a single request button. Refresh reads the receiver's valid active configuration
 * and disables the page if there is none. Otherwise it records which subscriptions are active and
 * hides the 20Hz, multi-frequency and multi-constellation rows that are already active. The button
 * turns the checked boxes and the recorded subscriptions into an email subject and body and raises
 * them on the receiver; Save only sets _forceRefresh.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Hemisphere
{
	internal class HemisphereAvailableSubscriptionConfiguration : ReceiverConfiguration
	{
		#region Fields

		private readonly CheckboxConfigurationParameter _multiConstellationButton;
		private readonly DisplayTextConfigurationParameter _multiConstellationDisplayText;
		private readonly CheckboxConfigurationParameter _multiFrequencyButton;
		private readonly DisplayTextConfigurationParameter _multiFrequencyDisplayText;
		private readonly ButtonConfigurationParameter _requestUpgradeButton;
		private readonly CheckboxConfigurationParameter _twentyHertzButton;
		private readonly DisplayTextConfigurationParameter _twentyHertzDisplayText;

		/// <summary>
		/// Union of the expiring and permanent subscriptions read by the last Refresh that got past
		/// the configuration check; it goes into the email body, so it keeps its default value
		/// until such a Refresh has run.
		/// </summary>
		private SubscriptionFeatures _currentlyActiveSubscriptions;
		private bool _forceRefresh = true;

		#endregion

		#region (De)Constructors

		public HemisphereAvailableSubscriptionConfiguration() : base(14)
		{
			DisplayName = Resources.Subscription_AvailableActivations;
			Description = Resources.Subscription_AvailableDescription;

			var friendlyName = SubscriptionFeatures.AtlasH10.ToFriendlyString();
			// Atlas H10 Subscription Info
			var displayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			// The H10 checkboxes are held only in Parameters and not in fields, so Refresh never
			// changes their visibility.
			var monthsBtn = new CheckboxConfigurationParameter(null, false, "ON", "OFF");
			var sixMonthsBtn = new CheckboxConfigurationParameter(null, false, "ON", "OFF");
			var yearsBtn = new CheckboxConfigurationParameter(null, false, "ON", "OFF");
			var permanentBtn = new CheckboxConfigurationParameter(null, false, "ON", "OFF");
			Parameters.Add(displayText);
			Parameters.Add(monthsBtn);
			Parameters.Add(sixMonthsBtn);
			Parameters.Add(yearsBtn);
			Parameters.Add(permanentBtn);

			// Atlas H30 Subscription Info
			friendlyName = SubscriptionFeatures.AtlasH30.ToFriendlyString();
			displayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			// yearsBtn is reused as a local; the H30 and Basic checkboxes also stay visible
			// whatever is active.
			yearsBtn = new CheckboxConfigurationParameter($"{friendlyName} Full Year Subscription", false, "ON", "OFF");
			Parameters.Add(displayText);
			Parameters.Add(yearsBtn);

			// Atlas Basic Subscription Info
			friendlyName = SubscriptionFeatures.AtlasBasic.ToFriendlyString();
			displayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			yearsBtn = new CheckboxConfigurationParameter($"{friendlyName} Activation", false, "ON", "OFF");
			Parameters.Add(displayText);
			Parameters.Add(yearsBtn);

			// 20Hz Subscription Info
			friendlyName = SubscriptionFeatures.TwentyHertz.ToFriendlyString();
			// These three features are kept in fields because Refresh shows or hides each text and
			// checkbox pair together.
			_twentyHertzDisplayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			_twentyHertzButton = new CheckboxConfigurationParameter($"{friendlyName} Activation", false, "ON", "OFF");
			Parameters.Add(_twentyHertzDisplayText);
			Parameters.Add(_twentyHertzButton);

			// Multi-Frequency Subscription Info
			friendlyName = SubscriptionFeatures.MultiFrequency.ToFriendlyString();
			_multiFrequencyDisplayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			_multiFrequencyButton = new CheckboxConfigurationParameter($"{friendlyName} Activation", false, "ON", "OFF");
			Parameters.Add(_multiFrequencyDisplayText);
			Parameters.Add(_multiFrequencyButton);

			// Multi-Constellation Subscription Info
			friendlyName = SubscriptionFeatures.MultiConstellation.ToFriendlyString();
			_multiConstellationDisplayText = new DisplayTextConfigurationParameter(friendlyName)
			{
				DisplayText = string.Format(Resources.Subscription_FeatureDescriptionFormat, friendlyName)
			};
			_multiConstellationButton = new CheckboxConfigurationParameter($"{friendlyName} Activation", false, "ON", "OFF");
			Parameters.Add(_multiConstellationDisplayText);
			Parameters.Add(_multiConstellationButton);

			// Common button to trigger email view opening
			_requestUpgradeButton = new ButtonConfigurationParameter(
				Resources.Subscription_GenerateRequest,
				ButtonConfigurationParameter.New(BeginSubscriptionActivationAction, Resources.Subscription_GenerateRequest)
			);
			// Added after every checkbox, so the feature names joined into the email body follow
			// the order in which they were added above.
			Parameters.Add(_requestUpgradeButton);

		}

		#endregion

		#region Methods

		public override async Task Refresh(IGnssReceiver receiver)
		{
			// A direct cast, so a receiver of another type throws InvalidCastException here
			// instead of reaching the null check.
			var hemisphereReceiver = (HemisphereReceiver)receiver;
			var currentConfiguration = await hemisphereReceiver.GetValidActiveConfiguration(true).ConfigureAwait(false);
			if (currentConfiguration == null)
			{
				IsEnabled = false;
				return;
			}
			// The subscription info is re-read only while _forceRefresh is set, so
			// ActiveSubscription below reflects the latest retrieval.
			if (_forceRefresh)
				await hemisphereReceiver.RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);

			_currentlyActiveSubscriptions = hemisphereReceiver.ActiveSubscription.ExpireableSubscriptions
				| hemisphereReceiver.ActiveSubscription.PermanentActivations;

			var availableSubscriptions = SubscriptionFeatures.AtlasBasic
				| SubscriptionFeatures.AtlasH10
				| SubscriptionFeatures.AtlasH30
				| SubscriptionFeatures.TwentyHertz
				| SubscriptionFeatures.MultiFrequency
				| SubscriptionFeatures.MultiConstellation;

			// & binds tighter than |, so this is (all & ~active) | H30 | Basic. For example, with
			// TwentyHertz and AtlasBasic active, TwentyHertz drops out, AtlasBasic is added back,
			// and only the 20Hz rows are hidden.
			availableSubscriptions = availableSubscriptions
				& ~_currentlyActiveSubscriptions | SubscriptionFeatures.AtlasH30
				| SubscriptionFeatures.AtlasBasic;

			var containsTwentyHertz = availableSubscriptions.HasFlag(SubscriptionFeatures.TwentyHertz);
			_twentyHertzDisplayText.IsVisible = containsTwentyHertz;
			_twentyHertzButton.IsVisible = containsTwentyHertz;

			var containsMultiFrequency = availableSubscriptions.HasFlag(SubscriptionFeatures.MultiFrequency);
			_multiFrequencyDisplayText.IsVisible = containsMultiFrequency;
			_multiFrequencyButton.IsVisible = containsMultiFrequency;

			var containsMultiConstellation = availableSubscriptions.HasFlag(SubscriptionFeatures.MultiConstellation);
			_multiConstellationDisplayText.IsVisible = containsMultiConstellation;
			_multiConstellationButton.IsVisible = containsMultiConstellation;
		}

		/// <summary>
		/// Nothing is written to the receiver; this only makes the next Refresh re-read
		/// subscription info.
		/// </summary>
		public override Task Save(IGnssReceiver receiver)
		{
			_forceRefresh = true;
			return Task.CompletedTask;
		}

		private Task BeginSubscriptionActivationAction(IGnssReceiver arg)
		{
			// Deferred query, evaluated at string.Join; it checks only IsChecked, so a checked box
			// whose row is hidden is still listed.
			var selectedParameters = Parameters
				.Where(x => x is CheckboxConfigurationParameter { IsChecked: true })
				.Select(x => x.DisplayName);
			// For any other receiver type no request is raised and the task simply completes.
			if (arg is HemisphereReceiver receiver)
			{
				var emailText = $"Please send more information about" +
					$" activating the following on my Geode:\r\n\r\n" +
					$"{string.Join(", ", selectedParameters)}\r\n\r\nAdditional Info:" +
					$"\r\nReceiver Serial Number: {receiver.ReceiverInfo.SerialNumber}" +
					$"\r\nCurrent Activations/Subscriptions: {_currentlyActiveSubscriptions.ToFriendlyString()}" +
					"\r\n\r\nThank you!\r\n";

				var args = new GenerateActivationRequestArgs(string.Format(Resources.Subscription_EmailSubjectFormat, receiver.ReceiverInfo.SerialNumber), emailText);
				receiver.RaiseGenerateActivationRequestClicked(args);
			}
			return Task.CompletedTask;
		}
		#endregion
	}

	/// <summary>
	/// Immutable subject and body passed to RaiseGenerateActivationRequestClicked when the request
	/// button is pressed.
	/// </summary>
	public class GenerateActivationRequestArgs : EventArgs
	{
		public GenerateActivationRequestArgs(string emailSubject, string emailBody)
		{
			EmailSubject = emailSubject;
			EmailBody = emailBody;
		}

		public string EmailBody { get; }

		public string EmailSubject { get; }
	}
}
