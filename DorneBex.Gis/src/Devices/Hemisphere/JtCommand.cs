/*
 * Queries the receiver with $JT and stores the reply's first field as an engine enum and each
 * later field as the mode string.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JtCommand : HemisphereAsciiCommand
{
    public const string Id = "JT";

    public JtCommand(ILogger<JtCommand> logger) : base("JT", "$JT\r\n", logger)
    {
    }

    public GpsEngine GpsEngine { get; set; }

    public string GpsMode { get; set; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        if (fieldIndex == 0)
        {
            // A failed parse yields default(GpsEngine), which replaces any earlier value.
            Enum.TryParse(fieldData, out GpsEngine gpsEngine);
            GpsEngine = gpsEngine;
        }
        else
        {
            GpsMode = fieldData;
        }

        return true;
    }
}
