/*
 * Signals that no valid GGA arrived in time for an NTRIP request.
 */
using System;

namespace DorneBex.Gis.Ntrip;

public class NtripStreamGgaTimeoutException : TimeoutException
{
    public NtripStreamGgaTimeoutException(string message)
        : base(message)
    {
    }
}
