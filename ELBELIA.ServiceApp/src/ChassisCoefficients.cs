/*
 * Mutable value type holding eight double coefficients, with value equality across all eight.
 * Default sets Ap and At to 1 and the other six to 0. Comparison uses double.Equals, so a NaN
 * field compares equal to a NaN field; double's == would treat them as unequal.
 */
namespace ELBELIA.ServiceApp;

/// <remarks>
/// This struct should strictly contain copies of the firmware memory map structures.
/// </remarks>
public struct ChassisCoefficients
{
	public ChassisCoefficients(double ap, double bp, double cp, double dp, double at, double bt, double ct, double dt)
	{
		Ap = ap;
		Bp = bp;
		Cp = cp;
		Dp = dp;
		At = at;
		Bt = bt;
		Ct = ct;
		Dt = dt;
	}

	public double Ap { get; set; }

	public double Bp { get; set; }

	public double Cp { get; set; }

	public double Dp { get; set; }

	public double At { get; set; }

	public double Bt { get; set; }

	public double Ct { get; set; }

	public double Dt { get; set; }

	/// <summary>
	/// Builds a new value on every access, so changing the result does not affect later reads of
	/// Default.
	/// </summary>
	public static ChassisCoefficients Default => new(1, 0, 0, 0, 1, 0, 0, 0);

	public bool Equals(ChassisCoefficients other)
	{
		return Ap.Equals(other.Ap) && Bp.Equals(other.Bp) && Cp.Equals(other.Cp) &&
		       Dp.Equals(other.Dp) && At.Equals(other.At) && Bt.Equals(other.Bt) &&
		       Ct.Equals(other.Ct) && Dt.Equals(other.Dt);
	}

	/// <summary>
	/// Accepts only a boxed ChassisCoefficients; null or any other type gives false.
	/// </summary>
	public override bool Equals(object obj) => obj is ChassisCoefficients other && Equals(other);

	public override int GetHashCode()
	{
		// Combines the fields in order as h = h*397 ^ next; with Ap = 1 and Bp = 0, the second
		// step gives 1.GetHashCode()*397 ^ 0 = 397.
		var hashCode = Ap.GetHashCode();
		
		// Lets the multiplications wrap instead of throwing when a checked build overflows.
		unchecked
		{
			hashCode = (hashCode * 397) ^ Bp.GetHashCode();
			hashCode = (hashCode * 397) ^ Cp.GetHashCode();
			hashCode = (hashCode * 397) ^ Dp.GetHashCode();
			hashCode = (hashCode * 397) ^ At.GetHashCode();
			hashCode = (hashCode * 397) ^ Bt.GetHashCode();
			hashCode = (hashCode * 397) ^ Ct.GetHashCode();
			hashCode = (hashCode * 397) ^ Dt.GetHashCode();
		}

		return hashCode;
	}

	public static bool operator ==(ChassisCoefficients left, ChassisCoefficients right) => left.Equals(right);

	public static bool operator !=(ChassisCoefficients left, ChassisCoefficients right) => !left.Equals(right);

	public override string ToString()
	{
		return  $"{nameof(Ap)}: {Ap}, {nameof(Bp)}: {Bp}, {nameof(Cp)}: {Cp}, {nameof(Dp)}: {Dp}, {nameof(At)}: {At}, {nameof(Bt)}: {Bt}, {nameof(Ct)}: {Ct}, {nameof(Dt)}: {Dt}";
	}
}
