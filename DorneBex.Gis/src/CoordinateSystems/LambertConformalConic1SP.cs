using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Projections;
using ProjNet.CoordinateSystems.Transformations;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Lambert Conformal Conic (1SP) with parameters taken from EPSG authority data.
///
/// Covers "Lambert_Conformal_Conic_1SP" (EPSG:9801) and the related
/// "Lambert_Conic_Conformal_(1SP)" projection name.
/// </summary>
[Serializable]
public sealed class LambertConformalConic1SP : MapProjection
{
    private const double HalfPi = 1.5707963267948966;
    private const double TwoPi = 6.283185307179586;
    private const double Epsilon10 = 1e-10;

    private readonly List<ProjectionParameter> _parameters;

    // Projection-specific precomputed values, populated in the constructor
    private readonly double _ns;
    private readonly double _f0;
    private readonly double _rh;
    private readonly double _k0;

    /// <summary>
    /// Creates a Lambert Conformal Conic (1SP) from the supplied EPSG projection parameters.
    /// The parameter list is stored verbatim, so the projection's WKT, EPSG authority
    /// code, and serialised form reflect the source data.
    /// </summary>
    public LambertConformalConic1SP(IEnumerable<ProjectionParameter> parameters)
        : this(new List<ProjectionParameter>(parameters), null)
    {
    }

    private LambertConformalConic1SP(List<ProjectionParameter> parameters, LambertConformalConic1SP? inverse)
        : base(parameters, inverse)
    {
        _parameters = parameters;

        Name          = "Lambert_Conformal_Conic_1SP";
        Authority     = "EPSG";
        AuthorityCode = 9801L;

        // A scale factor of zero would collapse every radius to zero, so zero is treated as a
        // scale of 1.
        _k0 = scale_factor != 0.0 ? scale_factor : 1.0;

        var sinPhi  = Math.Sin(lat_origin);
        var cosPhi  = Math.Cos(lat_origin);
        var m0      = Msfn(_e, sinPhi, cosPhi);
        var t0      = Tsfn(_e, lat_origin, sinPhi);

        // With one standard parallel the cone constant is the sine of the origin latitude; an
        // origin on the equator gives 0 and a division by zero in _f0.
        _ns = sinPhi;
        _f0 = m0 / (_ns * Math.Pow(t0, _ns));
        // This is the radius at the origin latitude; northings are measured from it, so the origin
        // maps to y = 0 before the false northing.
        _rh = _semiMajor * _k0 * _f0 * Math.Pow(t0, _ns);
    }

    /// <summary>
    /// Registers both projection names in <see cref="ProjectionsRegistry"/> so
    /// any consumer of ProjNet (WKT parser, etc.) resolves them to this class.
    /// </summary>
    public static void Register()
    {
        ProjectionsRegistry.Register("Lambert_Conformal_Conic_1SP", typeof(LambertConformalConic1SP));
        ProjectionsRegistry.Register("Lambert_Conic_Conformal_(1SP)", typeof(LambertConformalConic1SP));
    }

    /// <summary>
    /// Forward projection: longitude/latitude (radians) → eastings/northings (metres).
    /// </summary>
    protected override void RadiansToMeters(ref double lon, ref double lat)
    {
        var phi = lat;

        double rh1;
        // Tsfn's tangent blows up at the poles, so they are handled apart: the pole the cone opens
        // toward maps to radius 0, and the opposite pole cannot be projected.
        if (Math.Abs(Math.Abs(phi) - HalfPi) > Epsilon10)
        {
            var sinPhi = Math.Sin(phi);
            var ts = Tsfn(_e, phi, sinPhi);
            rh1 = _semiMajor * _k0 * _f0 * Math.Pow(ts, _ns);
        }
        else if (phi * _ns <= 0.0)
        {
            throw new ArgumentException("Transformation cannot be computed at the poles.");
        }
        else
        {
            rh1 = 0.0;
        }

        // The angle is scaled by the cone constant, so a longitude offset of 10° with ns = 0.5
        // gives a 5° angle on the map.
        var theta = _ns * AdjustLon(lon - central_meridian);

        lon = rh1 * Math.Sin(theta);
        lat = _rh - rh1 * Math.Cos(theta);
    }

    /// <summary>
    /// Reverse projection: eastings/northings (metres) → longitude/latitude (radians).
    /// </summary>
    protected override void MetersToRadians(ref double x, ref double y)
    {
        var tx = x;
        // This is the inverse of lat = _rh - rh1 * cos(theta) from the forward step.
        var rh1b = _rh - y;

        double con;
        double rh1;
        if (_ns > 0.0)
        {
            rh1 = Math.Sqrt(tx * tx + rh1b * rh1b);
            con = 1.0;
        }
        else
        {
            // For a cone that opens south both the radius and the atan2 arguments take a negative
            // sign, so theta keeps the same sense as in the forward projection.
            rh1 = -Math.Sqrt(tx * tx + rh1b * rh1b);
            con = -1.0;
        }

        var theta = 0.0;
        if (rh1 != 0.0)
        {
            theta = Math.Atan2(con * tx, con * rh1b);
        }

        // A zero radius with a negative cone constant can only be the south pole, so it is set
        // directly.
        if (rh1 != 0.0 || _ns > 0.0)
        {
            var ts = Math.Pow(rh1 / (_semiMajor * _k0 * _f0), 1.0 / _ns);
            y = Phi2(_e, ts);
        }
        else
        {
            y = -HalfPi;
        }

        x = AdjustLon((theta / _ns) + central_meridian);
    }

    /// <summary>
    /// Returns the inverse projection. The inverse closure is created on first request and
    /// cached on the projection so reprojecting many points does not allocate a new wrapper
    /// per point.
    /// </summary>
    public override MathTransform Inverse()
    {
        // The inverse is built from the same parameter list and given this instance as its
        // inverse, so inverting twice returns the original object.
        return _inverse ??= new LambertConformalConic1SP(_parameters, this);
    }

    private static double Msfn(double e, double sinPhi, double cosPhi)
    {
        return cosPhi / Math.Sqrt(1.0 - (e * e * sinPhi * sinPhi));
    }

    private static double Tsfn(double e, double phi, double sinPhi)
    {
        var es = e * sinPhi;
        return Math.Tan(0.5 * (HalfPi - phi)) / Math.Pow((1.0 - es) / (1.0 + es), 0.5 * e);
    }

    private static double Phi2(double e, double ts)
    {
        var eccnth = 0.5 * e;
        var phi = HalfPi - (2.0 * Math.Atan(ts));

        // This is a fixed-point iteration for the conformal latitude; at most 16 passes are made
        // before it gives up with an exception.
        for (var i = 0; i <= 15; i++)
        {
            var sinPhi = Math.Sin(phi);
            var con = e * sinPhi;
            var dphi = HalfPi - (2.0 * Math.Atan(ts * Math.Pow((1.0 - con) / (1.0 + con), eccnth))) - phi;
            phi += dphi;

            if (Math.Abs(dphi) <= 1e-10)
            {
                return phi;
            }
        }

        throw new ArgumentException("Latitude failed to converge in inverse Lambert Conformal Conic.");
    }

    private static double AdjustLon(double x)
    {
        // The C# % operator keeps the sign of its input, so the result lies in (-2π, 2π) and a
        // single correction brings it into [-π, π].
        x %= TwoPi;

        if (x > Math.PI)
        {
            x -= TwoPi;
        }
        else if (x < -Math.PI)
        {
            x += TwoPi;
        }

        return x;
    }
}
