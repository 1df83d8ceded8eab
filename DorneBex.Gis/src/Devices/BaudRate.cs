/*
 * Serial baud rates whose values equal the bit rate. Unspecified is zero.
 */
namespace DorneBex.Gis.Devices;

public enum BaudRate
{
	Unspecified = 0,
	B4800 = 4800,
	B9600 = 9600,
	B19200 = 19200,
	B38400 = 38400,
	B57600 = 57600,
	B115200 = 115200
}
