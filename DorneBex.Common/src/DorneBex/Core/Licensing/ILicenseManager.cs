/*
 * Tracks the current license of type T: whether it is loaded, valid, expired or registered, its
 * attributes, and its online or offline activation, deactivation, registration and validation.
 * LicenseLoaded signals when a license is loaded, and LocalLicenseProvider gives access to the
 * stored copy.
 */
namespace DorneBex.Core.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	public interface ILicenseManager<T>
		where T : ILicense
	{
		Dictionary<string, string> Errors { get; }

		bool IsExpired { get; }

		bool IsLoaded { get; }

		bool IsOfflineActivation { get; }

		bool IsRegistered { get; }

		bool IsValid { get; }

		T License { get; }

		ILocalLicenseProvider<T> LocalLicenseProvider { get; }

		string RegistrationNumber { get; }

		Task<T> Activate(string softwareKey, string deactivateRegNum = null);

		void ActivateOffline(string softwareKey, string unlockCode);

		Task<T> Deactivate(string softwareKey = null);

		LicenseAttribute GetAttribute(string attributeName);

		LicenseAttribute[] GetAttributes();

		bool HasAttribute(string attribute);

		event EventHandler LicenseLoaded;

		Task<TIn> Register<TIn>(TIn registrationData)
			where TIn : RegistrationData;

		Task<T> Validate();
	}
}
