/*
 * Reads or sets one CFG subcommand over JSI; a read stores the first reply field in Value and the
 * whole reply in RawResponse.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere.JSI;

public class ConfigCommand : JsiAsciiCommand
{
    /// <summary>
    /// With subcommand "S" and value "X" the command sent is "CFG,S,X". The response id stays
    /// "CFG,S" either way.
    /// </summary>
    public ConfigCommand(ILogger<ConfigCommand> logger, string subcommand, string value = null) : base(
        $"CFG,{subcommand}", $"CFG,{subcommand}{(string.IsNullOrEmpty(value) ? "" : $",{value}")}", logger)
    {
        // Only a read, one with no value, expects a reply.
        HasReply = string.IsNullOrEmpty(value);
    }

    public string RawResponse { get; private set; }
    public string Value       { get; set; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // RawResponse is refreshed on every parsed field, including fields after the first.
        RawResponse = GetResponseString();

        if (fieldIndex == 0)
        {
            Value = fieldData;
            return true;
        }

        return false;
    }
}
