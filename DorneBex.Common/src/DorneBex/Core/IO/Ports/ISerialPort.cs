namespace DorneBex.Core.IO.Ports
{
	using System;
	using System.Threading.Tasks;

	/// <summary>
	/// Interface for a generic serial port.
	/// </summary>
	public interface ISerialPort : IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// IsOpen, BreakState and CDHolding are read-only and report the port state.
		/// </summary>
		int BaudRate { get; set; }

		bool BreakState { get; }

		bool CDHolding { get; }

		bool IsOpen { get; }

		/// <summary>
		/// PortName has a setter, so the port to open can be changed after creation.
		/// </summary>
		string PortName { get; set; }

		/// <summary>
		/// Disables the port to allow it to be re-Enabled.
		/// </summary>
		Task Disable();

		/// <summary>
		/// Data arriving on the port goes to serialDataReceiver.
		/// </summary>
		Task Enable(ISerialDataReceiver serialDataReceiver);

		/// <summary>
		/// Occurs when an error is received.
		/// </summary>
		event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

		/// <summary>
		/// Occurs when a pin value has changed.
		/// </summary>
		event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

		/// <summary>
		/// Occurs when the port has changed either because of a call to Enable or an exception.
		/// </summary>
		event EventHandler<SerialPortChangedEventArgs> PortChanged;

		/// <summary>
		/// Writes string to the serial port.
		/// </summary>
		ValueTask Write(byte[] data, int offset, int count);

		/// <summary>
		/// Writes string to the serial port.
		/// </summary>
		ValueTask Write(ReadOnlyMemory<byte> data);

		/// <summary>
		/// Writes string to the serial port.
		/// </summary>
		ValueTask Write(string text);
	}
}
