namespace DorneBex.Core.IO.Ports
{
	using System;

	/// <summary>
	/// A change that occurred in the port.
	/// </summary>
	[Flags]
	public enum SerialPortChangedEventType
	{
		/// <summary>
		/// There was a change in the open/closed state of the port.
		/// </summary>
		PortOpenChanged = 1,
	}
}
