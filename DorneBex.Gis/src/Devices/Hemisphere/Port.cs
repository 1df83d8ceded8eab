/*
 * Receiver ports; each Description attribute holds its display name.
 */
using System.ComponentModel;

namespace DorneBex.Gis.Devices.Hemisphere;

public enum Port
{
    [Description("Bluetooth")] PORTA,
    [Description("Serial")] PORTB,
    [Description("USB")] PORTU
}
