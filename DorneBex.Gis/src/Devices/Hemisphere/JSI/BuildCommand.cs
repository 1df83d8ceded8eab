/*
 * Sends BUILD and keeps both the raw first reply field and a Version parsed from it.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere.JSI;

public class BuildCommand : JsiAsciiCommand
{
    public BuildCommand(ILogger<BuildCommand> logger) : base("BUILD", "BUILD", logger) { }

    public string RawValue { get; set; }
    public Version Version { get; set; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        if (fieldIndex == 0)
        {
            RawValue = fieldData;

            // A leading 'v' is stripped, so "v1.2.3" parses as 1.2.3. If parsing fails, Version
            // becomes null while RawValue keeps the text.
            Version.TryParse(RawValue.TrimStart('v'), out var version);
            Version = version;

            return true;
        }

        return false;
    }
}
