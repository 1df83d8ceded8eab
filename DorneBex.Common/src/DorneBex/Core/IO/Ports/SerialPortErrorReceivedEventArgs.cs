namespace DorneBex.Core.IO.Ports;

/// <summary>
/// Carries one error code, fixed at construction, for the ErrorReceived event.
/// </summary>
public class SerialPortErrorReceivedEventArgs(SerialError eventCode) : EventArgs
{
    /// <summary>
    /// Represents the event type of the <see cref="DorneBex.Core.IO.Ports.ISerialPort.ErrorReceived" /> event.
    /// </summary>
    /// <returns>One of the <see cref="DorneBex.Core.IO.Ports.SerialError" /> values.</returns>
    public SerialError EventType { get; } = eventCode;
}
