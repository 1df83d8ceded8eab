namespace ELBELIA.Devices.VCG;

/// <summary>
/// Defines how an aggregation calculation on a set of properties should be calculated.
/// </summary>
public enum AggregationMode
{
    /// <summary>
    /// Returns the average.
    /// </summary>
    Average,

    /// <summary>
    /// Returns the summation.
    /// </summary>
    Sum,

    /// <summary>
    /// Returns the first item in a sequence.
    /// </summary>
    First,
}
