using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Seven-parameter datum transformation with a rate of change for each parameter,
/// relative to <see cref="ReferenceEpoch"/>.
/// </summary>
public sealed record CrsDatumShiftParameters(
    double Tx,
    double Ty,
    double Tz,
    double Rx,
    double Ry,
    double Rz,
    double ScalePpm,
    double RateTx,
    double RateTy,
    double RateTz,
    double RateRx,
    double RateRy,
    double RateRz,
    double RateScalePpm,
    double ReferenceEpoch)
{
    /// <summary>Parameters at the requested decimal-year epoch.</summary>
    public Wgs84ConversionInfo AtEpoch(double epoch)
    {
        // Time offset in decimal years; each parameter moves linearly, so epoch 2025.5 against
        // reference 2020.0 gives t = 5.5 and Tx + 5.5 * RateTx. A negative t extrapolates
        // backwards.
        var t = epoch - ReferenceEpoch;
        return new Wgs84ConversionInfo(
            Tx + (RateTx * t),
            Ty + (RateTy * t),
            Tz + (RateTz * t),
            Rx + (RateRx * t),
            Ry + (RateRy * t),
            Rz + (RateRz * t),
            ScalePpm + (RateScalePpm * t));
    }

    /// <summary>Decimal-year UTC epoch for the current system time.</summary>
    public static double CurrentEpoch() => DateTime.UtcNow.ToEpoch();
}
