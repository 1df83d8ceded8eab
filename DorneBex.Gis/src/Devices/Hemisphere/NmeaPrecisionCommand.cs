/*
 * Builds the command that sets or queries the decimal count of the receiver's NMEA output, and
 * reads that count back from a query reply. A set command expects a fixed acknowledgement, while a
 * query clears it so the reply can be parsed.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class NmeaPrecisionCommand : HemisphereAsciiCommand
{
    private int _decimals;

    public NmeaPrecisionCommand(ILogger<NmeaPrecisionCommand> logger, int decimals = 8) 
        : base("JNMEA,PRECISION", $"$JNMEA,PRECISION,{decimals}\r\n", logger)
    {
        Decimals = decimals;
        FixedResponse = "$>\r\n";
    }

    /// <summary>
    /// Chains to the set constructor first, so Decimals becomes 8 and set text is built while
    /// IsQuery is still false; the query text then replaces it.
    /// </summary>
    public NmeaPrecisionCommand(ILogger<NmeaPrecisionCommand> logger, bool query) : this(logger)
    {
        IsQuery = query;

        if (query)
        {
            UpdateCommand("$JNMEA,PRECISION\r\n");
            FixedResponse = null;
        }
    }

    public int Decimals
    {
        get => _decimals;
        set
        {
            _decimals = value;

            if (!IsQuery)
            {
                UpdateCommand($"$JNMEA,PRECISION,{_decimals}\r\n");
            }
        }
    }

    public bool IsQuery { get; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // A field of "6" sets Decimals to 6; as IsQuery is true, the command text does not change.
        if (int.TryParse(fieldData, out int value))
        {
            Decimals = value;
            return true;
        }

        return false;
    }
}
