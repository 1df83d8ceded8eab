using System;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGST</c> NMEA sentence and exposes parsed fields via strongly-typed properties.
  /// </summary>
  public class NmeaStringGst : NmeaTimeString
  {
    public NmeaStringGst(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>
    /// Gets the altitude and height error standard deviation (meters), if provided.
    /// </summary>
    public double? AltitudeErrorStandardDeviation { get; private set; }

    /// <summary>
    /// Gets the latitude error standard deviation (meters), if provided.
    /// </summary>
    public double? LatitudeErrorStandardDeviation { get; private set; }

    /// <summary>
    /// Gets the longitude error standard deviation (meters), if provided.
    /// </summary>
    public double? LongitudeErrorStandardDeviation { get; private set; }

    /// <summary>
    /// Gets the angle of the semi-major axis of the error ellipse (degrees from true north), if provided.
    /// </summary>
    public double? SemiMajorAxisErrorOrientation { get; private set; }

    /// <summary>
    /// Gets the semi-major axis error ellipse standard deviation (meters), if provided.
    /// </summary>
    public double? SemiMajorAxisOfErrorEllipseStandardDeviation { get; private set; }

    /// <summary>
    /// Gets the semi-minor axis error ellipse standard deviation (meters), if provided.
    /// </summary>
    public double? SemiMinorAxisOfErrorEllipseStandardDeviation { get; private set; }
    
    /// <summary>
    /// Gets the total Root Mean Square (RMS) of standard deviation of range inputs to the 
    /// navigation process (meters), if provided.
    /// </summary>
    /// <remarks>
    /// Values of 0.0 to 99999.9 are valid.
    /// </remarks>
    public double? TotalRmsStandardDeviation { get; private set; }

    /// <summary>
    /// Parses GPGST-specific fields from raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // Indices are zero-based data fields after the address. Empty fields leave their properties
      // null, and fields beyond 7 are ignored.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          case 0:
            // Time is field 0. TryGetTimeStamp does not list GST, so it returns false for these
            // sentences even though the time is parsed here.
            UtcTime = token.Data.ParseNmeaUtcTime();
            break;
          case 1:
            // The RMS value comes first, ahead of the error-ellipse fields 2 to 4.
            TotalRmsStandardDeviation = token.Data.ParseNmeaDouble();
            break;
          case 2:
            SemiMajorAxisOfErrorEllipseStandardDeviation = token.Data.ParseNmeaDouble();
            break;
          case 3:
            SemiMinorAxisOfErrorEllipseStandardDeviation = token.Data.ParseNmeaDouble();
            break;
          case 4:
            SemiMajorAxisErrorOrientation = token.Data.ParseNmeaDouble();
            break;
          case 5:
            LatitudeErrorStandardDeviation = token.Data.ParseNmeaDouble();
            break;
          case 6:
            LongitudeErrorStandardDeviation = token.Data.ParseNmeaDouble();
            break;
          case 7:
            AltitudeErrorStandardDeviation = token.Data.ParseNmeaDouble();
            break;
        }
      }
    }
  }
}
