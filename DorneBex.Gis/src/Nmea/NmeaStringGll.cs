using System;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents a <c>GPGLL</c> NMEA sentence and exposes parsed fields via strongly-typed properties.
  /// </summary>
  /// <remarks>
  /// This type mirrors the parsing approach used by <see cref="NmeaStringGga"/> and <see cref="NmeaStringRmc"/>,
  /// mapping comma-separated fields into typed properties while leaving missing fields as nulls or zero defaults.
  /// </remarks>
  public sealed class NmeaStringGll : NmeaTimeString
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NmeaStringGll"/> class.
    /// </summary>
    /// <param name="rawNmeaString">The raw NMEA sentence this instance will wrap.</param>
    public NmeaStringGll(RawNmeaString rawNmeaString) : base(rawNmeaString) { }

    /// <summary>
    /// Gets the east/west indicator for the longitude value.
    /// </summary>
    public Direction EastWestIndicator { get; private set; }

    /// <summary>
    /// Gets the latitude in the original NMEA format (usually <c>ddmm.mmmm</c>), if provided.
    /// </summary>
    public string Latitude { get; private set; } = null!;

    /// <summary>
    /// Gets the longitude in the original NMEA format (usually <c>dddmm.mmmm</c>), if provided.
    /// </summary>
    public string Longitude { get; private set; } = null!;

    /// <summary>
    /// Gets the north/south indicator for the latitude value.
    /// </summary>
    public Direction NorthSouthIndicator { get; private set; }

    /// <summary>
    /// Parses GPGLL-specific fields from raw NMEA components and populates typed properties.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence.</param>
    /// <remarks>This method is invoked by the base <see cref="NmeaString"/> factory when the message type is <c>GLL</c>.</remarks>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // GLL has no leading time field. Coordinates come first and the time is field 4, which is
      // why TryGetTimeStamp does not inspect GLL.
      var dataEnumerator = nmeaComponents.SplitData().GetEnumerator();
      while (dataEnumerator.MoveNext())
      {
        var token = dataEnumerator.Current;
        switch (token.Index)
        {
          case 0:
            // The latitude is kept as raw text. It stays null when the sentence has no field 0,
            // despite the null-forgiving initialiser.
            Latitude = token.Data.ToString();
            break;
          case 1:
            NorthSouthIndicator = token.Data.ParseNmeaDirection();
            break;
          case 2:
            Longitude = token.Data.ToString();
            break;
          case 3:
            EastWestIndicator = token.Data.ParseNmeaDirection();
            break;
          case 4:
            // Fields after index 4, such as status, are not read.
            UtcTime = token.Data.ParseNmeaUtcTime();
            break;
        }
      }
    }
  }
}
