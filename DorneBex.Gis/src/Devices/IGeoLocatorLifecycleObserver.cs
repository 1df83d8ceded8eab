/*
 * Exposes an event raised when the locator service is terminated.
 */
namespace DorneBex.Gis.Devices;

public interface IGeoLocatorLifecycleObserver
{
	event EventHandler LocatorServiceTerminated;
}
