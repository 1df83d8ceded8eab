namespace DorneBex.Core.Configurations
{
	/// <summary>
	/// Settings are keyed by name and saved as a string or as an object.
	/// </summary>
	public interface ISettingStore
	{
		string Get(string setting);

		T Get<T>(string setting);

		void Save(string setting, string value);

		void Save(string setting, object value);
	}
}
