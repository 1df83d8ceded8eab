/*
 * Immutable pair of Point2D endpoints with value equality. Two lines are equal only when both
 * endpoints match in the same order, so a line and its reverse are not equal.
 */
using DorneBex.Gis.Geometry;

namespace ELBELIA.Alta.Gnss;

/// <summary>
/// Represents a line segment of a polygon.
/// </summary>
public class FieldLine : IEquatable<FieldLine>
{
	public FieldLine(Point2D pointA, Point2D pointB)
	{
		PointA = pointA;
		PointB = pointB;
	}

	public bool Equals(FieldLine other)
	{
		if (other is null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		// Static object.Equals treats two null endpoints as equal and otherwise defers to
		// Point2D's own Equals.
		return Equals(PointA, other.PointA) && Equals(PointB, other.PointB);
	}

	public static bool operator ==(FieldLine left, FieldLine right)
	{
		return Equals(left, right);
	}

	public static bool operator !=(FieldLine left, FieldLine right)
	{
		return !Equals(left, right);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		// An exact type check, so an instance of a subclass never equals a plain FieldLine.
		if (obj.GetType() != GetType())
		{
			return false;
		}

		return Equals((FieldLine)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// The 397 multiplier keeps the hash order-sensitive, like Equals; null endpoints
			// contribute 0.
			return ((PointA != null ? PointA.GetHashCode() : 0) * 397) ^ (PointB != null ? PointB.GetHashCode() : 0);
		}
	}

	public Point2D PointA { get; }

	public Point2D PointB { get; }
}
