/*
 * Runs a control loop on a background task and feeds it commands through an unbounded channel.
 * Each command read from the channel goes to PreviewCommand and then completes every registered
 * waiter whose predicate matches. A command that no waiter matches at that moment is not kept, so
 * control loops register waiters before signalling readiness. Start and Stop share a semaphore.
 * Start first tears down any previous channel and control task, then launches a new loop and
 * returns once it is ready. Dispose starts Stop without waiting for it.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator.H2;

public abstract partial class CommandProcessor<TCommand> : IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CancellationTokenSource _cancellationTokenSource;
    private DataChannel<TCommand> _commandChannel;
    /// <summary>
    /// Pending waiters; swapped atomically because the channel reader and waiting callers change
    /// the list concurrently.
    /// </summary>
    private ImmutableList<CommandCompletion> _completions = ImmutableList<CommandCompletion>.Empty;
    private Task _controlTask;

    protected CommandProcessor(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger(GetType());
    }

    protected ILogger Logger { get; }

    public void Dispose()
    {
        Dispose(true);
    }

    public async Task SendCommand(TCommand command)
    {
        // Throws if Start has never run.
        if (_commandChannel == null)
            throw new InvalidOperationException("The command processor channel is not available. Has the processor been started?");

        await _commandChannel.Write(command);
    }

    [SuppressMessage("Reliability", "CA2009:Do not call ToImmutableArray on an ImmutableArray value")]
    public virtual async Task Start()
    {
        using (await _lock.WaitAsyncAsDisposable())
        {
            // If we already have a command channel shut it down and wait for it exit
            if (_commandChannel != null)
                await _commandChannel.DisposeAsync();
            
            _cancellationTokenSource?.Cancel();
            if (_controlTask != null)
                await _controlTask;
            
            // Create our new comman channel and start our control task waiting until it signals that everything
            // is ready to process commands.
            _commandChannel = DataChannel.CreateUnbounded<TCommand>(ProcessCommand);
            _cancellationTokenSource = new CancellationTokenSource();
            var controlSignal = new ControlReadySignal();
            _controlTask = Task.Run(async () =>
            {
                try
                {
                    await ControlTask(_cancellationTokenSource.Token, controlSignal);
                }
                catch(OperationCanceledException)
                { }
                catch(Exception ex)
                {
                    Logger.LogError(ex, "An emulator control task failed");
                }
                finally
                {
                    // Signalled again here so Start does not hang when the loop fails or ends
                    // before signalling; the extra signal is ignored.
                    controlSignal.SignalReadiness();
                }
            });
            // Start returns once the control task has registered its first waiters or has ended.
            await controlSignal.WaitForReady(_cancellationTokenSource.Token);
        }
    }

    private async Task ProcessCommand(TCommand command, CancellationToken cancellationToken)
    {
        await PreviewCommand(command).ConfigureAwait(false);
        
        // complete any command waiters
        ImmutableInterlocked.Update(ref _completions, completions =>
        {
            // Update may run this lambda more than once under contention, which is harmless
            // because completing an already completed waiter does nothing. The builder gathers the
            // waiters just completed, so one command can satisfy several waiters and they are all
            // removed.
            var pendingCompletions = ImmutableList<CommandCompletion>.Empty.ToBuilder();
            foreach (var completion in completions)
            {
                if (completion.TryComplete(command))
                    pendingCompletions.Add(completion);
            }

            return completions.RemoveRange(pendingCompletions);
        });
    }

    public virtual async Task Stop()
    {
        using (await _lock.WaitAsyncAsDisposable())
        {
            // The channel is disposed before the token is cancelled, and the control task is
            // awaited so Stop returns only after the loop has ended.
            if (_commandChannel != null)
                await _commandChannel.DisposeAsync();
            
            _cancellationTokenSource?.Cancel();

            if (_controlTask != null)
                await _controlTask;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;

        // Dispose returns without waiting for Stop to finish.
        Stop().SafeFireAndForget(Logger);
    }

    protected abstract Task ControlTask(CancellationToken cancellationToken, ControlReadySignal controlSignal);

    protected virtual Task PreviewCommand(TCommand command) => Task.CompletedTask;

    protected Task<TCommand> WaitAnyCommand(CancellationToken cancellationToken, params TCommand[] commands)
    {
        return WaitAnyCommand(commands, cancellationToken);
    }

    protected Task<TCommand> WaitAnyCommand(TCommand[] commands, CancellationToken cancellationToken)
    {
        // Array.IndexOf compares with the default equality for TCommand.
        return WaitCommandWhere(c => Array.IndexOf(commands, c) >= 0, cancellationToken);
    }

    protected Task WaitCommand(TCommand command, CancellationToken cancellationToken)
    {
        return WaitCommandWhere(c => Equals(c, command), cancellationToken);
    }

    protected Task<TCommand> WaitCommand(CancellationToken cancellationToken)
    {
        return WaitCommandWhere(_ => true, cancellationToken);
    }

    /// <summary>
    /// If the token is already cancelled, Register runs CancelCompletion at once and the await
    /// throws. The finally removes the waiter whether it matched or was cancelled, so the list
    /// keeps no finished entries.
    /// </summary>
    protected async Task<TCommand> WaitCommandWhere(Predicate<TCommand> predicate, CancellationToken cancellationToken)
    {
        var completion = new CommandCompletion(predicate);
        // Cancelling the token cancels this waiter, and it is removed from the list when the wait
        // ends.
        using var cancellationRegistration = cancellationToken.Register(CancelCompletion);

        ImmutableInterlocked.Update(ref _completions, l => l.Add(completion));
        try
        {
            return await completion.Task;
        }
        finally
        {
            ImmutableInterlocked.Update(ref _completions, l => l.Remove(completion));
        }

        void CancelCompletion() => completion.TryCancel();
    }

    private sealed class CommandCompletion : IDisposable
    {
        private readonly TaskCompletionSource<TCommand> _completion;
        private readonly Predicate<TCommand> _predicate;
        public CommandCompletion(Predicate<TCommand> predicate)
        {
            _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
            // Continuations run asynchronously, so awaiting code does not execute inside
            // ProcessCommand's Update lambda.
            _completion = new TaskCompletionSource<TCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task<TCommand> Task => _completion.Task;
        public void Dispose()
        {
            _completion.TrySetCanceled();
        }

        public bool TryComplete(TCommand command)
        {
            if (!_predicate(command)) return false;
                
            _completion.TrySetResult(command);
            return true;
        }

        internal void TryCancel() => _completion.TrySetCanceled();
    }

    public sealed class ControlReadySignal
    {
        private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// TrySetResult makes repeated signals harmless.
        /// </summary>
        public void SignalReadiness() => _completion.TrySetResult(true);

        internal async Task WaitForReady(CancellationToken token)
        {
            // Throws if the token is cancelled before readiness is signalled.
            await _completion.Task.WaitAsync(token);
        }
    }
}
