/*
 * Builds a command that sets the output rate of one NMEA message, using message id 0x01 and a
 * three-byte payload.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SetMessageRateCommand : ConfigureUbloxCommand
{
	public SetMessageRateCommand(UbloxNmeaMessages message, byte rate, ILogger<SetMessageRateCommand> logger)
		: base(0x01, CreatePayload(message, rate), logger, $"SET-MSG-RATE-{message}")
	{
		CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
	}

	private static byte[] CreatePayload(UbloxNmeaMessages message, byte rate)
	{
		// Byte order is class, message id, rate.
		return new byte[] { 0xF0, (byte)message, rate }; // NMEA Class id F0
	}
}
