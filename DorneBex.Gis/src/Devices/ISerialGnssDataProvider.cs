using DorneBex.Core.IO.Ports;

namespace DorneBex.Gis.Devices;

/// <summary>
/// Used for supplying NMEA0183 strings to various listeners delivered over serial port hardware.
/// </summary>
public interface ISerialGnssDataProvider : IGnssDataProvider, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Setting this changes the rate used on the port.
	/// </summary>
	int BaudRate { get; set; }

	bool IsBluetooth { get; }

	string PortName { get; set; }

	bool PulseEnabled { get; set; }

	ISerialPort? SerialPort { get; }

	/// <summary>
	/// Raised when the underlying port instance is replaced.
	/// </summary>
	event EventHandler<SerialPortChangedEventArgs>? SerialPortChanged;
}
