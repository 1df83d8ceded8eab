/*
 * Holds the decoded fields of one Binary1 message: fix time, position, height, three velocity
 * components, satellite count, navigation mode and differential age, ending with the message
 * checksum.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

public struct Binary1Message
{
    public byte AgeOfDifferential;
    public byte NumberOfSatellites;
    public ushort GpsWeek;
    public double GpsTimeOfWeek;
    public double Latitude;
    public double Longitude;
    public float Height;
    public float VelocityNorth;
    public float VelocityEast;
    public float VelocityUp;
    public float StandardDeviationOfResiduals;
    public ushort NavMode;
    public ushort LongAgeOfDifferential;

    /// <summary>
    /// The CheckSum of this binary message.
    /// </summary>
    public ushort CheckSum;
}
