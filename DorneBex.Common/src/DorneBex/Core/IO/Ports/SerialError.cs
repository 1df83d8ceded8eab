namespace DorneBex.Core.IO.Ports
{
	using System;

	/// <summary>
	/// An error received on the specified SerialPort object.
	/// </summary>
	[Flags]
	public enum SerialError
	{
		/// <summary>
		/// No available error
		/// </summary>
		ReadFail = 0,

		/// <summary>
		/// Transmit buffer is full
		/// </summary>
		TXFull = 0x0100,

		/// <summary>
		/// Character-buffer overrun; the next character is lost.
		/// </summary>
		RXOver = 0x0001,

		/// <summary>
		/// Input buffer overflow; there is no room in the input buffer, or a character was received after the end-of-file (EOF) character. 
		/// </summary>
		Overrun = 0x0002,

		/// <summary>
		/// Receive Parity Error
		/// </summary>
		RXParity = 0x0004,

		/// <summary>
		/// A framing error was detected; the character received is valid, but is formatted incorrectly.
		/// </summary>
		Frame = 0x0008,
	}
}
