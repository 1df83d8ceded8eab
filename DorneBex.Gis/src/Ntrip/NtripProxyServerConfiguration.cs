/*
 * Holds the user-editable proxy settings for NTRIP connections (an enabled flag, a host and a
 * port), saves them to a setting store and turns them into ProxyCredentials. The constructor
 * builds the three parameters and adds them to Parameters. OnPersistData writes them under the
 * three setting keys, and OnRefresh reads them back under the same keys. GetProxyCredentials
 * returns the type that NtripSourceTable.Fetch takes, where null means connect without a proxy.
 */
using System.Threading.Tasks;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip;

public class NtripProxyServerConfiguration : ReceiverConfiguration, IPersistableConfiguration
{
    /// <summary>
    /// These keys are shared by OnPersistData and OnRefresh. If one is renamed, values saved under
    /// the old key are no longer read back.
    /// </summary>
    public const string ProxyEnabledSetting = "ntrip_proxyenabled";
    public const string ProxyHostNameSetting = "ntrip_proxyhostname";
    public const string ProxyPortSetting = "ntrip_proxyport";

    public NtripProxyServerConfiguration() : base((int)NtripConfigurationKeys.ProxyServerKey)
    {
        DisplayName = Resources.Configuration_NtripProxyServerCategoryName;

        ProxyEnabledParameter = new CheckboxConfigurationParameter(
            displayName: Resources.Configuration_NtripProxyServerEnabledParameterName,
            checkedName: "ON",
            uncheckedName: "OFF")
        {
            IsChecked = false
        };

        // An empty host is accepted so the proxy can stay unconfigured; any other text must pass
        // the same check as a caster address.
        ProxyHostNameParameter = new StringConfigurationParameter(
            displayName: Resources.Configuration_NtripProxyServerHostParameterName,
            validator: arg => string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateCasterAddress(arg))
        {
            InputScope = InputScope.Url
        };

        // An empty port is accepted; any other text must pass NtripConfiguration.ValidateIntValue.
        ProxyPortParameter = new StringConfigurationParameter(
            displayName: Resources.Configuration_NtripProxyServerPortParameterName,
            validator: arg => string.IsNullOrEmpty(arg) || NtripConfiguration.ValidateIntValue(arg))
        {
            InputScope = InputScope.NumberPad
        };

        Parameters.Add(ProxyEnabledParameter);
        Parameters.Add(ProxyHostNameParameter);
        Parameters.Add(ProxyPortParameter);
    }

    public CheckboxConfigurationParameter ProxyEnabledParameter { get; }
    public StringConfigurationParameter ProxyHostNameParameter { get; }
    public StringConfigurationParameter ProxyPortParameter { get; }

    public ProxyCredentials GetProxyCredentials()
    {
        // Credentials are returned only when the checkbox is on and the port text parses as an
        // int; the host name is not checked here. A disabled proxy, or a port such as "" or "80a",
        // gives null.
        if (ProxyEnabledParameter.IsChecked &&
            int.TryParse(ProxyPortParameter.Value, out int port))
        {
            return new ProxyCredentials()
            {
                HostName = ProxyHostNameParameter.Value,
                Port = port
            };
        }

        return null;
    }

    public void OnPersistData(ISettingStore settingStorage)
    {
        settingStorage.Save(ProxyEnabledSetting, ProxyEnabledParameter.IsChecked);
        settingStorage.Save(ProxyHostNameSetting, ProxyHostNameParameter.Value);
        settingStorage.Save(ProxyPortSetting, ProxyPortParameter.Value);
    }

    public void OnRefresh(ISettingStore settingStore)
    {
        string proxyEnabled = settingStore.Get(ProxyEnabledSetting);
        // Only the exact lowercase string "true" turns the checkbox on. A missing key (null) or
        // any other text, such as "True", leaves it off.
        ProxyEnabledParameter.IsChecked =
            proxyEnabled?.Equals("true") ?? false;
        ProxyHostNameParameter.Value = settingStore.Get(ProxyHostNameSetting);
        ProxyPortParameter.Value = settingStore.Get(ProxyPortSetting);
    }

    /// <summary>
    /// Nothing is read from the receiver, because these settings live only in the setting store.
    /// </summary>
    public override Task Refresh(IGnssReceiver receiver) =>
        Task.CompletedTask;
}
