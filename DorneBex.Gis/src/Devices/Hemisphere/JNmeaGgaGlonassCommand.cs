/*
 * Sends the JNMEA GGAALLGNSS setting as YES or NO, rewriting the command text whenever
 * IncludeFullGnssInfo changes, and expects the fixed "$>" reply.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JNmeaGgaGlonassCommand : HemisphereAsciiCommand
{
    public const string CommandKey = "JNMEA,GGAALLGNSS";

    private bool _includeFullGnssInfo;

    /// <summary>
    /// This form sends the key with an empty argument, "$JNMEA,GGAALLGNSS,\r\n", and leaves the
    /// flag false without touching the text.
    /// </summary>
    public JNmeaGgaGlonassCommand(ILogger<JNmeaGgaGlonassCommand> logger)
        : base(CommandKey, $"${CommandKey},\r\n", logger)
    {
        FixedResponse = "$>\r\n";
    }

    public JNmeaGgaGlonassCommand(bool includeFullGnssInfo, ILogger<JNmeaGgaGlonassCommand> logger)
        : base(CommandKey, GetCommand(includeFullGnssInfo), logger)
    {
        // Routed through the property, which rebuilds the same text the base already received.
        IncludeFullGnssInfo = includeFullGnssInfo;
        FixedResponse = "$>\r\n";
    }

    public bool IncludeFullGnssInfo
    {
        get => _includeFullGnssInfo;
        set
        {
            _includeFullGnssInfo = value;
            UpdateCommand(GetCommand(_includeFullGnssInfo));
        }
    }

    private static string GetCommand(bool includeFullGnssInfo)
    {
        return $"${CommandKey}," + (includeFullGnssInfo ? "YES" : "NO") + "\r\n";
    }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // Empty or unrecognized fields are rejected; YES and NO update the flag and, through the
        // setter, the outgoing command.
        if (string.IsNullOrEmpty(fieldData))
        {
            return false;
        }

        if (fieldData == "YES")
        {
            IncludeFullGnssInfo = true;
            return true;
        }

        if (fieldData == "NO")
        {
            IncludeFullGnssInfo = false;
            return true;
        }

        return false;
    }
}
