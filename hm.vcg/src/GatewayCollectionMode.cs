namespace ELBELIA.Devices.VCG;

/// <summary>
/// Defines how the moisture and test weight readings will be averaged when <see cref="IHMGleanable.SetCollectionModeAsync">SetCollectionModeAsync</see> is called.
/// </summary>
public enum GatewayCollectionMode
{
    /// <summary>Includes only settled readings in the average (e.g locate and lock).</summary>
    Plot = 0x00,

    /// <summary>Includes only 'dynamic' readings (passing through readings) in the average.</summary>
    Strip = 0x01,

    /// <summary>Includes any valid reading in the average </summary>
    Glean = 0x02,
}
