/*
 * Sends HWVER through the JSI relay and reads the first reply field as a BluetoothHardwareVersion.
 */
using DorneBex.Gis.Devices.Geode.BluetoothFirmware;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere.JSI;

public class BluetoothHardwareCommand(ILogger<BluetoothHardwareCommand> logger)
    : JsiAsciiCommand("HWVER", "HWVER", logger)
{
    public BluetoothHardwareVersion Value { get; set; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        if (fieldIndex == 0)
        {
            // An unrecognised value leaves Value unchanged, default on first use, yet the field
            // still counts as handled by returning true.
            if (Enum.TryParse(fieldData, out BluetoothHardwareVersion parsedValue))
            {
                Value = parsedValue;
            }

            return true;
        }

        return false;
    }
}
