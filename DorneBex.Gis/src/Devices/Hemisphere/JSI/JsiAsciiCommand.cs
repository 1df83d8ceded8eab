/*
 * Base for JSI queries that are wrapped in a $JRELAY,A relay sentence. It turns the given ids into
 * the outgoing command and the expected response identifier, and sets a two-second default
 * timeout.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere.JSI;

public abstract class JsiAsciiCommand : HemisphereAsciiCommand
{
    private const string Prefix         = "$JRELAY,A,$PJSI,";
    private const string ResponsePrefix = "PJSI,";

    private readonly StringBuilder _stringResponseData = new();

    /// <summary>
    /// For id and command "BUILD" the response id becomes "PJSI,BUILD" and the sent text becomes
    /// "$JRELAY,A,$PJSI,BUILD\r\n". Leading '$' is trimmed so callers may pass it or not.
    /// </summary>
    protected internal JsiAsciiCommand(string commandId, string command, ILogger<JsiAsciiCommand> logger)
        : base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n", logger)
    {
        // This runs before a derived constructor's body, so a subclass or object initializer can
        // still change the timeout.
        Timeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Builds the same command and response id as the first constructor and passes fixedReply on to
    /// the base command.
    /// </summary>
    protected internal JsiAsciiCommand(string commandId, string command, string fixedReply,
        ILogger<JsiAsciiCommand> logger)
        : base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n", fixedReply,
            logger)
    {
        Timeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// The byte form drops leading '$' bytes but appends no "\r\n", so the caller's bytes must
    /// carry any terminator.
    /// </summary>
    protected internal JsiAsciiCommand(string commandId, byte[] command, ILogger<JsiAsciiCommand> logger)
        : base($"{ResponsePrefix}{commandId.TrimStart('$')}",
            Encoding.UTF8.GetBytes(Prefix).Concat(command.SkipWhile(b => b == '$')).ToArray(), logger)
    {
        Timeout = TimeSpan.FromSeconds(2);
    }
}
