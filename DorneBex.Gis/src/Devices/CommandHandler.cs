/*
 * Tracks one outstanding receiver command and lets callers await its result through a pooled
 * value-task source instead of a Task. Each handler takes a source at construction and binds an
 * awaiter to that source's current version. It later completes the source from a parsed reply, an
 * error or a timeout. EnableTimeout arms a timer that lets the command extend its deadline once
 * before failing. Dispose resets the source and returns it to the pool, so completion calls made
 * after disposal find no source and do nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Geometry.Geodesy;
using Microsoft.Extensions.ObjectPool;

namespace DorneBex.Gis.Devices;

public partial class CommandHandler: IDisposable
{
    /// <summary>
    /// Instances are recycled through a shared pool that keeps up to 256 objects, and each Reset
    /// advances the version, so an awaiter from an earlier use can no longer read this one.
    /// </summary>
    internal class CommandCompletion: IValueTaskSource<DeviceCommandResult>
    {
        private static readonly ObjectPool<CommandCompletion> CompletionPool = new DefaultObjectPool<CommandCompletion>(new DefaultPooledObjectPolicy<CommandCompletion>(), 256);

        /// <summary>
        /// Continuations run asynchronously, so code resumed by an await does not run inside the
        /// lock held while the result is set.
        /// </summary>
        private ManualResetValueTaskSourceCore<DeviceCommandResult> _taskSource = new ManualResetValueTaskSourceCore<DeviceCommandResult>
        {
            RunContinuationsAsynchronously = true
        };


        public short Version => _taskSource.Version;

        private readonly object _completeSync = new object();

        public ValueTaskSourceStatus GetStatus(short token)
        {
            return _taskSource.GetStatus(token);
        }

        public void OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags)
        {
            _taskSource.OnCompleted(continuation, state, token, flags);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerHidden]
        public DeviceCommandResult GetResult(short token)
        {
            return _taskSource.GetResult(token);
        }

        public static CommandCompletion Get()
        {
            return CompletionPool.Get();
        }

        /// <summary>
        /// Clears the result and puts this object straight back in the pool, where another handler
        /// can take it.
        /// </summary>
        public void Reset()
        {
            _taskSource.Reset();
            CompletionPool.Return(this);
        }

        /// <summary>
        /// Setting a result on an already completed source throws InvalidOperationException, which
        /// is caught here. Only the first result or exception takes effect, and later ones are
        /// ignored.
        /// </summary>
        public void TryComplete(DeviceCommandResult value)
        {
            try
            {
                lock (_completeSync)
                {
                    _taskSource.SetResult(value);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void TrySetException(Exception exception)
        {
            try
            {
                lock (_completeSync)
                {
                    _taskSource.SetException(exception);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
    public sealed partial class CommandAwaiter: INotifyCompletion
    {
        private readonly ValueTaskAwaiter<DeviceCommandResult> _awaiter;

        internal CommandAwaiter(CommandCompletion completion)
        {
            // The version is captured now, so this awaiter is tied to the current generation of
            // the pooled source.
            _awaiter = new ValueTask<DeviceCommandResult>(completion, completion.Version).GetAwaiter();
        }

        public CommandAwaiter GetAwaiter()
        {
            return this;
        }
    }
    private readonly CommandAwaiter _awaiter;
    private readonly Action<CommandHandler, ReceiverReplyArgs>? _handler;
    private readonly Action<CommandHandler>? _onTimeout;
    private CancellationTokenSource? _cancellationTokenSource;
    private CommandCompletion? _completion;
    private readonly object _completionSync = new object();

    internal CommandHandler(ReceiverCommand command, Action<CommandHandler>? onTimeout, Action<CommandHandler, ReceiverReplyArgs>? handler)
    {
        Command = command ?? throw new ArgumentNullException(nameof(command));
        _onTimeout = onTimeout;
        _handler = handler;
        _completion = CommandCompletion.Get();
        _awaiter = new CommandAwaiter(_completion);
        Result = new DeviceCommandResult(command.CommandId);
    }

    public ReceiverCommand Command { get; }
    public DeviceCommandResult Result { get; }

    public void Dispose()
    {
        _cancellationTokenSource?.Dispose();
        lock (_completionSync)
        {
            _completion?.Reset();
            _completion = null;
        }
    }

    public void EnableTimeout(TimeSpan? timeoutOffset)
    {
        _cancellationTokenSource?.Dispose();
        // The deadline is the command's own timeout plus the optional offset. Calling this again
        // disposes the previous timer and starts a new one from now.
        _cancellationTokenSource = new CancellationTokenSource(Command.Timeout + (timeoutOffset??TimeSpan.Zero));
        _cancellationTokenSource.Token.Register(TryCancel);
    }

    public CommandAwaiter GetAwaiter()
    {
        return _awaiter;
    }

    public void HandleReply(ReceiverReplyArgs reply)
    {
        _handler?.Invoke(this, reply);
    }

    public void TryComplete()
    {
        // Result is marked complete before the awaiter is signalled, so a resumed caller sees a
        // finished result.
        Result.Complete();
        lock (_completionSync)
        {
            _completion?.TryComplete(Result);
        }
    }

    public void TrySetException(Exception exception)
    {
        Result?.Complete(exception);
        lock (_completionSync)
        {
            _completion?.TrySetException(exception);
        }
    }

    private void TryCancel()
    {
        var args = new ReceiverReplyArgs(string.Empty, TimeSpan.Zero);
        // The command is asked, with an empty reply, whether it wants more time. A positive span
        // arms one extra timer, and the failure is reported only when that timer fires. With zero
        // or negative time the handler fails at once, and the timeout callback runs, for example
        // to remove it from a pending list.
        var timeout = Command.OnTimeout(args);
        //if the command handlers indicate extending the timeout do that
        if (timeout.TotalMilliseconds > 0)
        {
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource(timeout);
            _cancellationTokenSource.Token.Register(() =>
            {
                TrySetException(new TimeoutException("Command " + Command.CommandId + " timed out waiting for a reply"));
                _onTimeout?.Invoke(this);
            });
            return;
        }
        TrySetException(new TimeoutException("Command " + Command.CommandId + " timed out waiting for a reply"));
        _onTimeout?.Invoke(this);
    }
}
