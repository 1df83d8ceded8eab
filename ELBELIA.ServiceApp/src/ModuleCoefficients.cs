/*
 * Holds twelve calibration coefficients, four (A to D) for each of the x, y and z axes, as a
 * mutable value type. Equality, hashing and the operators all compare every field.
 */
namespace ELBELIA.ServiceApp;

public struct ModuleCoefficients
{
    public ModuleCoefficients(double ax, double bx, double cx, double dx, double ay, double by, double cy, double dy, double az, double bz, double cz, double dz)
    {
        Ax = ax;
        Bx = bx;
        Cx = cx;
        Dx = dx;
        Ay = ay;
        By = by;
        Cy = cy;
        Dy = dy;
        Az = az;
        Bz = bz;
        Cz = cz;
        Dz = dz;
    }
    /// <summary>
    /// With rows x, y, z and columns A to D, Default has 1 at Ax, By and Cz and 0 everywhere else,
    /// including all D terms; each read builds a new value.
    /// </summary>
    public static ModuleCoefficients Default => new ModuleCoefficients(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0);
    public double Ax { get; set; }
    public double Bx { get; set; }
    public double Cx { get; set; }
    public double Dx { get; set; }

    public double Ay { get; set; }
    public double By { get; set; }
    public double Cy { get; set; }
    public double Dy { get; set; }

    public double Az { get; set; }
    public double Bz { get; set; }
    public double Cz { get; set; }
    public double Dz { get; set; }

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so two sets that both hold NaN in the same field
    /// compare equal, unlike field-by-field ==.
    /// </summary>
    public bool Equals(ModuleCoefficients other)
    {
        return Ax.Equals(other.Ax) && Bx.Equals(other.Bx) && Cx.Equals(other.Cx) && Dx.Equals(other.Dx) && Ay.Equals(other.Ay) && By.Equals(other.By) && Cy.Equals(other.Cy) && Dy.Equals(other.Dy) && Az.Equals(other.Az) && Bz.Equals(other.Bz) && Cz.Equals(other.Cz) && Dz.Equals(other.Dz);
    }

    public override bool Equals(object? obj)
    {
        return obj is ModuleCoefficients other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Each step multiplies by 397 and XORs in the next field; unchecked lets the multiply wrap
        // on overflow instead of throwing.
        unchecked
        {
            var hashCode = Ax.GetHashCode();
            hashCode = (hashCode * 397) ^ Bx.GetHashCode();
            hashCode = (hashCode * 397) ^ Cx.GetHashCode();
            hashCode = (hashCode * 397) ^ Dx.GetHashCode();
            hashCode = (hashCode * 397) ^ Ay.GetHashCode();
            hashCode = (hashCode * 397) ^ By.GetHashCode();
            hashCode = (hashCode * 397) ^ Cy.GetHashCode();
            hashCode = (hashCode * 397) ^ Dy.GetHashCode();
            hashCode = (hashCode * 397) ^ Az.GetHashCode();
            hashCode = (hashCode * 397) ^ Bz.GetHashCode();
            hashCode = (hashCode * 397) ^ Cz.GetHashCode();
            hashCode = (hashCode * 397) ^ Dz.GetHashCode();
            return hashCode;
        }
    }

    /// <summary>
    /// Both operators route through Equals, so they share its NaN handling.
    /// </summary>
    public static bool operator ==(ModuleCoefficients left, ModuleCoefficients right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ModuleCoefficients left, ModuleCoefficients right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        // Doubles are formatted with the current culture, so the decimal separator can vary
        // between machines.
        return $"{nameof(Ax)}: {Ax}, {nameof(Bx)}: {Bx}, {nameof(Cx)}: {Cx}, {nameof(Dx)}: {Dx}, {nameof(Ay)}: {Ay}, {nameof(By)}: {By}, {nameof(Cy)}: {Cy}, {nameof(Dy)}: {Dy}, {nameof(Az)}: {Az}, {nameof(Bz)}: {Bz}, {nameof(Cz)}: {Cz}, {nameof(Dz)}: {Dz}";
    }
}
