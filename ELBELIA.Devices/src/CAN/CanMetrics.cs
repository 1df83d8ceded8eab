using System.Diagnostics.Metrics;

namespace ELBELIA.Devices.CAN;

/// <summary>
/// Defines the metrics for CAN bus operations using the .NET <see cref="Meter"/>.
/// </summary>
internal sealed class CanMetrics
{
    /// <summary>
    /// Shared process-wide meter. Listeners subscribe to it by its name.
    /// </summary>
    internal static readonly Meter Meter = new("hm.can", "1.0.0");
}
