/*
 * A JASC command for the D1 message at a caller-chosen rate that expects a bare prompt and stores
 * no reply fields.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JascD1Command : JascCommand
{
    public JascD1Command(ReceiverUpdateRates rate, ILogger<JascD1Command> logger) : base("D1", rate, logger)
    {
        Rate = rate;
        FixedResponse = "$>\r\n";
    }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        return false;
    }
}
