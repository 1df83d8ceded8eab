/*
 * Settable description of a serial port whose properties may all be null; Create falls back to
 * defaults for a missing baud rate or Bluetooth flag.
 */
namespace DorneBex.Gis.Devices;

public class SerialPortInfo
{
    public int? DetectedBaudRate { get; set; }

    public string? DeviceId { get; set; }

    public string? DisplayName { get; set; }

    public bool? IsBluetoothSerial { get; set; }

    public string? MacAddress { get; set; }

    public string? PortName { get; set; }
}
