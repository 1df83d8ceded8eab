/*
 * Base for the configuration commands: it fixes the class byte to 0x06, takes the length from the
 * payload array, expects the standard acknowledgement and allows two seconds before timing out.
 */
using Microsoft.Extensions.Logging;
using System;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ConfigureUbloxCommand : UbloxCommand
    {
        public const byte StandardNmeaClass = 0xF0;

        public ConfigureUbloxCommand(
            byte messageId,
            byte[] payload,
            ILogger<ConfigureUbloxCommand> logger, string commandName = "CFG-MSG") 
            : base(commandName, 0x06, messageId, (ushort)payload.Length, payload, logger)
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
            Timeout = TimeSpan.FromMilliseconds(2000); // Spec says 900ms max to wait, but we may need extra time
        }
    }
}
