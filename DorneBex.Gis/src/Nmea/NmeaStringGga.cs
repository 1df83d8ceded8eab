using System;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGGA</c> NMEA sentence and exposes parsed fields via strongly-typed properties.
  /// </summary>
  /// <remarks>
  /// Use this type when working with decoded GGA data (e.g., GPS/GNSS fix and altitude).
  /// This is the authoritative type for GPGGA sentences; other NMEA messages are represented by their own types
  /// (e.g., <see cref="NmeaStringRmc"/>, <see cref="NmeaStringGsa"/>).
  /// </remarks>
  public class NmeaStringGga : NmeaTimeString
  {
    public NmeaStringGga(RawNmeaString rawNmeaString) : base(rawNmeaString) { }

    /// <summary>
    /// Gets the age of differential GPS data, in seconds, if provided.
    /// </summary>
    public double? AgeOfDiffCorr { get; private set; }

    /// <summary>
    /// Gets the differential reference station ID, if provided.
    /// </summary>
    public int? DiffRefStationId { get; private set; }

    /// <summary>
    /// Gets the east/west indicator for the longitude value.
    /// </summary>
    public Direction EastWestIndicator { get; private set; }

    /// <summary>
    /// Gets the GPS fix quality.
    /// </summary>
    public FixQuality FixQuality { get; private set; }

    /// <summary>
    /// Gets the geoid separation (height of geoid above WGS84), in <see cref="GeoidSeparationUnits"/>, if provided.
    /// </summary>
    public double? GeoidSeparation { get; private set; }

    /// <summary>
    /// Gets the units for <see cref="GeoidSeparation"/>, if provided.
    /// </summary>
    public NmeaUnit GeoidSeparationUnits { get; private set; }

    /// <summary>
    /// Gets the horizontal dilution of precision reported by the receiver, if provided.
    /// </summary>
    public double? Hdop { get; private set; }

    /// <summary>
    /// Gets the latitude in the original NMEA format (usually <c>ddmm.mmmm</c>), if provided.
    /// </summary>
    public string Latitude { get; private set; }

    /// <summary>
    /// Gets the longitude in the original NMEA format (usually <c>dddmm.mmmm</c>), if provided.
    /// </summary>
    public string Longitude { get; private set; }

    /// <summary>
    /// Gets the mean sea level altitude above the geoid, in <see cref="MslAltitudeUnits"/>.
    /// </summary>
    public double MslAltitude { get; private set; }

    /// <summary>
    /// Gets the units for <see cref="MslAltitude"/>.
    /// </summary>
    public NmeaUnit MslAltitudeUnits { get; private set; }

    /// <summary>
    /// Gets the north/south indicator for the latitude value.
    /// </summary>
    public Direction NorthSouthIndicator { get; private set; }

    /// <summary>
    /// Gets the number of satellites used in the position fix, if provided.
    /// </summary>
    public int? SatelitesUsed { get; private set; }

    /// <summary>
    /// Parses GPGGA-specific fields from raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    /// <remarks>This method is invoked by the base <see cref="NmeaString"/> factory when the message type is <c>GGA</c>.</remarks>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // Indices are zero-based data fields after "$GPGGA,". Missing trailing fields keep their
      // defaults; extra fields are ignored.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          case 0:
            this.UtcTime = token.Data.ParseNmeaUtcTime();
            break;
          case 1:
            // The coordinate is kept as its raw text, with no conversion to degrees. An empty
            // field gives an empty string.
            this.Latitude = token.Data.ToString();
            break;
          case 2:
            this.NorthSouthIndicator = token.Data.ParseNmeaDirection();
            break;
          case 3:
            this.Longitude = token.Data.ToString();
            break;
          case 4:
            this.EastWestIndicator = token.Data.ParseNmeaDirection();
            break;
          case 5:
            // Field 5 carries the fix quality and is handed to ParseFixQuality unchanged.
            this.FixQuality = token.Data.ParseFixQuality();
            break;
          case 6:
            this.SatelitesUsed = token.Data.ParseNmeaInt();
            break;
          case 7:
            this.Hdop = token.Data.ParseNmeaDouble();
            break;
          case 8:
            // An empty altitude field becomes 0, so it cannot be told apart from a real zero
            // altitude. This property is not nullable.
            this.MslAltitude = token.Data.ParseNmeaDouble() ?? 0;
            break;
          case 9:
            // Units follow their values, in pairs at indices 8/9 and 10/11.
            this.MslAltitudeUnits = token.Data.ParseNmeaUnit();
            break;
          case 10:
            this.GeoidSeparation = token.Data.ParseNmeaDouble();
            break;
          case 11:
            this.GeoidSeparationUnits = token.Data.ParseNmeaUnit();
            break;
          case 12:
            this.AgeOfDiffCorr = token.Data.ParseNmeaDouble();
            break;
          case 13:
            this.DiffRefStationId = token.Data.ParseNmeaInt();
            // Field 13 is the last one read; anything after it is ignored.
            break;
        }
      }
    }
  }
}
