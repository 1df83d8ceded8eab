/*
 * Exposes one static Meter named hm.vcg for creating metric instruments.
 */
using System.Diagnostics.Metrics;

namespace ELBELIA.Devices.VCG;

internal static class VcgMetrics
{
    internal static readonly Meter Meter = new Meter("hm.vcg", "1.0.0");
}
