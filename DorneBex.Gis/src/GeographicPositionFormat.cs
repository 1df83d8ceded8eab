/*
 * Formats for geographic positions: decimal degrees, degrees-minutes, or degrees-minutes-seconds.
 */
namespace DorneBex.Gis;

public enum GeographicPositionFormat
{
	DecimalDegrees = 0,
	DegreesMinutes = 1,
	DegreesMinutesSeconds = 2
}
