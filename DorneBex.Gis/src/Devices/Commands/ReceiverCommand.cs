namespace DorneBex.Gis.Devices.Commands;

using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// Sends one text or binary command and matches the reply byte by byte, either through a custom
/// handler or against FixedResponse; bytes it does not claim are pushed to the reply args for other
/// parsers.
/// </summary>
public class ReceiverCommand
{
	private readonly Func<ReceiverReplyArgs, ParseResult> _handler;
	private List<char> _responseData;
	private Stopwatch _stopwatch;
	private TimeSpan _timeOffset;
	private readonly Stopwatch _timer = new();
	private int _timeouts;

	protected internal ReceiverCommand(string commandId, string command, ILogger<ReceiverCommand> logger,
		Func<ReceiverReplyArgs, ParseResult> handler = null)
	{
		CommandId = commandId;
		AsciiCommand = command;
		Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_handler = handler;
		// Default wait of 1250 ms; callers may replace it through Timeout.
		Timeout = System.TimeSpan.FromMilliseconds(1250);

		HasReply = true;
	}

	protected internal ReceiverCommand(string commandId, string command, string fixedReply,
		ILogger<ReceiverCommand> logger) : this(commandId, command, logger)
	{
		FixedResponse = fixedReply;
	}

	protected internal ReceiverCommand(string commandId, byte[] command, ILogger<ReceiverCommand> logger,
		Func<ReceiverReplyArgs, ParseResult> handler = null) : this(commandId, (string)null, logger, handler)
	{
		BinaryCommand = command;

		if (BinaryCommand is not null)
		{
			// A null byte array leaves the command with neither form, and OnSend then throws.
			IsBinary = true;
		}
	}

	protected internal ReceiverCommand(string commandId, string command, ILoggerFactory loggerFactory,
		Func<ReceiverReplyArgs, ParseResult> handler = null)
	{
		CommandId = commandId;
		AsciiCommand = command;
		// Logs under the runtime type, so subclasses get their own category.
		Logger = loggerFactory.CreateLogger(GetType());
		_handler = handler;
		Timeout = System.TimeSpan.FromMilliseconds(1250);

		HasReply = true;
	}

	protected internal ReceiverCommand(string commandId, string command, string fixedReply,
		ILoggerFactory loggerFactory) : this(commandId, command, loggerFactory)
	{
		FixedResponse = fixedReply;
	}

	protected internal ReceiverCommand(string commandId, byte[] command, ILoggerFactory loggerFactory,
		Func<ReceiverReplyArgs, ParseResult> handler = null) : this(commandId, (string)null, loggerFactory, handler)
	{
		BinaryCommand = command;

		if (BinaryCommand is not null)
		{
			IsBinary = true;
		}
	}

	/// <summary>
	/// Gets the Quectel command -- could potentially be NMEA, NEMA Proprietary, or binary.
	/// </summary>
	public string AsciiCommand { get; private set; }

	public byte[] BinaryCommand { get; private set; }

	/// <summary>
	/// The unique ID of the command.
	/// </summary>
	public string CommandId { get; }

	/// <summary>
	/// Gets the time elapsed since the command was first sent
	/// </summary>
	public TimeSpan Elapsed => _timer.Elapsed;

	public bool FailSilently { get; set; }

	/// <summary>
	/// If set, the parser will scan for the reply the length of the string
	/// rather than completing when a newline (\r or \n) is detected. Note,
	/// assuming you're not within a NMEA packet (e.g. one starting with '$'),
	/// the only things you should have to look out for are unhandled characters.
	/// </summary>
	public string FixedResponse { get; protected set; }

	/// <summary>
	/// Some commands don't have any response they send back (e.g. GAL disable) and
	/// this way we can still dispatch the result rather than assume we have to wait
	/// for a response to this command.
	/// </summary>
	public bool HasReply { get; protected set; }

	/// <summary>
	/// Gets a boolean indicating if the command contains non-string data.
	/// </summary>
	public bool IsBinary { get; protected set; }

	/// <summary>
	/// The response to the command -- tied to the payload on receive.
	/// </summary>
	public virtual string ResponseString { get; set; }

	/// <summary>
	/// Gets or sets the maximum amount of time to wait for the command to be handled.
	/// </summary>
	public TimeSpan Timeout { get; set; }

	protected List<char> ResponseData
	{
		get => _responseData ??= [];
		set => _responseData = value;
	}

	protected int ResponseIndex { get; set; }

	protected ILogger Logger { get; }

	public override bool Equals(object obj)
	{
		if (obj is null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		if (obj.GetType() != GetType())
		{
			return false;
		}

		return Equals((ReceiverCommand)obj);
	}

	/// <summary>
	/// Gets a hash code based on the <see cref="ReceiverCommand.CommandId"/> of the instance.
	/// </summary>
	public override int GetHashCode() => CommandId.GetHashCode();

	/// <summary>
	/// Allows the command to extend its timeout if it's _part way_ through something -->
	/// BinaryData can be empty here if the command is handling parsed data, in which case the ResponseData should be used.
	/// There may also be leftover ascii or binary data that needs to be aggregated.
	/// </summary>
	public virtual TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
	{
		// Partial response data earns one 150 ms extension; on the second timeout the buffered
		// characters are released as unhandled bytes and the buffer is cleared.
		if (_responseData is not null && _responseData.Count > 0)
		{
			if (_timeouts < 1)
			{
				_timeouts++;
				return TimeSpan.FromMilliseconds(150);
			}

			// We've timed out.
			Logger.LogWarning("{This} released '{Data}' as unhandled data after timeout", this,
				BitConverter.ToString(_responseData.Select(c => (byte)c).ToArray()));

			foreach (var item in _responseData)
			{
				unhandledData.UnhandledData.Add((byte)item);
			}

			_responseData.Clear();
		}

		// Zero means no further extension is requested.
		return TimeSpan.Zero;
	}

	public override string ToString() =>
		!string.IsNullOrEmpty(AsciiCommand) ? AsciiCommand.Trim() :
		BinaryCommand is not null ? $"{CommandId}-[{BitConverter.ToString(BinaryCommand)}]" : $"{CommandId}-{GetType().Name}";

	public virtual ParseResult TryParse(ReceiverReplyArgs args)
	{
		// Replies already claimed by another parser are never parsed again.
		if (args.Handled)
		{
			Logger.LogWarning("{This} received reply args {Args} that were handled previously", this, args);
			return ParseResult.Unhandled;
		}

		if (_handler is not null)
		{
			// A custom handler replaces the whole built-in matching below, including the timing
			// and remainder handling.
			return _handler(args);
		}

		var dataSpan = args.BinaryData.Span;
		var disposable = Disposable.Empty;

		// Text-only replies are copied into a rented buffer as one byte per char, so characters
		// above 255 are truncated.
		if (args.BinaryData.IsEmpty && !string.IsNullOrEmpty(args.AsciiData))
		{
			var rentedMemory = MemoryPool<byte>.Shared.Rent(args.AsciiData.Length);
			disposable = rentedMemory; // Assign to be cleaned up
			// Rent can return a larger block, so the span is cut to the text length.
			dataSpan = rentedMemory.Memory.Span[..args.AsciiData.Length];

			for (var i = 0; i < args.AsciiData.Length; i++)
			{
				dataSpan[i] = (byte)args.AsciiData[i];
			}
		}

		var result = ParseResult.Unhandled;

		try
		{
			foreach (var item in dataSpan)
			{
				var ch = (char)item;
				var state = ProcessChar(ch, args);

				switch (state)
				{
					case ParseResult.Unhandled:
						HandleUnprocessedData(ch, args);
						result = state;
						break;
					case ParseResult.Handled or ParseResult.PartiallyHandled:
						// Timing starts at the first matched byte and carries the reply's age so
						// far, so the elapsed time spans chunks that arrive separately.
						if (_stopwatch is null)
						{
							_timeOffset = args.Elapsed;
							_stopwatch = Stopwatch.StartNew();
						}

						result = state;
						break;
					case ParseResult.Complete:
						result = state;
						break;
					case ParseResult.CompleteWithRemainder:
						HandleUnprocessedData(ch, args);
						result = state;
						break;
					case ParseResult.UnhandledWithRemainder:
					case ParseResult.FailedCommandId:
						// A broken match returns the partly matched characters first, then the
						// current one, so their order is kept.
						HandleUnprocessedResponseData(args);
						HandleUnprocessedData(ch, args);
						result = ParseResult.Unhandled;
						break;
					case ParseResult.Failed:
						result = state;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
		finally
		{
			disposable?.Dispose();
		}

		var elapsed = _stopwatch?.Elapsed ?? args.Elapsed;

		// A match that also left unclaimed bytes turns the args into those bytes and reports
		// CompleteWithRemainder so the leftovers can be passed on.
		if (result == ParseResult.Complete && args.UnhandledData.Count > 0)
		{
			args.UpdateToUnhandledData(_timeOffset + elapsed);
			_timeOffset = TimeSpan.Zero;
			_stopwatch = null;
			return ParseResult.CompleteWithRemainder;
		}

		if (result == ParseResult.Complete)
		{
			return result;
		}

		if (args.UnhandledData.Count <= 0)
		{
			return result;
		}

		// Dispatch the reply args because something went wrong.
		args.UpdateToUnhandledData(_timeOffset + elapsed);
		_timeOffset = TimeSpan.Zero;
		_stopwatch = null;

		// Some bytes matched but others were released, so Handled is downgraded to
		// PartiallyHandled.
		if (result == ParseResult.Handled)
		{
			return ParseResult.PartiallyHandled;
		}

		return result;

	}

	protected internal virtual async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
	{
		// Every IGnssReceiver is an INmeaGnssDevice, so its DataProvider is read directly.
		var dataProvider = receiver.DataProvider;

		// We're sending a command, so start up the timer since this command won't be
		// completed until we _know_ it's been processed.
		StartTimer();

		if (!string.IsNullOrEmpty(AsciiCommand))
		{
			await dataProvider.SendCommand(AsciiCommand)
				.ConfigureAwait(false);
		}
		else if (BinaryCommand is not null)
		{
			await dataProvider.SendCommand(BinaryCommand)
				.ConfigureAwait(false);
		}
		else
		{
			throw new InvalidOperationException("Command was empty");
		}
	}

	/// <summary>
	/// Commands are equal by CommandId alone, matching GetHashCode.
	/// </summary>
	protected bool Equals(ReceiverCommand other) => CommandId == other.CommandId;

	protected TimeSpan GetCurrentElapsed() =>
		_stopwatch is not null ? _timeOffset + _stopwatch.Elapsed : TimeSpan.Zero;

	protected string GetResponseString()
	{
		var sb = new StringBuilder();

		foreach (var c in ResponseData)
		{
			sb.Append(c);
		}

		return sb.ToString();
	}

	protected virtual void HandleUnprocessedData(char ch, ReceiverReplyArgs args)
	{
		args.UnhandledData.Add((byte)ch);
	}

	protected virtual void HandleUnprocessedResponseData(ReceiverReplyArgs args)
	{
		// Dropping the partial match and resetting the index lets matching start over at the first
		// character of FixedResponse.
		if (ResponseData is not null && ResponseData.Count > 0)
		{
			foreach (var item in ResponseData)
			{
				args.UnhandledData.Add((byte)item);
			}

			ResponseData.Clear();
			ResponseIndex = 0;
		}
	}

	/// <summary>
	/// Advances one character through FixedResponse; for example with "OK" the 'O' returns Handled
	/// and the 'K' returns Complete.
	/// </summary>
	protected virtual ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
	{
		// We're only using the alt way if we don't have a custom handler to use.
		if (string.IsNullOrEmpty(FixedResponse))
		{
			// Without a handler or fixed reply, the first byte of any data completes the command.
			Logger.LogWarning("{This} didn't have a command handler or a default response.  Assuming ANY data received completes the command", this);
			return ParseResult.Complete;
		}

		if (ResponseIndex < FixedResponse.Length)
		{
			if (ch == FixedResponse[ResponseIndex])
			{
				// We've found the next character of the response.
				if (ResponseData is null)
				{
					ResponseData = [];
					ResponseIndex = 0;
				}

				ResponseData.Add(ch);
				ResponseIndex++;

				if (ResponseIndex == FixedResponse.Length)
				{
					return ParseResult.Complete;
				}

				return ParseResult.Handled;
			}
		}

		// Characters after a full match are a remainder rather than a failure.
		if (ResponseData is not null && ResponseIndex == FixedResponse.Length)
		{
			return ParseResult.CompleteWithRemainder;
		}

		// A mismatch part way through a match is reported as FailedCommandId so TryParse releases
		// the partial data.
		if (ResponseData is not null && ResponseIndex > 0)
		{
			return ParseResult.FailedCommandId;
		}

		// If we've received everything in the fixed response, go ahead and wrap things
		// up with a remainder disclaimer, otherwise we have a failure of the command if
		// we have partial data.
		return ParseResult.Unhandled;
	}

	/// <summary>
	/// Replaces the existing command ascii string data.
	/// </summary>
	/// <param name="command"></param>
	protected void UpdateCommand(string command)
	{
		AsciiCommand = command;
	}

	/// <summary>
	/// Replaces the existing command binary data.
	/// </summary>
	/// <param name="binaryData"></param>
	protected void UpdateCommand(byte[] binaryData)
	{
		BinaryCommand = binaryData;
	}

	internal void StartTimer()
	{
		_timer.Restart();
	}
}
