/*
 * Builds and sends a proprietary PBEJS sentence that opens a session for the named app and asks
 * for NMEA messages. The body is JSON produced through a serializer context, then prefixed with
 * "$PBEJS," and given a checksum and line terminator. The command is sent as ASCII and marks
 * itself as having no reply.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Nmea;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.BadElf;
using System;
using System.Buffers.Binary;
using System.Text.Json;

using Commands;

public class BadElfPbejsCommand : ReceiverCommand
{
	public const string PbejsCommandId = "PBEJS";

	private readonly ILoggerFactory _loggerFactory;

	public BadElfPbejsCommand(ILoggerFactory loggerFactory, string appName, string appId, string appVersion) : base(
		PbejsCommandId, BuildCommandString(appName, appId, appVersion), loggerFactory)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		// With no reply expected, the command's result can be dispatched without waiting for
		// receiver data.
		HasReply = false;
	}

	internal static string BuildCommandString(string appName, string appId, string appVersion)
	{
		var pbejsMessage = new PbejsMessage("session",
			new SessionParams(appName, appId, appVersion, "NMEA"));
		var nmeaString = "$PBEJS," + JsonSerializer.Serialize(pbejsMessage, PbejsJsonContext.Default.PbejsMessage);
		return AddChecksumAndTerminator(nmeaString);
	}

	public static string AddChecksumAndTerminator(string rawMessage)
	{
		// Input without a leading '$' yields null rather than a sentence.
		if (!rawMessage.StartsWith("$"))
		{
			return null;
		}

		var bytes = rawMessage.AsSpan();
		var checksum = NmeaString.CalculateChecksum(bytes);
		// The checksum is written as two uppercase hex digits, so a checksum of 10 becomes "0A",
		// giving "...*0A\r\n".
		var hexChecksum = checksum.ToString("X2");
		return
			$"{rawMessage}*{hexChecksum}\r\n";
	}

	public record PbejsMessage(string Method, SessionParams Params);

	public record SessionParams(string AppName, string AppId, string AppVersion, string Msgs);
}
