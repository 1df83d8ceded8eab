using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Provides a way to validate the loaded plugins have a valid license.
/// </summary>
public interface IPluginLicenseValidator
{
	/// <summary>
	/// Validates the plugins have a valid license.
	/// </summary>
	Task EnsureValidLicense();
}
