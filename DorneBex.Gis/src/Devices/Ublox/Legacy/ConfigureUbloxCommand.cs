using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Base for configuration commands: every instance uses class 0x06 with the given message ID, waits
/// for the standard acknowledgement, and times out after 2000 ms.
/// </summary>
public class ConfigureUbloxCommand : UbloxCommand
{
    /// <summary>
    /// NMEA message class, kept here for building CFG-MSG payloads that target standard NMEA
    /// sentences.
    /// </summary>
    public const byte StandardNmeaClass = 0xF0;

    /// <summary>
    /// Creates an instance of a <see cref="ConfigureUbloxCommand"/>.
    /// </summary>
    /// <param name="messageId">The appropriate Message ID for this command.</param>
    /// <param name="payload">The bytes to send as the data payload for this command.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="commandName">This command's name.  By default this is "CFG-MSG".</param>
    public ConfigureUbloxCommand(byte messageId, byte[] payload, ILogger<ConfigureUbloxCommand> logger,
        string commandName = "CFG-MSG")
        : base(commandName, 0x06, messageId, payload, logger)
    {
        CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        Timeout = TimeSpan.FromMilliseconds(2000);
    }
}
