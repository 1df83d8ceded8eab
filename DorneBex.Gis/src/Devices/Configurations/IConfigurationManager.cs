namespace DorneBex.Gis.Devices.Configurations;

/// <summary>
/// Access to a receiver's configuration tree, looked up by parameter key.
/// </summary>
public interface IConfigurationManager
{
	/// <summary>
	/// The root group of all configurations.
	/// </summary>
	ConfigurationGroup Configurations { get; }

	ConfigurationContainer Container { get; }

	/// <summary>
	/// Easy way to find out how many configurations we have on this receiver.
	/// </summary>
	int TotalConfigurations { get; }

	/// <summary>
	/// Get a specific <see cref="ReceiverConfiguration"/> by <see cref="IParameter.Key"/>.
	/// </summary>
	/// <param name="key"><see cref="IParameter.Key"/></param>
	ReceiverConfiguration GetConfiguration(int key);

	/// <summary>
	/// Returns a <see cref="ConfigurationGroup"/> by key.
	/// </summary>
	ConfigurationGroup GetConfigurationGroup(int key);
}
