namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Enumerates types of carrier phase information.
/// </summary>
/// <remarks>
/// Hemisphere devices don't support <see cref="L2"/>.
/// </remarks>
public enum NTripStreamCarrierInfoType
{
    // ReSharper disable InconsistentNaming
    No = 0, // A stream does not include any carrier phase observations.
    /// <summary>
    /// Values are ordered by how many bands the stream carries.
    /// </summary>
    L1 = 1, // A stream contains carrier phase observations for the L1 band.
    L1L2 = 2 // A stream contains carrier phase observations for L1 and L2.
    // ReSharper restore InconsistentNaming
}
