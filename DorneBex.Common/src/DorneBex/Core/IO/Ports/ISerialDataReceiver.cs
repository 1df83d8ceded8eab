/*
 * Receives the bytes from a serial port enabled with this receiver; a Span cannot be stored beyond
 * the call, so copy any data kept.
 */
namespace DorneBex.Core.IO.Ports
{
	using System;

	public interface ISerialDataReceiver
	{
		void ReceiveData(Span<byte> data);
    }
}
