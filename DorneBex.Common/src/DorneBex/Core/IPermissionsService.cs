/*
 * Asks for Bluetooth and location permission and returns the level granted; a location request
 * asks for in-use access unless told otherwise.
 */
namespace DorneBex.Core
{
	using System.Threading;
	using System.Threading.Tasks;

	public interface IPermissionsService
	{
		Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = default);

		Task<GeoLocatorPermission> RequestLocationPermission(GeoLocatorPermission? requiredPermission = GeoLocatorPermission.InUse, CancellationToken? cancellationToken = default);
	}
}
