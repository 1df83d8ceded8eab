/*
 * A GNSS device that processes NMEA, raises GGA events, reads from an optional data provider, and
 * is disposed asynchronously.
 */
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public interface INmeaGnssDevice : IGnssDevice, IGnssPositionProcessor, INmeaProcessor, IGgaProvider, IAsyncDisposable
{
	IGnssDataProvider? DataProvider { get; }
}
