namespace DorneBex.Gis.Devices;

/// <summary>
/// A base type for all GNSS devices we monitor in our system.
/// </summary>
public interface IGnssDevice : IGnssPositionProcessor
{
	/// <summary>
	/// True when the device is enabled manually or detected as work-capable.
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// Disconnect from the incoming NMEA data stream.
	/// </summary>
	Task Disable();

	/// <summary>
	/// Attempt to enable the device.
	/// </summary>
	Task Enable(CancellationToken cancellationToken = default);
}
