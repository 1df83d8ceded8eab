using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior of the sqlite file based setting store.
/// </summary>
public interface IMapSettingStore
{
	/// <summary>
	/// Handles when a setting has changed.
	/// </summary>
	event EventHandler<SettingChangedEventArgs> SettingChanged;

	/// <summary>
	/// Retrieves the setting value and covert it using the <paramref name="converter"/>.
	/// </summary>
	/// <typeparam name="T">The type of the result.</typeparam>
	/// <param name="name">The name of the setting.</param>
	/// <param name="converter">The function the value is deserialized with.</param>
	Task<T> GetSetting<T>(string name, Func<string, T> converter);

	/// <summary>
	/// Retrieves the setting value and covert it using the <paramref name="converter"/>.
	/// </summary>
	/// <typeparam name="T">The type of the result.</typeparam>
	/// <param name="name">The name of the setting.</param>
	/// <param name="converter">The function the value is deserialized with.</param>
	Task<T> GetSetting<T>(string name, Func<string, Task<T>> converter);
    
	/// <summary>
	/// Saves a setting to the setting store.
	/// </summary>
	/// <param name="name">The name of the setting.</param>
	/// <param name="value">The value of the setting.</param>
	Task SaveSetting(string name, string value);

	/// <summary>
	/// Returns true if the specified setting value has been persisted; otherwise, false.
	/// </summary>
	/// <param name="name">The name of the setting.</param>
	Task<bool> HasSetting(string name);
}
