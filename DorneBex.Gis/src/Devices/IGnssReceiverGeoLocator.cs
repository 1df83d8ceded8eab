/*
 * A geolocator backed by a GNSS receiver, which may be null.
 */
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public interface IGnssReceiverGeoLocator : IGeoLocator
{
	IGnssReceiver? Receiver { get; }
}
