/*
 * Setting storage keyed by name, with string and typed reads and writes.
 */
namespace DorneBex.Gis.Devices.Configurations;

public interface ISettingStore
{
	string Get(string setting);

	T Get<T>(string setting);

	void Save(string setting, string value);

	void Save(string setting, object value);
}
