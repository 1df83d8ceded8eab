/*
 * Creates serial ports and lists the names of the ports available.
 */
namespace DorneBex.Core.IO.Ports
{
	using System.Collections.Generic;

	public interface ISerialPortProvider
	{
		ISerialPort GetPort(bool useTraditionalEvents = false);

		IEnumerable<string> GetPortNames();
	}
}
