/*
 * Offers the serial port names found when the list is built as pick-list values, passing strings
 * through unchanged.
 */
using System.Collections.Generic;
using System.IO.Ports;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Plugins;

public class PortPickList : PickListValueFormatter
{
    private readonly List<string> _ports;

    public PortPickList()
    {
        // Ports are read once here, so a port added later appears only in a new list.
        _ports = new List<string>(SerialPort.GetPortNames());
    }

    public override IList<string> PickListValues => _ports;

    public override int? GetValueAsInt(object value) => 0;

    public override string GetValueAsString(object value, Units unit) => (string)value;

    public override object GetValueFromInt(int value) => "COM1";

    public override object GetValueFromString(string value) => value;
}
