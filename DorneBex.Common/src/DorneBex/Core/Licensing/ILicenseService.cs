/*
 * Sends license activation, deactivation, registration and validation requests, and returns the
 * resulting data as the same type.
 */
namespace DorneBex.Core.Licensing
{
	using System.Threading.Tasks;

	public interface ILicenseService
	{
		Task<T> Activate<T>(T data, string deactivateRegNum = null)
			where T : ILicense;

		Task<T> Deactivate<T>(T data)
			where T : ILicense;

		Task<T> Register<T>(T data)
			where T : RegistrationData;

		Task<T> Validate<T>(T data)
			where T : ILicense;
	}
}
