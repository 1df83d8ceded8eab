using System.Linq;
using System.Threading.Tasks;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip
{
    /// <summary>
    /// Provides configuration options for selecting and managing the RTK protocol used for GNSS correction data.
    /// </summary>
    /// <remarks>Use this class to choose between NTRIP and Direct IP protocols for RTK corrections, and
    /// to manage the configuration details for each protocol. This enables fine-grained control over how GNSS
    /// correction data is received and applied, supporting use cases that require switching between different RTK
    /// services or optimizing for specific network environments.</remarks>
    public class RtkProtocolConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        /// <summary>
        /// Storage key for the chosen protocol; saved values under older keys are not read.
        /// </summary>
        public const string RtkProtocolSetting = "ntrip_rtkprotocol";
        private readonly ReceiverConfiguration _ntripConfiguration;
        private readonly ReceiverConfiguration _directIpConfiguration;

        /// <summary>
        /// Initializes a new instance of the RtkProtocolConfiguration class with the specified NTRIP and Direct IP
        /// configurations.
        /// </summary>
        /// <remarks>Use this constructor to configure RTK (Real-Time Kinematic) communication settings
        /// by providing both NTRIP and Direct IP configurations. This setup allows for flexible switching between them.
        /// </remarks>
        /// <param name="ntripConfiguration">The configuration for the NTRIP (Networked Transport of RTCM via Internet Protocol) interface. Can
        /// be used for switching system to use NTRIP streams.</param>
        /// <param name="directIpConfiguration">The configuration for the Direct IP interface. Can
        /// be used for switching system to use DirectIP streams.</param>
        public RtkProtocolConfiguration(ReceiverConfiguration ntripConfiguration,
            ReceiverConfiguration directIpConfiguration) : 
            base(int.MinValue)
        {
            _ntripConfiguration = ntripConfiguration;
            _directIpConfiguration = directIpConfiguration;

            DisplayName = Resources.Configuration_NtripRtkProtocolCategoryName;            
            Parameter = new RtkProtocolParameter(this);
            // Visibility changes before the new selection is committed, so the matching settings
            // group shows at once.
            Parameter.PreCommitSelectionChanged += (_, args) =>
            {
                UpdateNtripAndDirectIpVisibility(args.Selection as RtkProtocol?);
            };

            Parameters.Add(Parameter);
            // Sets visibility for the starting selection, since the event only fires on later
            // changes.
            UpdateNtripAndDirectIpVisibility(Parameter.SelectedRtkProtocol);
    }

        /// <summary>
        /// Gets the parameter associated with this instance.
        /// </summary>
        public RtkProtocolParameter Parameter { get; }

        public void OnPersistData(ISettingStore settingStorage)
        {
            // With no selection the enum default is saved, whichever protocol that is.
            settingStorage.Save(RtkProtocolSetting, Parameter.SelectedRtkProtocol ?? default);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            // NTRIP is used when nothing has been saved yet.
            RtkProtocol rtkProtocol = RtkProtocol.Ntrip;
            if (settingStore.Get(RtkProtocolSetting) != null)
            {
                rtkProtocol = settingStore.Get<RtkProtocol>(RtkProtocolSetting);
            }

            // First throws if the saved value matches no available item.
            Parameter.SelectedItem = Parameter.AvailableItems.First(item => (RtkProtocol)item.Item == rtkProtocol);
        }

        public override Task Refresh(IGnssReceiver receiver)
        {
            UpdateNtripAndDirectIpVisibility(Parameter.SelectedRtkProtocol);
            return Task.CompletedTask;
        }

        private void UpdateNtripAndDirectIpVisibility(RtkProtocol? protocol)
        {
            // Any selection other than DirectIp, null included, shows the NTRIP group.
            if (protocol is RtkProtocol.DirectIp)
            {
                _ntripConfiguration.IsVisible = false;
                _directIpConfiguration.IsVisible = true;
            }
            else
            {
                _ntripConfiguration.IsVisible = true;
                _directIpConfiguration.IsVisible = false;
            }
        }
    }
}
