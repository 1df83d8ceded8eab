using System;
using DorneBex.Gis.Ntrip;

namespace DorneBex.Gis.Rtk;

/// <summary>
/// Carries the RTK session and the NTRIP state it has just entered.
/// </summary>
public class RtkSessionStateChangedEventArgs(IRtkSession session, NtripState currentState) : EventArgs
{
    /// <summary>
    /// RTK session
    /// </summary>
    public IRtkSession Session { get; } = session;

    /// <summary>
    /// Client's connection state
    /// </summary>
    public NtripState CurrentState { get; } = currentState;
}
