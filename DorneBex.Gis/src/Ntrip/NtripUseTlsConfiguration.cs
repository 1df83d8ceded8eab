using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Ntrip
{
    /// <summary>
    /// Provides options for using Transport Layer Security (TLS) for NTRIP connections in secure data transfer
    /// scenarios.
    /// </summary>
    /// <remarks>Use this configuration to enable or disable TLS security when establishing NTRIP (Networked
    /// Transport of RTCM via Internet Protocol) connections. The configuration allows applications to specify whether
    /// data streams should be encrypted, which is recommended for sensitive or production environments. Enabling TLS
    /// helps ensure that GNSS correction data is protected from interception or tampering during transmission. Only
    /// NTRIP connections deliver the option.</remarks>
    public class NtripUseTlsConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        /// <summary>
        /// Storage key; changing it means saved values stop being found.
        /// </summary>
        public const string UseTlsSslSetting = "ntrip_usetlsssl";
        private const bool DefaultUseTlsSslValue = false;

        /// <summary>
        /// Sort order in the configuration list, placed just after the RTK protocol selector, which
        /// uses int.MinValue.
        /// </summary>
        public NtripUseTlsConfiguration()
            : base(int.MinValue + 3)
        {
            DisplayName = Resources.Configuration_NtripTlsCategoryName;
            UseTlsSslParameter = new CheckboxConfigurationParameter(
                Resources.Configuration_NtripTlsEnabledParameterName,
                DefaultUseTlsSslValue,
                "ON",
                "OFF")
            {
                IsChecked = DefaultUseTlsSslValue
            };

            Parameters.Add(UseTlsSslParameter);
        }

        /// <summary>Gets the parameter that control whether TLS/SSL is used for NTRIP connections.</summary>
        public CheckboxConfigurationParameter UseTlsSslParameter { get; }

        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(UseTlsSslSetting, UseTlsSslParameter.IsChecked);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            // Get TLS/SSL enabled setting from saved settings
            var sslStr = settingStore.Get(UseTlsSslSetting);
            // Only the exact text "true" turns TLS on; a missing value, "True" or any other text
            // leaves it off.
            UseTlsSslParameter.IsChecked = sslStr?.Equals("true") ?? false;
        }

        /// <summary>
        /// Nothing is read from the receiver; the value comes only from the setting store.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
