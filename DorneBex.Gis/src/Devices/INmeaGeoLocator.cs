/*
 * A geolocator fed by an NMEA data provider and processor, both of which may be null.
 */
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public interface INmeaGeoLocator : IGeoLocator
{
	IGnssDataProvider? DataProvider { get; }

	INmeaProcessor? NmeaProcessor { get; }
}
