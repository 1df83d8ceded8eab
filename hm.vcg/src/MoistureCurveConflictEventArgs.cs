/*
 * Carries the device curve and the local curve to conflict handlers, which may set Handled to take
 * over the conflict.
 */
namespace ELBELIA.Devices.VCG
{
    public class MoistureCurveConflictEventArgs(MoistureCurve ggCurve, MoistureCurve localCurve)
    {
        public MoistureCurve GgCurve { get; } = ggCurve;

        public bool Handled { get; set; }

        public MoistureCurve LocalCurve { get; } = localCurve;
    }
}
