/*
 * A configuration that persists its data to, and refreshes from, an ISettingStore.
 */
namespace DorneBex.Gis.Devices.Configurations;

public interface IPersistableConfiguration
{
	void OnPersistData(ISettingStore settingStorage);

	void OnRefresh(ISettingStore settingStore);
}
