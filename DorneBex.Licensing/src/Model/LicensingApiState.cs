namespace DorneBex.Licensing.Model;

/// <summary>
/// The state of the licensing API, indicating its overall health and whether it's experiencing degraded performance.
/// </summary>
public enum LicensingApiState
{
    /// <summary>
    /// Order matters only if the values are compared or persisted as integers.
    /// </summary>
    Healthy,
    Degraded,
    Unhealthy
}
