/*
 * Sends "$JOFF,ALL" when all is true and plain "$JOFF" otherwise, expecting only the "$>" reply.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JOffCommand : HemisphereAsciiCommand
    {
        public JOffCommand(bool all, ILogger<JOffCommand> logger)
            : base("JOFF", "$JOFF" + (all ? ",ALL" : string.Empty) + "\r\n", logger)
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // No field is accepted.
            return false;
        }
    }
}
