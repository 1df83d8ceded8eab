using System;

namespace DorneBex.Gis.Nmea
{
  /// <summary>
  /// Represents any NMEA sentence that has no dedicated type. Its fields are not parsed.
  /// </summary>
  public class GenericNmeaString : NmeaString
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="GenericNmeaString"/> class.
    /// </summary>
    /// <param name="rawNmeaString">The raw NMEA sentence this instance will wrap.</param>
    public GenericNmeaString(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>
    /// Generic sentences do not implement message-specific parsing.
    /// </summary>
    /// <param name="nmeaComponents">The pre-parsed NMEA components (ignored).</param>
    /// <exception cref="InvalidOperationException">Always thrown to indicate unknown message types are not parsed by this type.</exception>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
      // TryParseString always returns a generic instance before calling ParseData, so this throw
      // is reached only by a direct call.
      throw new InvalidOperationException();
    }
  }
}
