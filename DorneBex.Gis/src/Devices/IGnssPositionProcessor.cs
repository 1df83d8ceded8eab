/*
 * The common read side of any GNSS position source: fix quality, fix type, a nullable position,
 * satellite information and status. Each of these is paired with an event raised on change or on
 * new data, and there is also an error event.
 */
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public interface IGnssPositionProcessor
{
	FixQuality FixQuality { get; }

	FixType FixType { get; }

	GnssPosition? Position { get; }

	GnssSatelliteInfo SatelliteInfo { get; }

	GnssPositionStatus Status { get; }

	event EventHandler<GnssDeviceErrorEventArgs> Error;

	event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;

	event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

	event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;

	event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;
}
