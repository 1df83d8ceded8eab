/*
 * Adds lookup of a serial port by its name to the general serial port provider.
 */
namespace DorneBex.Core.IO.Ports
{
	public interface INamedSerialPortProvider: ISerialPortProvider
	{
		ISerialPort GetPort(string portName);
	}
}
