/*
 * Parses a VTG sentence into true and magnetic course, two speeds and a positioning mode. Only the
 * even field indices 0, 2, 4, 6 and 8 are read; the odd ones are skipped.
 */
namespace DorneBex.Gis.Nmea;

public sealed class NmeaStringVtg : NmeaString
{
    /// <summary>
    /// NotValid is the zero value, so a default enum reads as NotValid. Mode is nullable so that a
    /// missing mode can be told apart from that value.
    /// </summary>
    public enum PositioningSystemMode
    {
        NotValid,
        DeadReckoning,
        Differential,
        Autonomous,
        Manual,
        Simulator
    }

    public NmeaStringVtg(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    public PositioningSystemMode? Mode
    {
        get;
        private set;
    }

    public double? MagneticCourse
    {
        get;
        private set;
    }

    public double? MetricSpeed
    {
        get;
        private set;
    }

    public double? NauticalSpeed
    {
        get;
        private set;
    }

    public double? TrueCourse
    {
        get;
        private set;
    }

    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        foreach (var item in nmeaComponents.SplitData())
        {
            switch (item.Index)
            {
                case 0:
                    TrueCourse = item.Data.ParseNmeaDouble();
                    break;
                case 2:
                    MagneticCourse = item.Data.ParseNmeaDouble();
                    break;
                case 4:
                    NauticalSpeed = item.Data.ParseNmeaDouble();
                    break;
                case 6:
                    MetricSpeed = item.Data.ParseNmeaDouble();
                    break;
                case 8:
                    // The span is matched exactly against single upper-case letters. Any other
                    // text, including an empty field, leaves Mode as it was, so it stays null if
                    // no known code was seen.
                    Mode = item.Data switch
                    {
                        "A" => PositioningSystemMode.Autonomous,
                        "D" => PositioningSystemMode.Differential,
                        "E" => PositioningSystemMode.DeadReckoning,
                        "M" => PositioningSystemMode.Manual,
                        "S" => PositioningSystemMode.Simulator,
                        "N" => PositioningSystemMode.NotValid,
                        _ => Mode
                    };
                    break;
            }
        }
    }
}
