/*
 * Builds a JATLAS,LIMIT command, reads the option and threshold from the first two reply fields,
 * and reports whether they differ from wanted values. With a non-blank message the command carries
 * that message, and the expected reply becomes a bare prompt.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JAtlasLimitCommand : HemisphereAsciiCommand
{
    public const string Id = "JATLAS,LIMIT";

    public JAtlasLimitCommand(string message, ILogger<JAtlasLimitCommand> logger) : base($"JATLAS,LIMIT{message}", $"$JATLAS,LIMIT{message}\r\n", logger)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            FixedResponse = $"$>\r\n";
        }
    }

    public string Option { get; set; }
    public string Threshold { get; set; }

    public bool IsUpdateNeeded(string option, string threshold)
    {
        // Uses ordinal string inequality, so null and an empty string count as different.
        return Option != option || Threshold != threshold;
    }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        switch (fieldIndex)
        {
            case 0: Option = fieldData; break;
            case 1: Threshold = fieldData; break;
        }

        return true;
    }
}
