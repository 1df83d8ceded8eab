/*
 * Plain event data holding an optional exception and a message that handlers may replace.
 */
#nullable enable

using System;

namespace ELBELIA.Devices;

public class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(string? message, Exception? innerException)
    {
        Exception = innerException;
        Message = message;
    }

    public Exception? Exception { get; }
    public string? Message { get; set; }
}
