using DorneBex.Core.IO.Ports;

namespace DorneBex.Core.IO.Ports
{
    /// <summary>
    /// Event data for a serial port change. Every property is settable, so any handler can alter
    /// what later handlers see.
    /// </summary>
    public class SerialPortChangedEventArgs: EventArgs
    {
        public SerialPortChangedEventArgs(ISerialPort port, SerialPortChangedEventType type, bool isUnexpected)
        {
            Port = port;
            EventType = type;
            IsUnexpected = isUnexpected;
        }

        /// <summary>
        /// The type of change in the serial port.
        /// </summary>
        public SerialPortChangedEventType EventType { get; set; }

        /// <summary>
        /// Returns true if the serial port was removed without being explicitly stopped first.
        /// </summary>
        public bool IsUnexpected { get; set; }

        /// <summary>
        /// The serial port the event is about, if available.
        /// </summary>
        public ISerialPort Port { get; set; }
    }
}
