using System;
using System.Collections.Generic;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGSA</c> NMEA sentence and exposes its parsed fields via strongly-typed properties.
  /// </summary>
  public sealed class NmeaStringGsa : NmeaString
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NmeaStringGsa"/> class.
    /// </summary>
    /// <param name="rawNmeaString">The raw NMEA sentence this instance will wrap.</param>
    public NmeaStringGsa(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
      // The list is created once here and filled by ParseData; the property has no setter, so the
      // same instance is always exposed.
      SatellitesInUse = new List<int>();
    }

    /// <summary>
    /// Gets the mode indicating whether the receiver is operating in 2D or 3D mode.
    /// </summary>
    public FixType FixType { get; private set; }

    /// <summary>
    /// Gets the horizontal dilution of precision (HDOP) for the current fix, if provided.
    /// </summary>
    public double? Hdop { get; private set; }

    /// <summary>
    /// Gets the mode indicating whether the receiver is operating in automatic or manual mode.
    /// </summary>
    public SatelliteSelection Mode1 { get; private set; }

    /// <summary>
    /// Gets the position dilution of precision (PDOP) for the current fix, if provided.
    /// </summary>
    public double? Pdop { get; private set; }

    /// <summary>
    /// Gets the list of satellites (PRNs) used in the current solution.
    /// </summary>
    public IList<int> SatellitesInUse { get; }

    /// <summary>
    /// Gets the vertical dilution of precision (VDOP) for the current fix, if provided.
    /// </summary>
    public double? Vdop { get; private set; }

    /// <summary>
    /// Gets the GNSS system ID for the reported satellites, if provided.
    /// </summary>
    public GnssSystemId? Gsid { get; private set; }


    /// <summary>
    /// Parses GPGSA-specific fields from the raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // Fields 2 to 13 are twelve fixed PRN slots. Empty or zero slots are dropped, so the list
      // holds 0 to 12 entries in sentence order.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          // 0: selection mode
          case 0:
            Mode1 = token.Data.ParseMode1();
            break;
          // 1: fix type
          case 1:
            FixType = token.Data.ParseMode2();
            break;

          // 2-13: PRNs of the satellites in use
          case >= 2 and <= 13:
            // An unparseable PRN slot is treated the same as an empty one.
            var satellitePrn = token.Data.ParseNmeaInt();
            if (!satellitePrn.HasValue)
            {
              // Inside the switch, continue moves to the next token without adding anything.
              continue;
            }

            // A PRN of 0 marks an unused slot and is skipped.
            if (satellitePrn == 0)
              continue;

            SatellitesInUse.Add(satellitePrn.Value);
            break;
          // 14: PDOP
          case 14:
            Pdop = token.Data.ParseNmeaDouble();
            break;
          // 15: HDOP
          case 15:
            Hdop = token.Data.ParseNmeaDouble();
            break;
          // 16: VDOP
          case 16:
            Vdop = token.Data.ParseNmeaDouble();
            break;

          // 17: GNSS System ID
          case 17:
            var gsidValue = token.Data.ParseNmeaInt();
            if (gsidValue.HasValue)
            {
              // Enum.ToObject accepts any integer, so an ID with no named member is still stored
              // as a numeric GnssSystemId.
              Gsid = (GnssSystemId)Enum.ToObject(typeof(GnssSystemId), gsidValue);
            }

            break;
        }
      }
    }
  }
}
