namespace DorneBex.Core.Configurations
{
	public interface IConfigurationManager
	{
		ConfigurationGroup Configurations { get; }

		ConfigurationContainer Container { get; }

		int TotalConfigurations { get; }

		/// <summary>
		/// Looks up a device configuration by an integer key.
		/// </summary>
		DeviceConfiguration GetConfiguration(int key);
	}
}
