/*
 * Parses an RMC sentence by field index into time, position, speed, course, date and magnetic
 * variation. Latitude and longitude stay as raw field text, while the hemisphere indicators become
 * Direction values. A westerly variation direction flips the sign of the variation parsed just
 * before it.
 */
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea;

public sealed class NmeaStringRmc : NmeaTimeString
{
    public NmeaStringRmc(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    public double? CourseOverGround
    {
        get;
        private set;
    }

    public DateTime Date
    {
        get;
        private set;
    }

    public Direction EastWestIndicator
    {
        get;
        private set;
    }
    
    /// <summary>
    /// Holds the raw field text with no conversion to degrees.
    /// </summary>
    public string? Latitude
    {
        get;
        private set;
    }
    
    public string? Longitude
    {
        get;
        private set;
    }

    public double? MagneticVariation
    {
        get;
        private set;
    }

    public Direction NorthSouthIndicator
    {
        get;
        private set;
    }

    public double? SpeedOverGround
    {
        get;
        private set;
    }

    /// <summary>
    /// Index 1 (status) is skipped, as are indexes beyond 10. A westerly magnetic variation
    /// direction at index 10 makes the variation negative.
    /// </summary>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        foreach (var item in nmeaComponents.SplitData())
        {
            switch (item.Index)
            {
                // UtcTime is assigned here but is not declared in this class.
                case 0:
                    UtcTime = item.Data.ParseNmeaUtcTime();
                    break;
                case 2:
                    Latitude = item.Data.ToString();
                    break;
                case 3:
                    NorthSouthIndicator = item.Data.ParseNmeaDirection();
                    break;
                case 4:
                    Longitude = item.Data.ToString();
                    break;
                case 5:
                    EastWestIndicator = item.Data.ParseNmeaDirection();
                    break;
                case 6:
                    SpeedOverGround = item.Data.ParseNmeaDouble();
                    break;
                case 7:
                    CourseOverGround = item.Data.ParseNmeaDouble();
                    break;
                case 8:
                    Date = item.Data.ParseNmeaDateTime();
                    break;
                case 9:
                    MagneticVariation = item.Data.ParseNmeaDouble();
                    break;
                case 10:
                    // This step relies on index 9 being read first. If the variation field is
                    // empty, the value stays null, because multiplying a null double? by -1 gives
                    // null. For example, fields 3.1 and W give -3.1.
                    if (item.Data.ParseNmeaDirection() == Direction.West)
                    {
                        MagneticVariation *= -1;
                    }
                    break;
            }
        }
    }
}
