/*
 * Wraps a degree value in an immutable struct whose equality, hashing, ordering and text all come
 * straight from that double, so angles compare exactly as their degrees do.
 */
using System.Globalization;

namespace DorneBex.Gis.Geometry.Geodesy;

/// <summary>
/// An angle held in degrees.
/// </summary>
[Serializable]
public readonly struct Angle(double degrees) : IEquatable<Angle>
{
    public static readonly Angle Zero = new(0.0);

    public double Degrees { get; } = degrees;

    public Angle Abs() => new(Math.Abs(Degrees));

    /// <summary>
    /// double.Equals counts two NaN angles as equal, with the same hash code. The == operator below
    /// uses the plain comparison, which finds NaN unequal to itself.
    /// </summary>
    public bool Equals(Angle other) => Degrees.Equals(other.Degrees);

    public override bool Equals(object? obj) => obj is Angle other && Equals(other);

    public override int GetHashCode() => Degrees.GetHashCode();

    /// <summary>
    /// Invariant culture writes 12.5 as "12.5" whatever the machine's locale.
    /// </summary>
    public override string ToString() => Degrees.ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(Angle lhs, Angle rhs) => lhs.Degrees == rhs.Degrees;

    public static bool operator !=(Angle lhs, Angle rhs) => lhs.Degrees != rhs.Degrees;

    public static bool operator <(Angle lhs, Angle rhs) => lhs.Degrees < rhs.Degrees;

    public static bool operator >(Angle lhs, Angle rhs) => lhs.Degrees > rhs.Degrees;

    public static bool operator >=(Angle lhs, Angle rhs) => lhs.Degrees >= rhs.Degrees;

    public static bool operator <=(Angle lhs, Angle rhs) => lhs.Degrees <= rhs.Degrees;
}
