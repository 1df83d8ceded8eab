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

		/// <summary>
		/// Loads the stored licence of the registration number, decrypted with the key; null when none
		/// is stored.
		/// </summary>
		T Load(string registrationNumber, string encryptionKey);

		void SaveLicense(T license);
	}
}
