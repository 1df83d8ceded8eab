/*
 * A source of GGA events, which carry NmeaGgaStringEventArgs.
 */
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Devices;

public interface IGgaProvider
{
	event EventHandler<NmeaGgaStringEventArgs>? GgaReceived;
}
