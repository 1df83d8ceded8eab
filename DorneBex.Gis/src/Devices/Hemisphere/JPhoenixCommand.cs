/*
 * Sends "$JPHOENIX," followed by the caller's text unchanged, with the same text forming the
 * command id; the reply must be "$>", and any field is accepted.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    internal class JPhoenixCommand : HemisphereAsciiCommand
    {
        public const string JPhoenixPrefix = "JPHOENIX";

        public JPhoenixCommand(string additionalCommands, ILogger<JPhoenixCommand> logger)
            : base("JPHOENIX," + additionalCommands, "$JPHOENIX," + additionalCommands + "\r\n", logger)
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            return true;
        }
    }
}
