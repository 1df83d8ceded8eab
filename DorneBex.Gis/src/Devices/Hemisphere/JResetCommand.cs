/*
 * Sends JRESET,ALL by default; AsHardReset rewrites the same instance to JRESET,BOOT and returns
 * it for chaining.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JResetCommand : JSaveCommand
{
    public JResetCommand(ILogger<JResetCommand> logger) : base("JRESET", "$JRESET,ALL\r\n", logger)
    {
        FixedResponse = "$> Resetting Memory";
    }

    public JResetCommand AsHardReset(Port currentPort)
    {
        UpdateCommand("$JRESET,BOOT\r\n");
        // The expected reply text depends on the port the command goes out on.
        FixedResponse = currentPort == Port.PORTU ? "$>\r\n" : "$>STARTED";
        return this;
    }
}
