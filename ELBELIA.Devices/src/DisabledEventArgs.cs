/*
 * Event data for something being disabled: which object, why, whether it was unexpected or
 * recoverable, and any error.
 */
#nullable enable
using System;

namespace ELBELIA.Devices;

public class DisabledEventArgs : AsyncEventArgs
{
    public DisabledEventArgs(IEnableable enableable, string? reason, bool unexpected, bool recoverable)
    {
        Enableable = enableable;
        Reason = reason;
        Unexpected = unexpected;
        Recoverable = recoverable;
    }

    public DisabledEventArgs(IEnableable enableable, string? reason, bool unexpected, bool recoverable, Exception error) : this(enableable, reason, unexpected, recoverable)
    {
        Error = error;
    }

    public IEnableable Enableable { get; }
    public Exception? Error { get; }
    public string? Reason { get; }
    public bool Recoverable { get; }
    /// <summary>
    /// The only settable property, so a handler can mark that recovery is under way; the
    /// constructors leave it false.
    /// </summary>
    public bool Recovering { get; set; }
    public bool Unexpected { get; }
}
