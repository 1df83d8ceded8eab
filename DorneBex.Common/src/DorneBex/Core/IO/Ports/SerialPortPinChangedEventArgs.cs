namespace DorneBex.Core.IO.Ports;

using System;

/// <summary>
/// The primary constructor leaves the three pin states null, meaning unknown. The longer
/// constructor fills them with values captured when the pin changed.
/// </summary>
public class SerialPortPinChangedEventArgs(SerialPinChange eventCode) : EventArgs
{
    public SerialPortPinChangedEventArgs(SerialPinChange eventCode, bool cdHolding, bool ctsHolding, bool dsrHolding)
        : this(eventCode)
    {
        CdHolding = cdHolding;
        CtsHolding = ctsHolding;
        DsrHolding = dsrHolding;
    }

    /// <summary>
    /// Gets an enumeration of SerialPinChange values indicating the type of pin that changed.
    /// </summary>
    /// <returns>One of the SerialPinChange values.</returns>
    public SerialPinChange EventType { get; } = eventCode;

    /// <summary>
    /// Gets a value indicating the last-known state of the carrier detect pin.
    /// </summary>
    public bool? CdHolding { get; }

    /// <summary>
    /// Gets a value indicating the last-known state of the clear-to-send pin.
    /// </summary>
    public bool? CtsHolding { get; }

    /// <summary>
    /// Gets a value indicating the last-known state of the data set ready pin.
    /// </summary>
    public bool? DsrHolding { get; }
}
