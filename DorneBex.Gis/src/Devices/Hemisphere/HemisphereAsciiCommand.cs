using System;
using System.Text;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Parses a Hemisphere ASCII reply one character at a time. It expects "$&gt;" followed by the
/// command id and a comma, then comma-separated fields ending in CR+LF. Each completed field is
/// passed to OnFieldParsed.
/// </summary>
public abstract class HemisphereAsciiCommand : ReceiverCommand
{
	/// <summary>
	/// The line end that closes every command sent to the receiver.
	/// </summary>
	public const string EndOfMessage = "\r\n";

	#region Constants

	protected internal enum ParseState
	{
		None,
		Indeterminant,
		CommandId,
		Fields,
		CarriageReturn,
		Complete,
		CompleteWithRemainder,
		Failed,
		FailedCommandId,
		FailedUnknown,
		Unknown,
		Unhandled,
		UnhandledWithRemainder
	}

	#endregion

	#region Fields

	private readonly char[] _commandIdCharacters;
	private int _commandIdCharIndex;
	private StringBuilder _fieldData;
	private int _fieldIndex;

	#endregion

	#region Properties

	protected internal ParseState State { get; protected set; }

	#endregion

	#region (De)Constructors

	protected internal HemisphereAsciiCommand(string commandId, string command, ILogger<HemisphereAsciiCommand> logger)
		: base(commandId, command, logger)
	{
		// The trailing comma is part of the match, so an id that is only a prefix of a longer
		// reply id never reaches Fields. For example, "JSHOW" becomes the pattern J,S,H,O,W and a
		// comma.
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	protected internal HemisphereAsciiCommand(string commandId, string command, string fixedReply, ILogger<HemisphereAsciiCommand> logger)
		: base(commandId, command, fixedReply, logger)
	{
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	protected internal HemisphereAsciiCommand(string commandId, byte[] command, ILogger<HemisphereAsciiCommand> logger)
		: base(commandId, command, logger)
	{
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	protected internal HemisphereAsciiCommand(string commandId, string command, ILoggerFactory loggerFactory)
		: base(commandId, command, loggerFactory)
	{
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	protected internal HemisphereAsciiCommand(string commandId, string command, string fixedReply, ILoggerFactory loggerFactory)
		: base(commandId, command, fixedReply, loggerFactory)
	{
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	protected internal HemisphereAsciiCommand(string commandId, byte[] command, ILoggerFactory loggerFactory)
		: base(commandId, command, loggerFactory)
	{
		_commandIdCharacters = (commandId + ",").ToCharArray();
	}

	#endregion

	#region Methods

	protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
	{
		// A command with a fixed reply is matched by the base class and never goes through this
		// state machine.
		if (!string.IsNullOrEmpty(FixedResponse))
			return base.ProcessChar(ch, args);

		switch (State)
		{
			case ParseState.None:
			case ParseState.Indeterminant:
			case ParseState.FailedCommandId:
			case ParseState.Unhandled:
			case ParseState.UnhandledWithRemainder:
				// Checks for the start of a Hemisphere reply
				if (ch == '$' || (ch == '>' && ResponseData.Count == 1))
				{
					if (ch == '$')
						ResponseData.Clear();
					State = ParseState.Indeterminant;
					ResponseData.Add(ch);
					if (ch != '>')
						break;
					_commandIdCharIndex = 0;
					State = ParseState.CommandId;
					break;
				}

				// Checks for the end of a Hemisphere reply
				if (ch == '\n')
					break;

				// We are receiving and unhandled reply
				State = ResponseData.Count > 0
					? ParseState.UnhandledWithRemainder
					: ParseState.Unhandled;
				break;

			case ParseState.CommandId:
				// Get next CommandId character; on match, read on
				if (_commandIdCharIndex < _commandIdCharacters.Length &&
				    ch == _commandIdCharacters[_commandIdCharIndex])
				{
					ResponseData.Add(ch);
					_commandIdCharIndex++;
					if (_commandIdCharIndex != _commandIdCharacters.Length)
						break;
					State = ParseState.Fields;
					break;
				}

				// Check for unknown response;
				if ((ResponseData.Count >= 2) &&
				    (ResponseData[0] == '$') &&
				    (ResponseData[1] == '>') &&
				    ch == 'U')
				{
					ResponseData.Add(ch);
					State = ParseState.Unknown;
					break;
				}

				// Early exit on response we didn't request
				if (ch == '\r')
				{
					// We didn't get the command ID, assume it is an unknown, and forward
					State = ParseState.Indeterminant;
					break;
				}

				// Mismatch, failed to get the CommandId
				State = ParseState.FailedCommandId;
				break;

			case ParseState.Fields:
				ResponseData.Add(ch);
				// Gather up the information of the current field
				if (!GatherFieldInfo(ch, out var fieldData))
					break;

				// The field is now ready to parse, trigger the value converters
				if (!OnFieldParsed(fieldData, _fieldIndex))
				{
					State = ParseState.Failed;
					break;
				}

				// Bump the field index and check for end of reply
				_fieldIndex++;

				// CR or LF found would be the end of the field and the reply
				if (ch != '\r' && ch != '\n')
					break;

				// Replies are expected to be terminated with CR+LF
				// But if the ch is already LF then the remaining CR was in the Optional block
				State = ch == '\n'
					? ParseState.Complete
					: ParseState.CarriageReturn;
				break;

			case ParseState.CarriageReturn:
				// Anything other than LF after CR drops the reply back to waiting for a new start.
				State = ch == '\n' ? ParseState.Complete : ParseState.None;
				break;

			case ParseState.Complete:
			case ParseState.CompleteWithRemainder:
				// Currently receiving a second reply following this one; inform the processing function
				State = ParseState.CompleteWithRemainder;
				break;

			case ParseState.FailedUnknown:
				ResponseData.Add(ch);
				// Gather up unknown reply results
				if (ch != '\n')
					break;
				// Remove this user uplink reply from the internal data set
				ResponseData.Clear();
				State = ParseState.Failed;
				break;

			case ParseState.Unknown:
				// Wait for lingering non-reply characters found,
				//	that should mean the request information of the user uplink request
				if (ch == ',')
				{
					var uploadedRequest = GetResponseString();
					// Did we get the original user request?
					if (uploadedRequest.Contains(CommandId))
					{
						ResponseData.Add(ch);
						State = ParseState.FailedUnknown;
						break;
					}

					State = ParseState.UnhandledWithRemainder;
					break;
				}

				ResponseData.Add(ch);
				break;

			default:
				throw new ArgumentOutOfRangeException();

			case ParseState.Failed:
				break;
		}

		// Maps the internal state to what the caller sees. None and Unhandled both fall to
		// Unhandled.
		switch (State)
		{
			// For these parse states, no extra handling is needed
			case ParseState.Indeterminant:
			case ParseState.CommandId:
			case ParseState.Fields:
			case ParseState.CarriageReturn:
			case ParseState.FailedUnknown:
			case ParseState.Unknown:
				return ParseResult.Handled;
			case ParseState.Complete:
				return ParseResult.Complete;
			case ParseState.CompleteWithRemainder:
				return ParseResult.CompleteWithRemainder;
			case ParseState.Failed:
				return ParseResult.Failed;
			case ParseState.FailedCommandId:
				return ParseResult.FailedCommandId;
			case ParseState.UnhandledWithRemainder:
				return ParseResult.UnhandledWithRemainder;
			default:
				return ParseResult.Unhandled;
		}
	}

	protected void ResetFieldIndex() => _fieldIndex = 0;

	protected abstract bool OnFieldParsed(string fieldData, int fieldIndex);

	private bool GatherFieldInfo(char ch, out string result)
	{
		// Created on first use and reused afterwards. The separator itself is never appended to
		// the field text.
		_fieldData ??= new StringBuilder();
		if (ch == ',' || ch == '\r' || ch == '\n')
		{
			result = _fieldData.ToString();
			_fieldData.Clear();
			return true;
		}
		_fieldData.Append(ch);
		result = null;

		return false;
	}
	#endregion
}
