/*
 * Holds a host name and a port as two string parameters and keeps them in a setting store under
 * two fixed keys. The host name is checked with NtripConfiguration.ValidateCasterAddress and the
 * port with NtripConfiguration.ValidateIntValue, so it follows the same address rules as the
 * caster configuration. OnPersistData and OnRefresh must use the same keys to round-trip the
 * values. Refresh does not read anything from the receiver.
 */
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System.Threading.Tasks;

namespace DorneBex.Gis.Ntrip
{
    public class DirectIpConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        public DirectIpConfiguration()
            : base(int.MinValue + 2)
        {
            DisplayName = Resources.Configuration_NtripDirectIpCategoryName;

            // Both validators accept null or empty, so Validate alone passes a blank field;
            // IsValid adds the non-empty checks.
            HostNameParameter = new StringConfigurationParameter(
                Resources.HostName,
                delegate (string arg) { return string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateCasterAddress(arg); },
                true)
            {               
                InputScope = InputScope.Url
            };

            PortParameter = new StringConfigurationParameter(
                Resources.Port,
                delegate (string arg) { return string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateIntValue(arg); },
                false)
            { 
                InputScope = InputScope.NumberPad
            };

            Parameters.Add(HostNameParameter);
            Parameters.Add(PortParameter);
        }

        public const string DirectIpHostNameSetting = "ntrip_directiphostname";
        public StringConfigurationParameter HostNameParameter { get; }

        public bool IsValid
        {
            get
            {
                return
                    !string.IsNullOrEmpty(HostNameParameter.Value) && HostNameParameter.Validate() &&
                    !string.IsNullOrEmpty(PortParameter.Value) && PortParameter.Validate();
            }
        }
        public const string DirectIpPortSetting = "ntrip_directipport";
        public StringConfigurationParameter PortParameter { get; }

        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(DirectIpHostNameSetting, HostNameParameter.Value);
            settingStorage.Save(DirectIpPortSetting, PortParameter.Value);
        }

        /// <summary>
        /// Values are assigned exactly as the store returns them, so a missing key leaves the
        /// parameter null, not empty.
        /// </summary>
        public void OnRefresh(ISettingStore settingStore)
        {
            HostNameParameter.Value = settingStore.Get(DirectIpHostNameSetting);
            PortParameter.Value = settingStore.Get(DirectIpPortSetting);
        }
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
