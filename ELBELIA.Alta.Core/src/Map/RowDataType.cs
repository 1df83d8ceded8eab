namespace ELBELIA.Alta.Map;

/// <summary>
/// Tags each row of exported or displayed data with its origin.
/// </summary>
public enum RowDataType
{
    /// <summary>
    /// Default data for a row. (Mainly for Serpentine Start Row)
    /// </summary>
    Plot,

    /// <summary>
    /// The row contains current cycle data
    /// </summary>
    Cycle,

    /// <summary>
    /// The row contains subcycle data.
    /// </summary>
    SubCycle,

    /// <summary>
    /// The row contains non cycle data
    /// </summary>
    Other
}
