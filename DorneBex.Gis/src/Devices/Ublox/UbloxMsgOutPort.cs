/*
 * Output port names, implicitly numbered 0 to 4 in declared order.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum UbloxMsgOutPort
{
    I2C, Uart1, Uart2, Usb, Spi
}
