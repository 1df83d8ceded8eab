namespace DorneBex.Gis.Devices;

/// <summary>
/// Internal use interface to allow tweaking the last serial port provider that we were connected to
/// for deciding what type of geolocator to tie into appropriately.
/// </summary>
public interface IPortInfoGeoLocator : IGeoLocator
{
	/// <summary>
	/// Null when the locator was not connected through a serial port.
	/// </summary>
	SerialPortInfo? PortInfo { get; }
}
