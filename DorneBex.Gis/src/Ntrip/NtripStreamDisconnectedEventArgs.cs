/*
 * Reports a closed NTRIP stream and whether the close was requested.
 */
using System;

namespace DorneBex.Gis.Ntrip;

public class NtripStreamDisconnectedEventArgs(bool unexpected) : EventArgs
{
    public bool Unexpected { get; set; } = unexpected;
}
