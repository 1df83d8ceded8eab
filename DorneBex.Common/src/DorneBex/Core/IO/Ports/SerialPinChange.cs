namespace DorneBex.Core.IO.Ports
{
	using System;

	/// <summary>
	/// The type of pin that changed on the serial port.
	/// </summary>
	[Flags]
	public enum SerialPinChange
	{
		/// <summary>
		/// The Clear to Send signal has changed its value.
		/// </summary>
		CtsChanged = 8,

		/// <summary>
		/// The Data Set Ready signal has changed its value.
		/// </summary>
		DsrChanged = 0x10,

		/// <summary>
		/// The Carrier Detect signal has changed its value.
		/// </summary>
		CDChanged = 0x20,

		/// <summary>
		/// A break was detected on input.
		/// </summary>
		Break = 0x40,

		/// <summary>
		/// The ring indicator signal has been detected.
		/// </summary>
		Ring = 0x0100,
	}
}
