/*
 * Completion event data that adds whether the command was handled to its key.
 */
namespace ELBELIA.Devices.Commands;

public class CompletedCommandEventArgs<T>(T commandKey, bool handled) : CommandEventArgs<T>(commandKey)
{
    public bool Handled { get; } = handled;
}
