/*
 * Turns JBIN commands into a parser for the receiver's binary stream. For message Bin1, OnSend
 * keeps the receiver and TryParse feeds characters through ProcessChar into a state machine. The
 * machine matches the $BIN prefix, collects a length-prefixed packet into a pooled buffer, then
 * expects CR and LF. Each finished packet is copied off and decoded on a thread-pool task, so
 * parsing is not blocked. Other message numbers behave as plain ASCII commands that expect the $>
 * acknowledgement. _gate guards the parse state shared between calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	internal class JBinCommand : HemispherePortAwareCommand
	{
		/// <summary>
		/// Placeholder length used until the header is read; it is larger than 5, so the
		/// end-of-data check cannot fire before the real length replaces it.
		/// </summary>
		private const int MinDataLength = 16;
		/// <summary>
		/// Rented when the prefix completes and handed to the background decode task at packet end,
		/// which disposes it; null outside a packet.
		/// </summary>
		private IMemoryOwner<byte>? _buffer;
		private int _bufferIndex;
		private int _dataLength;
		/// <summary>
		/// Serializes ProcessChar so BinaryState, _buffer and _bufferIndex are changed by one
		/// caller at a time.
		/// </summary>
		private readonly object _gate = new();
		/// <summary>
		/// Set only by OnSend for Bin1; while null, decoded packets are dropped without notice.
		/// </summary>
		private HemisphereReceiver? _receiver;
		public JBinCommand(HemisphereBinaryMessages message, ReceiverUpdateRates rate, ILogger<JBinCommand> logger)
			: base($"JBIN{(int)message}", $"$JBIN,{(int)message},{rate.AsHemisphereString()}\r\n", logger)
		{
			Rate = rate;
			Message = message;

			// Bin1 is a streaming handler rather than a request with a reply, so it gets a zero
			// timeout instead of the $> fixed response the other messages wait for.
			if (message == HemisphereBinaryMessages.Bin1)
			{
				Timeout = TimeSpan.Zero;
			}
			else
			{
				FixedResponse = "$>\r\n";
			}
		}

		public BinaryParseState BinaryState { get; protected set; }
		public HemisphereBinaryMessages Message { get; }

		public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
		{
			// The commandId argument is ignored; one variant of the same command is built for each
			// of PORTA, PORTB and PORTU.
			var alternateCommands = new Dictionary<Port, string>();

			alternateCommands.Add(Port.PORTA, AppendPortToCommand(command, Port.PORTA));
			alternateCommands.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB));
			alternateCommands.Add(Port.PORTU, AppendPortToCommand(command, Port.PORTU));

			return alternateCommands;
		}

		public override ParseResult TryParse(ReceiverReplyArgs args)
		{
			if (Message != HemisphereBinaryMessages.Bin1)
			{
				return base.TryParse(args);
			}

			// Base results are remapped for Bin1: Complete becomes Handled and
			// CompleteWithRemainder becomes PartiallyHandled. Both failure kinds become Unhandled.
			// Each of these cases also resets the state machine, and any other result passes
			// through unchanged.
			var parseResult = base.TryParse(args);

			if (parseResult == ParseResult.Complete)
			{
				//all good
				parseResult = ParseResult.Handled;
				ResetState();
			}
			else if (parseResult == ParseResult.CompleteWithRemainder)
			{
				//all good
				parseResult = ParseResult.PartiallyHandled;
				ResetState();
			}
			else if (parseResult == ParseResult.Failed || parseResult == ParseResult.FailedCommandId)
			{
				Logger.LogWarning("Failed parsing binary data");
				parseResult = ParseResult.Unhandled; //revert back so that we can parse this data somewhere else
				ResetState();
			}

			return parseResult;
		}

		protected internal override async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
		{
			if (Message == HemisphereBinaryMessages.Bin1)
			{
				Logger.LogInformation("Configured hemisphere binary handler");
				// Base OnSend is not called for Bin1. The cast throws InvalidCastException if the
				// receiver is not a HemisphereReceiver.
				_receiver = (HemisphereReceiver)receiver;
			}
			else
			{
				await base.OnSend(receiver, originatesAtConfiguration).ConfigureAwait(false);
			}
		}

		protected void HandleBinaryData(ReadOnlySpan<byte> data)
		{
			// Layout is a UInt16 ID at byte 0, a UInt16 payload length at byte 2, the payload, and
			// two more bytes; for DataLength 52 the span must be exactly 58 bytes.
			var header = new BinaryMessageHeader
			{
				ID = BitConverterCompat.ToUInt16(data, 0),
				DataLength = BitConverterCompat.ToUInt16(data, 2)
			};

			var id = (HemisphereBinaryMessages)header.ID;
			//check the length including the index of the carriage return, which should always be the first character following the binary data

			if (data.Length != header.DataLength + 4 + 2)
			{
				Logger.LogWarning(
					"Expected data length {DataLength} but received {ByteCount} bytes: [{Data}]",
					header.DataLength,
					data.Length - 4 - 2,
					BitConverterCompat.ToString(data));
				return;
			}

			// The slice skips the 4-byte header and keeps the payload plus its two trailing bytes,
			// e.g. 54 bytes for DataLength 52.
			var messageData = data.Slice(4, header.DataLength + 2);
			if (id == HemisphereBinaryMessages.Bin1) HandleBinary1MessageData(messageData);
			else _receiver?.OnUnhandledBinaryDataReceived(header, data);
		}

		protected override bool OnFieldParsed(string fieldData, int fieldIndex)
		{
			Logger.LogWarning("JBIN parsed a field {FieldData}", fieldData);
			return true;
		}

		protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
		{
			if (Message != HemisphereBinaryMessages.Bin1)
			{
				return base.ProcessChar(ch, args);
			}

			// Elapsed time includes any wait on the lock, so contention also shows up in the
			// slow-character warning.
			var stopwatch = Stopwatch.StartNew();
			try
			{
				lock (_gate)
				{
					return HandleBinaryData(ch, args);
				}
			}
			finally
			{
				if (stopwatch.ElapsedMilliseconds > 10)
					Logger.LogWarning("It took {Elapsed} ms to process {Character} at state {State}",
						stopwatch.ElapsedMilliseconds, ch, BinaryState);
			}
		}

		private void HandleBinary1MessageData(ReadOnlySpan<byte> messageData)
		{
			// The last field read is the UInt16 at 0x32, ending at byte 52; 54 also covers the two
			// bytes after the payload.
			if (messageData.Length < 54)
			{
				Logger.LogWarning("Failed to parse binary 1 message data {Data}", BitConverterCompat.ToString(messageData));
				return;
			}

			var binMsg = new Binary1Message
			{
				AgeOfDifferential = messageData[0],
				NumberOfSatellites = messageData[1],
				GpsWeek = BitConverterCompat.ToUInt16(messageData, 0x2),
				GpsTimeOfWeek = BitConverterCompat.ToDouble(messageData, 0x4),
				Latitude = BitConverterCompat.ToDouble(messageData, 0xC),
				Longitude = BitConverterCompat.ToDouble(messageData, 0x14),
				Height = BitConverterCompat.ToSingle(messageData, 0x1C),
				VelocityNorth = BitConverterCompat.ToSingle(messageData, 0x20),
				VelocityEast = BitConverterCompat.ToSingle(messageData, 0x24),
				VelocityUp = BitConverterCompat.ToSingle(messageData, 0x28),
				StandardDeviationOfResiduals = BitConverterCompat.ToSingle(messageData, 0x2C),
				NavMode = BitConverterCompat.ToUInt16(messageData, 0x30),
				LongAgeOfDifferential = BitConverterCompat.ToUInt16(messageData, 0x32)
			};
			// The raw slice is passed along with the decoded fields, so the receiver can use the
			// original bytes.
			_receiver?.HandleBinaryPositionData(binMsg, GetCurrentElapsed(), messageData);
		}

		private ParseResult HandleBinaryData(char ch, ReceiverReplyArgs args)
		{
			switch (BinaryState)
			{
				case BinaryParseState.AwaitStartOfSequence:
				{
					// Anything before a '$' is Unhandled, leaving it for other parsers.
					if (ch == '$')
					{
						ResponseData.Add(ch);
						BinaryState = BinaryParseState.B;
						return ParseResult.Handled;
					}

					return ParseResult.Unhandled;
				}
				case BinaryParseState.B:
				{
					if (ch == 'B')
					{
						ResponseData.Add(ch);
						BinaryState = BinaryParseState.I;
						return ParseResult.Handled;
					}

					// A wrong character after the '$' abandons the prefix and restarts matching
					// with the next character.
					BinaryState = BinaryParseState.AwaitStartOfSequence;
					return ParseResult.FailedCommandId;
				}
				case BinaryParseState.I:
				{
					if (ch == 'I')
					{
						ResponseData.Add(ch);
						BinaryState = BinaryParseState.N;
						return ParseResult.Handled;
					}

					BinaryState = BinaryParseState.AwaitStartOfSequence;
					return ParseResult.FailedCommandId;
				}
				case BinaryParseState.N:
				{
					if (ch == 'N')
					{
						// The collected "$BI" is dropped because the binary body is kept in the
						// rented buffer, not in ResponseData. Rent(512) returns at least 512
						// bytes, which exceeds the 358-byte cap checked below.
						ResponseData.Clear();
						BinaryState = BinaryParseState.Data;
						_buffer = MemoryPool<byte>.Shared.Rent(512);
						_bufferIndex = 0;
						_dataLength = MinDataLength; //minimum size before we can get the expected data length
						return ParseResult.Handled;
					}

					Logger.LogWarning("Failed parsing binary response on character '{Character}'", ch);
					BinaryState = BinaryParseState.AwaitStartOfSequence;
					return ParseResult.FailedCommandId;
				}
				case BinaryParseState.Data:
				{
					//pull in data until we reach the expected length
					if (_bufferIndex == _dataLength)
					{
						//we should be receiving a CR
						if (ch != '\r')
						{
							Logger.LogWarning(
								"Completed binary data at length {0} but the following byte was not a carriage return but was {1:X2} ({2}) ARGS: {3}",
								_dataLength, (byte)ch, ch, args);
							// The packet is still decoded below even without the CR; only the
							// line-feed step is skipped.
							BinaryState = BinaryParseState.AwaitStartOfSequence;
						}
						else
						{
							BinaryState = BinaryParseState.LineFeed;
						}

						//process the data
						var localBuffer = _buffer;
						var localLength = _dataLength;
						var task = Task.Run(() =>
						{
							try
							{
								// Decoding runs off the parsing thread, so a slow consumer does
								// not stall character processing; exceptions are logged here.
								HandleBinaryData(localBuffer!.Memory.Span.Slice(0, localLength));
							}
							catch (Exception ex)
							{
								Logger.LogError(ex, "An error occurred while handling binary data");
							}
							finally
							{
								// The task owns the buffer from this point and returns it to the
								// pool whether decoding succeeds or throws.
								localBuffer!.Dispose();
							}
						});
						// SafeFireAndForget lets the task run without being awaited while still
						// observing any fault it raises.
						task.SafeFireAndForget();
						// Clearing the field hands ownership to the task, and the next packet
						// rents a fresh buffer.
						_buffer = null;
						_bufferIndex = 0;
						return ParseResult.Handled;
					}

					// Casting to byte keeps only the low 8 bits of the char.
					_buffer!.Memory.Span[_bufferIndex++] = (byte)ch;
					if (_bufferIndex == 5)
					{
						// once we pass the header we can read expected data length and
						// ensure it's valid before continuing
						var header = new BinaryMessageHeader
						{
							ID = BitConverterCompat.ToUInt16(_buffer.Memory.Span, 0),
							DataLength = BitConverterCompat.ToUInt16(_buffer.Memory.Span, 2)
						};
						// Total bytes before the CR are the 4-byte header, the payload and 2
						// trailing bytes. For example, DataLength 52 gives 58, so byte 58 must be
						// the CR.
						_dataLength = header.DataLength + 4 + 2;

						// 358 allows DataLength up to 352 and keeps writes within the rented 512
						// bytes.
						if (_dataLength > 358) //arbitrary for max expected length
						{
							Logger.LogWarning("Binary message ID {ID} reported an invalid data length {DataLength}", header.ID, header.DataLength);
							ResetState();
							return ParseResult.FailedCommandId;
						}
					}

					return ParseResult.Handled;
				}
				case BinaryParseState.LineFeed:
				{
					// The machine returns to waiting for '$' whether or not the LF arrives; a
					// wrong final byte is reported Unhandled so another parser may take it.
					BinaryState = BinaryParseState.AwaitStartOfSequence;
					if (ch != '\n')
					{
						Logger.LogWarning(
							"Completed binary packet but the ending byte was not a line feed but was {Byte:X2} ({Character}) ARGS: {Arguments}",
								(byte)ch, ch, args);
						return ParseResult.Unhandled;
					}

					return ParseResult.Handled;
				}
				default:
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Returns both the base ASCII state and the binary state machine to their idle states.
		/// </summary>
		private void ResetState(bool clearResponseData = true)
		{
			State = ParseState.None;
			if (clearResponseData) ResponseData.Clear();
			BinaryState = BinaryParseState.AwaitStartOfSequence;
		}

		/// <summary>
		/// States follow the wire order: '$', 'B', 'I', 'N', the length-prefixed body, then the
		/// line feed after the CR.
		/// </summary>
		public enum BinaryParseState
		{
			AwaitStartOfSequence,
			B,
			I,
			N,
			Data,
			LineFeed
		}
	}
}
