using System;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGNS</c> NMEA sentence and exposes parsed fields via strongly-typed properties.
  /// </summary>
  public class NmeaStringGns : NmeaTimeString
  {
    public NmeaStringGns(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>
    /// Gets the age of differential correction, in seconds, if provided.
    /// </summary>
    public double? AgeOfDiffCorr { get; private set; }

    /// <summary>
    /// Gets the antenna altitude above/below mean sea level (geoid), if provided.
    /// </summary>
    public double? AntennaAltitude { get; private set; }

    /// <summary>
    /// Gets the differential reference station ID, if provided.
    /// </summary>
    public int? DiffRefStationId { get; private set; }

    /// <summary>
    /// Gets the east/west indicator for the longitude value.
    /// </summary>
    public Direction EastWestIndicator { get; private set; }

    /// <summary>
    /// Gets the GLONASS mode indicator, if provided.
    /// </summary>
    /// <remarks>
    /// Known values: <c>S</c> / <c>N</c>.
    /// </remarks>
    public char? GlonassMode { get; private set; }

    /// <summary>
    /// Gets or sets the GPS or other satellite system mode indicator, if provided.
    /// </summary>
    /// <remarks>
    /// Known values: <c>A</c> / <c>D</c> / <c>E</c>.
    /// </remarks>
    public char? GpsMode { get; set; }

    /// <summary>
    /// Gets the horizontal dilution of precision reported by the receiver, if provided.
    /// </summary>
    public double? Hdop { get; private set; }

    /// <summary>
    /// Gets the latitude in the original NMEA format (usually <c>ddmm.mmmm</c>), if provided.
    /// </summary>
    public string? Latitude { get; private set; }

    /// <summary>
    /// Gets the longitude in the original NMEA format (usually <c>dddmm.mmmm</c>), if provided.
    /// </summary>
    public string? Longitude { get; private set; }

    /// <summary>
    /// Gets the north/south indicator for the latitude value.
    /// </summary>
    public Direction NorthSouthIndicator { get; private set; }

    /// <summary>
    /// Gets the raw mode string from the sentence, if provided.
    /// </summary>
    public string RawMode { get; private set; }

    /// <summary>
    /// Gets the number of satellites used in the position, if provided.
    /// </summary>
    public int? SatsInPosition { get; private set; }

    /// <summary>
    /// Parses GNS-specific fields from raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // Indices are zero-based data fields after the address. Field 9 is read by no case below.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          case 0:
            UtcTime = token.Data.ParseNmeaUtcTime();
            break;
          case 1:
            Latitude = token.Data.ToString();
            break;
          case 2:
            NorthSouthIndicator = token.Data.ParseNmeaDirection();
            break;
          case 3:
            Longitude = token.Data.ToString();
            break;
          case 4:
            EastWestIndicator = token.Data.ParseNmeaDirection();
            break;
          case 5:
            // An empty mode field leaves GpsMode, GlonassMode and RawMode all unset, so RawMode
            // can be null.
            if (!token.Data.IsEmpty)
            {
              if (token.Data.Length > 0)
              {
                // The first character is the GPS mode and the optional second one the GLONASS
                // mode. For "AN", GpsMode is 'A' and GlonassMode is 'N'; any further characters
                // appear only in RawMode.
                GpsMode = token.Data[0];
                if (token.Data.Length >= 2)
                {
                  GlonassMode = token.Data[1];
                }
                RawMode = token.Data.ToString();
              }
            }

            break;
          case 6:
            SatsInPosition = token.Data.ParseNmeaInt();
            break;
          case 7:
            Hdop = token.Data.ParseNmeaDouble();
            break;
          case 8:
            // No altitude units are read alongside this value.
            AntennaAltitude = token.Data.ParseNmeaDouble();
            break;
          // skip geoid Separation
          case 10:
            // Index 9 is passed over, so this reads field 10.
            AgeOfDiffCorr = token.Data.ParseNmeaDouble();
            break;
          case 11:
            DiffRefStationId = token.Data.ParseNmeaInt();
            break;
        }
      }
    }
  }
}
