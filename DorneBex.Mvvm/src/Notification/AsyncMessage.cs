/*
 * A base for messages that the sender can await. Handlers add work through HandleAsync, and
 * awaiting the message waits on AsyncEvent.WaitForHandlers over the same private args.
 */
using System.Runtime.CompilerServices;

namespace DorneBex.Mvvm.Notification;

public abstract class AsyncMessage
{
    private readonly AsyncEventArgs _asyncEventArgs = new();

    public ValueTask HandleAsync(Func<ValueTask> handler)
    {
        return _asyncEventArgs.HandleAsync(handler);
    }

    public ValueTaskAwaiter GetAwaiter()
    {
        return AsyncEvent.WaitForHandlers(_asyncEventArgs).GetAwaiter();
    }
}
