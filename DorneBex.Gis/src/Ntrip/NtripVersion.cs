namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Accomodates both NTRIP protocols
/// </summary>
public enum NtripVersion
{
    /// <summary>
    /// NTRIP version 1.0 and 1.0 modified.
    /// </summary>
    Version1,
    /// <summary>
    /// NTRIP version 2.0
    /// </summary>
    Version2
}
