/*
 * Thread-safe FIFO queue: Send adds items, and WaitMessage blocks until one exists. Queue access
 * goes through _lock. _messageAvailable is set by Send and reset by Take or Clear when the queue
 * empties, so it is signalled while items are queued.
 */
namespace DorneBex.Core;

public class MessageQueue<T> : IDisposable
{
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Blocks a pool thread with no cancellation until a message arrives.
    /// </summary>
    public Task<T> AwaitMessage() => Task.Run(() => WaitMessage());

    public void Clear()
    {
        Lock(() =>
        {
            _messages.Clear();
            _messageAvailable.Reset();
        });
    }

    public void Send(T message)
    {
        Lock(() =>
        {
            _messages.Enqueue(message);
            _messageAvailable.Set();
        });
    }

    public T WaitMessage(CancellationToken cancellationToken = default(CancellationToken))
    {
        // _waitLock admits one waiter at a time.
        return WaitLock(() =>
        {
            lock (_lock)
            {
                if (_messages.Count > 0)
                {
                    return Take();
                }
            }

            // After a wake, Clear may already have emptied the queue, so an empty queue loops back
            // to waiting; a cancelled token makes Wait throw.
            while (true)
            {
                _messageAvailable.Wait(cancellationToken);
                lock (_lock)
                {
                    if (_messages.Count > 0)
                    {
                        return Take();
                    }
                }
            }
        });
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        _messageAvailable.Dispose();
    }

    private void Lock(Action proc)
    {
        lock (_lock)
        {
            proc();
        }
    }

    private TOut Lock<TOut>(Func<TOut> proc)
    {
        lock (_lock)
        {
            return proc();
        }
    }

    private T Take()
    {
        return Lock(() =>
        {
            var result = _messages.Dequeue();
            if (_messages.Count == 0)
            {
                _messageAvailable.Reset();
            }

            return result;
        });
    }

    private TOut WaitLock<TOut>(Func<TOut> proc)
    {
        lock (_waitLock)
        {
            return proc();
        }
    }

    private readonly object _lock = new();
    private readonly ManualResetEventSlim _messageAvailable = new(false);
    private readonly Queue<T> _messages = new();
    private readonly object _waitLock = new();
}
