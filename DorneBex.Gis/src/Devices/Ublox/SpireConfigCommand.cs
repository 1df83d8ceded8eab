using Microsoft.Extensions.Logging;
using DorneBex.Gis.Devices.Hemisphere;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines the base command which for Spire which queries configuration values.
/// </summary>
public class SpireConfigCommand : HemisphereAsciiCommand
{
    /// <summary>
    ///     The command line prefix.
    /// </summary>
    private const string Prefix = "PJSI,CFG";

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireConfigCommand" /> class.
    /// </summary>
    /// <param name="arg">The argument.</param>
    /// <param name="logger">The logger.</param>
    public SpireConfigCommand(string arg, ILogger<SpireConfigCommand> logger)
        : base($"{Prefix},{arg}", $"${Prefix},{arg}\r\n", logger)
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireConfigCommand" /> class.
    /// </summary>
    /// <param name="arg">The argument.</param>
    /// <param name="subArgs">The sub arguments.</param>
    /// <param name="logger">The logger.</param>
    public SpireConfigCommand(string arg, string subArgs, ILogger<SpireConfigCommand> logger)
        : base($"{Prefix},{arg}", $"${Prefix},{arg},{subArgs}\r\n", logger)
    {
    }

    /// <summary>
    ///     Gets the value.
    /// </summary>
    /// <value>The value.</value>
    public string? Value { get; private set; }

    /// <summary>
    ///     Processes the received value.
    /// </summary>
    /// <param name="value">The value.</param>
    protected virtual void ProcessReceivedValue(string value)
    {
    }

    /// <summary>
    ///     Handles the parsing of the data structure that was detected.
    /// </summary>
    /// <param name="fieldData">The field data.</param>
    /// <param name="fieldIndex">The field index.</param>
    /// <returns><c>true</c> if parsed, <c>false</c> otherwise.</returns>
    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // Only the first field after the sentence header carries the value; later fields are
        // rejected.
        if (fieldIndex == 0)
        {
            // Value is stored before the hook runs, so it holds the raw text even when a subclass
            // fails to parse it.
            this.Value = fieldData;
            // Subclasses override this hook to turn the raw text into typed properties.
            this.ProcessReceivedValue(fieldData);
            return true;
        }

        // Returning false tells the parser that this field was not consumed.
        return false;
    }
}
