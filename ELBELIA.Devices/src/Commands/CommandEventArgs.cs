/*
 * Event data that carries the key of the command the event is about.
 */
namespace ELBELIA.Devices.Commands;

public class CommandEventArgs<T>(T commandKey) : EventArgs
{
    public T CommandKey { get; } = commandKey;
}
