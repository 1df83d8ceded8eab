/*
 * Shows a page with one button that calls OnOpenWebViewMessage on the receiver given to the
 * constructor; Refresh does nothing, so the page never depends on receiver state.
 */
using DorneBex.Gis.Properties;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class HemisphereFeatureUpgradeConfiguration : ReceiverConfiguration
	{
		#region (De)Constructors

		/// <summary>
		/// The method group binds to this receiver now, so the button acts on it and not on any
		/// receiver later passed to Refresh.
		/// </summary>
		public HemisphereFeatureUpgradeConfiguration(HemisphereReceiver hemisphereReceiver) : base(14)
		{
			DisplayName = Resources.HemisphereSubscriptionConfiguration_UpgradeGeodeName;
			Description = Resources.HemisphereSubscriptionConfiguration_UpgradeGeodeDescription;
			var button = new ButtonConfigurationParameter(
				Resources.HemisphereSubscriptionConfiguration_ViewAvailableFeaturesName,
				ButtonConfigurationParameter.New(hemisphereReceiver.OnOpenWebViewMessage, Resources.HemisphereSubscriptionConfiguration_ViewAvailableFeaturesName)
			);
			Parameters.Add(button);
		}

		#endregion

		#region Methods
		public override Task Refresh(IGnssReceiver receiver) => Task.CompletedTask;

		#endregion
	}
}
