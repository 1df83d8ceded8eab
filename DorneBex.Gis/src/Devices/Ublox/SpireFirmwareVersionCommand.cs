using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines a class which is used to send the get firmware version command, and to read the response.
/// </summary>
/// <seealso cref="HemisphereAsciiCommand" />
public class SpireFirmwareVersionCommand : HemisphereAsciiCommand
{
    /// <summary>
    ///     The command.
    /// </summary>
    private const string Command = "PJSI,CMD_GET_FW_VERSION";

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireFirmwareVersionCommand" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public SpireFirmwareVersionCommand(ILogger<SpireFirmwareVersionCommand> logger)
        : base(Command, $"${Command}\r\n", logger)
    {
    }

    /// <summary>
    ///     Gets the firmware version.
    /// </summary>
    /// <value>The firmware version.</value>
    public Version? FirmwareVersion { get; private set; }

    /// <summary>
    ///     Handles the parsing of the data structure that was detected.
    /// </summary>
    /// <param name="fieldData">The field data.</param>
    /// <param name="fieldIndex">The field index.</param>
    /// <returns><c>true</c> if parsed, <c>false</c> otherwise.</returns>
    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // Read the firmware version 
        if (fieldIndex == 0 && Version.TryParse(fieldData, out var version))
        {
            // Version.TryParse needs two to four numeric parts, such as "1.2" or "1.2.3"; any
            // other text leaves FirmwareVersion null.
            this.FirmwareVersion = version;
            return true;
        }

        // A reply whose first field is not a valid version is reported as unparsed instead of
        // throwing.
        return false;
    }
}
