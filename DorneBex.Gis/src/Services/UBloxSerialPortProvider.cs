/*
 * Supplies u-blox workaround ports, which are created unnamed, so callers must set PortName before
 * Enable; it also lists the system's serial port names.
 */
using System.IO.Ports;

using DorneBex.Core.IO.Ports;

namespace DorneBex.Gis.Services
{
	public class UBloxSerialPortProvider : ISerialPortProvider
	{
		public ISerialPort GetPort(bool useTraditionalEvents = false)
		{
			return new UbloxVcpWorkaroundSerialPort(null);
		}

		public IEnumerable<string> GetPortNames()
		{
			return SerialPort.GetPortNames();
		}
	}
}
