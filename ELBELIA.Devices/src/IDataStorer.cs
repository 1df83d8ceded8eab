namespace ELBELIA.Devices;

/// <summary>
/// This interface is used to get the key for the calculated values and segmented data.
/// </summary>
public interface IDataStorer
{
    /// <summary>
    /// Sets the data path.
    /// </summary>
    /// <param name="path">The path.</param>
    void SetDataPath(string path);

	/// <summary>
	/// Sets the map setting store.
	/// </summary>
	/// <param name="settingStore">The setting store.</param>
	void SetMapSettingStore(IMapSettingStore settingStore);
}
