namespace DorneBex.Core.Licensing
{
	/// <summary>
	/// Saves, loads and deletes the licence kept on the device.
	/// </summary>
	public interface ILocalLicenseProvider<T>
		where T : ILicense
	{
		void DeleteStoredLicense();

		T GetStoredLicense();

		void SaveLicense(T license);
	}
}
