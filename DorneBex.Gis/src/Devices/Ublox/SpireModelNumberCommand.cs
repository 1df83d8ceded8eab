using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines the model number command.
/// </summary>
/// <seealso cref="SpireConfigCommand" />
public class SpireModelNumberCommand : SpireConfigCommand
{
    /// <summary>
    ///     The command argument.
    /// </summary>
    private const string Argument = "MODEL";

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireModelNumberCommand" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public SpireModelNumberCommand(ILogger<SpireModelNumberCommand> logger)
        : base(Argument, logger)
    {
    }

    /// <summary>
    ///     Gets the model number
    /// </summary>
    /// <value>The model number.</value>
    public string? ModelNumber { get; private set; }

    /// <summary>
    ///     Processes the received value.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void ProcessReceivedValue(string value)
    {
        // The raw text is kept without validation, so an empty reply gives an empty model number
        // rather than null.
        base.ProcessReceivedValue(value);
        this.ModelNumber = value;
    }
}
