using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines the serial number command.
/// </summary>
/// <seealso cref="SpireConfigCommand" />
public class SpireSerialNumberCommand : SpireConfigCommand
{
    /// <summary>
    ///     The command argument.
    /// </summary>
    private const string Argument = "SERIAL";

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireSerialNumberCommand" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public SpireSerialNumberCommand(ILogger<SpireSerialNumberCommand> logger)
        : base(Argument, logger)
    {
    }

    /// <summary>
    ///     Gets the serial number
    /// </summary>
    /// <value>The serial number.</value>
    public string? SerialNumber { get; private set; }

    /// <summary>
    ///     Processes the received value.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void ProcessReceivedValue(string value)
    {
        base.ProcessReceivedValue(value);

        // The number must parse as an unsigned integer, but the original text is kept, so leading
        // zeros are preserved.
        if (uint.TryParse(value, out _))
        {
            this.SerialNumber = value;
            return;
        }

        // On failure SerialNumber stays null, while Value still holds the raw reply.
        this.Logger.LogWarning("Failed to parse serial number '{serialNumber}'", value);
    }
}
