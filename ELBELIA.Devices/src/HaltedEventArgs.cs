using System;
using JetBrains.Annotations;
using DorneBex.Core;

namespace ELBELIA.Devices;

/// <summary>   Event information argument given when a device halts due to an error. </summary>

[PublicAPI]
public class HaltedEventArgs : EventArgs
{
    /// <summary>   Constructor. </summary>
    /// <param name="device">   The device that halted. </param>
    /// <param name="message">  The error message. </param>
    public HaltedEventArgs(IDevice device, string message)
    {
        // Both values are set only here and cannot change afterward.
        Device  = device;
        Message = message;
    }

    /// <summary>   The device that halted. </summary>
    /// <value> The device. </value>
    public IDevice Device { get; }

    /// <summary>   The error message. </summary>
    /// <value> A message describing the operation. </value>
    public string Message { get; }
}
