/*
 * Sends "$JNMEA" followed directly by the caller's text with no separator, so the text must carry
 * its own leading comma; only the "$>" reply is expected.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JNmeaCommand : HemisphereAsciiCommand
{
    public const string CommandKey = "JNMEA";

    public JNmeaCommand(string message, ILogger<JNmeaCommand> logger)
        : base($"{CommandKey}{message}", $"${CommandKey}{message}\r\n", logger)
    {
        FixedResponse = "$>\r\n";
    }

    /// <summary>
    /// Every field is rejected.
    /// </summary>
    protected override bool OnFieldParsed(string fieldData, int fieldIndex) => false;
}
