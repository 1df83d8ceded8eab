/*
 * Named string codes for licensing failures, such as expiry, missing activation, device, network
 * and service problems.
 */
namespace DorneBex.Core.Licensing;

public static class LicenseErrors
{
	/// <summary>
	/// Being const, each value is compiled into the assemblies that use it, so changing one needs
	/// those callers rebuilt.
	/// </summary>
	public const string ActivationCountExceeded = "softwarekey_activation_count";
	public const string ActivationRequired = "not_activated";
	public const string Deauthorized = "device_deauthorized";
	public const string DeviceOffline = "device_offline";
	public const string Expired = "license_expired";
	public const string NetworkError = "network_error";
	public const string ServiceError = "service_error";
	public const string SoftwareKeyInvalid = "softwarekey_valid_key";
	public const string SoftwareKeyRequired = "softwarekey_required";
	public const string Unknown = "unknown_error";
	public const string UnlockCodeInvalid = "unlockcode_invalid";
}
