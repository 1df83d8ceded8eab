/*
 * Supplies the application's name, bundle identifier and version string.
 */
namespace DorneBex.Core
{
	public interface IAppIdentity
	{
		string AppName { get; }

		string AppBundleId { get; }

		string AppVersion { get; }
	}
}
