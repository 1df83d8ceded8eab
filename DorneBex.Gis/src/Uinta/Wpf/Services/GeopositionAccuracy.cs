/*
 * Adapts a Windows Geoposition to GnssPositionAccuracy: its dilution-of-precision values go to the
 * base, and the coordinate's accuracy and altitude accuracy become the estimated errors.
 */
using DorneBex.Gis.Positioning;

using Windows.Devices.Geolocation;

namespace Uinta.Wpf.Services;

internal class GeopositionAccuracy : GnssPositionAccuracy
{
	#region Construction

	/// <summary>
	/// When SatelliteData is null, all three dilution values reach the base as null.
	/// </summary>
	public GeopositionAccuracy(Geoposition position) :
			base(position.Coordinate.SatelliteData?.HorizontalDilutionOfPrecision, position.Coordinate.SatelliteData?.VerticalDilutionOfPrecision, position.Coordinate.SatelliteData?.PositionDilutionOfPrecision)
	{
		this.Position = position;

		EstimatedHorizontalError = position.Coordinate.Accuracy;
		EstimatedVerticalError = position.Coordinate.AltitudeAccuracy;
	}

	#endregion

	#region Properties

	public Geoposition Position { get; }

	#endregion
}
