using System;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGBS</c> NMEA sentence and exposes parsed fields via strongly-typed properties.
  /// </summary>
  public class NmeaStringGbs : NmeaTimeString
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NmeaStringGbs"/> class.
    /// </summary>
    /// <param name="rawNmeaString">The raw NMEA sentence this instance will wrap.</param>
    public NmeaStringGbs(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>
    /// Gets the altitude error estimation (standard deviation of altitude error), in meters, if provided.
    /// </summary>
    public double? AltitudeErrorEstimation { get; private set; }

    /// <summary>
    /// Gets the latitude error estimation (standard deviation of latitude error), in meters, if provided.
    /// </summary>
    public double? LatitudeErrorEstimation { get; private set; }

    /// <summary>
    /// Gets the longitude error estimation (standard deviation of longitude error), in meters, if provided.
    /// </summary>
    public double? LongitudeErrorEstimation { get; private set; }

    /// <summary>
    /// Gets the bias, in meters, on the measurement corresponding to PRN, if provided.
    /// RAIM must be enabled to output this. See NMEA 3.01 for more information.
    /// </summary>
    public double? MeasurementErrorEstimate { get; private set; }

    /// <summary>
    /// Gets the PRN number of the failed satellite, if provided.
    /// </summary>
    public int? PrnOfFailedSatellite { get; private set; }

    /// <summary>
    /// Gets the standard deviation of position error, in meters, if provided.
    /// </summary>
    public double? StandardDeviationOfPosition { get; private set; }

    /// <summary>
    /// Parses GPGBS-specific fields from raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // Token indices count data fields after the address, starting at 0. Fields the sentence does
      // not contain leave their properties null.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          case 0:
            // Time is field 0, which is the offset TryGetTimeStamp reads for GBS.
            UtcTime = token.Data.ParseNmeaUtcTime();
            break;
          case 1:
            LatitudeErrorEstimation = token.Data.ParseNmeaDouble();
            break;
          case 2:
            LongitudeErrorEstimation = token.Data.ParseNmeaDouble();
            break;
          case 3:
            AltitudeErrorEstimation = token.Data.ParseNmeaDouble();
            break;
          case 4:
            // An empty PRN field leaves the value null, meaning no failed satellite was reported.
            PrnOfFailedSatellite = token.Data.ParseNmeaInt();
            break;
          case 6:
            // Field 5, the probability of missed detection, is not kept.
            MeasurementErrorEstimate = token.Data.ParseNmeaDouble();
            break;
          case 7:
            StandardDeviationOfPosition = token.Data.ParseNmeaDouble();
            // Any fields after index 7 are ignored.
            break;
        }
      }
    }
  }
}
