
/*
 * Error event data for a failed command, pairing its key with the message and optional inner
 * exception passed to the base class.
 */
namespace ELBELIA.Devices.Commands;

public class CommandFailedEventArgs<T> : ErrorEventArgs
{
    public CommandFailedEventArgs(T commandKey, string message, Exception innerException) : base(message,
        innerException)
    {
        CommandKey = commandKey;
    }

    public CommandFailedEventArgs(T commandKey, string message) : base(message)
    {
        CommandKey = commandKey;
    }

    public T CommandKey { get; }
}
