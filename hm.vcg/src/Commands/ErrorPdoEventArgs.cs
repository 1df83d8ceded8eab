using System;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Error pdo event arguments.
/// </summary>
public class ErrorPdoEventArgs : EventArgs
{
    /// <summary>
    /// Constructor for the ErrorPdoEventArgs.
    /// </summary>
    /// <param name="error"> The error associated with this event. </param>
    public ErrorPdoEventArgs(VcgErrors error)
    {
        // The error is fixed at construction; the event carries one error per raise.
        Error = error;
    }

    /// <summary>
    /// The error associated with the event.
    /// </summary>
    public VcgErrors Error { get; }
}
