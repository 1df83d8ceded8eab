namespace DorneBex.Gis.Ntrip;

public enum NtripState
{
    /// <summary>
    /// NTRIP is not started.
    /// </summary>
    Inactive,

    /// <summary>
    /// NTRIP is started, but not connected to data.
    /// </summary>
    Disconnected,

    /// <summary>
    /// NTRIP is attemptintg to connect to data.
    /// </summary>
    Connecting,

    /// <summary>
    /// NTRIP is started and is sending correctional data into the GPS engine.
    /// </summary>
    CorrectionsApplied
}
