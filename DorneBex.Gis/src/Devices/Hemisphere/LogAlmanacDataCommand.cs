/*
 * Builds a JASC command with arguments "GP" and "ALM" that expects a reply.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class LogAlmanacDataCommand : JascCommand
{
    public LogAlmanacDataCommand(ILogger<LogAlmanacDataCommand> logger) : base("GP", "ALM", logger)
    {
        HasReply = true;
    }
}
