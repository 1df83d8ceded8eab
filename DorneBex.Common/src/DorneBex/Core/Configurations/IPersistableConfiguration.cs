namespace DorneBex.Core.Configurations
{
	/// <summary>
	/// OnPersistData saves to the store; OnRefresh reloads from it.
	/// </summary>
	public interface IPersistableConfiguration
	{
		void OnPersistData(ISettingStore settingStorage);

		void OnRefresh(ISettingStore settingStore);
	}
}
