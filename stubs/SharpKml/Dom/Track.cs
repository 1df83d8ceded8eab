// Replacement for SharpKml.Core (not served): the gx:Track extension geometry.
using SharpKml.Base;

namespace SharpKml.Dom.GX;

public sealed class Angle
{
    public Angle()
    {
    }

    public Angle(double heading, double pitch, double roll)
    {
        Heading = heading;
        Pitch = pitch;
        Roll = roll;
    }

    public double Heading { get; set; }

    public double Pitch { get; set; }

    public double Roll { get; set; }
}

public class Track : Geometry
{
    private readonly List<Vector> _coordinates = [];
    private readonly List<DateTime> _when = [];
    private readonly List<Angle> _angles = [];

    public IEnumerable<Vector> Coordinates => _coordinates;

    public IEnumerable<DateTime> When => _when;

    public IEnumerable<Angle> Angles => _angles;

    public void AddCoordinate(Vector vector) => _coordinates.Add(vector);

    public void AddWhen(DateTime when) => _when.Add(when);

    public void AddAngle(Angle angle) => _angles.Add(angle);
}
