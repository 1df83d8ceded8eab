namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Hemisphere devices only support <see cref="SingleBase"/>
/// </summary>
public enum NTripStreamSolution
{
    /// <summary>
    /// SingleBase is zero and the default.
    /// </summary>
    SingleBase = 0,
    // ReSharper disable once InconsistentNaming
    Network = 1
}
