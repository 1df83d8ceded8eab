/*
 * Base class for Hemisphere ASCII commands whose text ends with an optional rate and a target
 * port. Setting Rate, PortName or the other-port flag through AtRate, ForPort, ForOtherPort or
 * ResetCommandWithoutPort rebuilds the text with UpdateCommand. Suppose a send starts from
 * configuration and the receiver's connected port differs from PortToConfigure. OnSend then sends
 * a per-port variant taken from a cache, which the subclass builds in
 * PopulateAlternateAsciiCommands. Equality also compares PortName, but the hash code does not.
 */
using DorneBex.Gis.Properties;
using DorneBex.Gis.Devices.Commands;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public abstract class HemispherePortAwareCommand : HemisphereAsciiCommand
{
	public const string OTHER = "OTHER";
	public const string SAVE = "SAVE";

	protected HemispherePortAwareCommand(string commandId, string command, ILogger<HemispherePortAwareCommand> logger)
		: base(commandId, command, logger)
	{ }

	protected HemispherePortAwareCommand(string commandId, string command, string fixedReply, ILogger<HemispherePortAwareCommand> logger)
		: base(commandId, command, fixedReply, logger)
	{ }

	protected HemispherePortAwareCommand(string commandId, byte[] command, ILogger<HemispherePortAwareCommand> logger)
		: base(commandId, command, logger)
	{ }

	/// <summary>
	/// The cache is rebuilt in OnSend whenever it is missing, stale or lacks the target port.
	/// </summary>
	public Dictionary<Port, string>? AlternateAsciiCommands { get; private set; }

	/// <summary>
	/// This holds the AsciiCommand text the cache was built from. Any later change to the text
	/// forces a rebuild.
	/// </summary>
	private string? _alternateAsciiSource;

	public bool IsForOtherPort { get; protected set; }

	public Port? PortName { get; internal set; }

	private ReceiverUpdateRates? _rate;
	public ReceiverUpdateRates? Rate
	{
		get => _rate;
		protected set
		{
			// The text is regenerated only when the rate actually changes.
			if(_rate != value)
			{
				_rate = value;
				UpdateCommand();
			}
		}
	}

	[MustUseReturnValue("Use the return value.")]
	public abstract Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command);

	public string AppendPortToCommand(string command, Port? port, bool appendSaveAfterPort = false)
	{
		// remove the line end, this way we don't entertain adding a separator
		// and don't have to save off the line end from the original command.
		var built = command.Replace("\r\n", "");
		// Every CRLF is stripped first, not just the trailing one. Example: "$X,1\r\n" with a null
		// port and no save becomes "$X,1,OTHER\r\n". With save it becomes "$X,1,OTHER,SAVE\r\n".
		built += $",{port?.ToString() ?? OTHER}{(appendSaveAfterPort ? $",{SAVE}" : string.Empty)}{"\r\n"}";
		return built;
	}

	public HemispherePortAwareCommand AtRate(ReceiverUpdateRates rate)
	{
		Rate = rate;
		return this;
	}

	[Pure]
	public override bool Equals(object? obj)
	{
		if(obj == null)
		{
			return false;
		}

		if(ReferenceEquals(this, obj))
		{
			return true;
		}

		if(obj.GetType() != GetType())
		{
			return false;
		}

		// Two commands that differ only in port compare unequal. Otherwise the ReceiverCommand
		// comparison decides.
		if(obj is HemispherePortAwareCommand command && command.PortName != PortName)
		{
			return false;
		}

		return Equals((ReceiverCommand) obj);
	}

	public HemisphereAsciiCommand ForOtherPort(bool isforOtherPort)
	{
		IsForOtherPort = isforOtherPort;
		return UpdateCommand();
	}

	public HemisphereAsciiCommand ForPort(Port newPortName)
	{
		if(PortName != newPortName)
		{
			PortName = newPortName;
			return UpdateCommand();
		}

		return this;
	}

	[Pure]
	public override int GetHashCode()
	{
		// Commands that differ only in port share a hash code but still compare unequal, which
		// dictionaries handle correctly.
		return base.GetHashCode();
	}

	public void ResetCommandWithoutPort()
	{
		PortName = null;

		UpdateCommand();
	}

	public virtual HemispherePortAwareCommand UpdateCommand()
	{
		var other = IsForOtherPort 
			? $",{OTHER}"
			: string.Empty;
		// A set PortName replaces the OTHER marker. With CommandId "X", no rate, IsForOtherPort
		// true and PortName null, the result is "$X,OTHER\r\n".
		if(PortName is not null)
		{
			other = "," + PortName;
		}
		var rate = Rate.HasValue
			? "," + Rate.Value.AsHemisphereString()
			: string.Empty;
		UpdateCommand($"${CommandId}{rate}{other}{"\r\n"}");

		return this;
	}

	protected internal override async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
	{
		// The send is redirected only for configuration sends, and only when the target port is
		// not the connected one.
		if(originatesAtConfiguration
		   && receiver is HemisphereReceiver hemReceiver
		   && hemReceiver.ConnectedPort != hemReceiver.PortToConfigure)
		{
			StartTimer();
			// Regenerate when the cache lacks the target port, so a changed PortToConfigure gets
			// its own entry, or when the command text changed since the cache was built.
			if(AlternateAsciiCommands is null
			   || _alternateAsciiSource != AsciiCommand
			   || !AlternateAsciiCommands.ContainsKey(hemReceiver.PortToConfigure))
			{
				AlternateAsciiCommands = PopulateAlternateAsciiCommands(CommandId, AsciiCommand!);
				_alternateAsciiSource = AsciiCommand;
			}

            if(AlternateAsciiCommands is null)
            {
                Logger.LogError("Port aware commands should supply alternate commands");
                return;
            }

            // The map must contain PortToConfigure after the rebuild, or the indexer throws.
            await receiver.SendCommand(AlternateAsciiCommands[hemReceiver.PortToConfigure]).ConfigureAwait(false);
			
			return;
		}

		// Ordinary sends, and configuration of the connected port itself, fall through to the base
		// send.
		await base.OnSend(receiver, originatesAtConfiguration).ConfigureAwait(false);
	}
}
