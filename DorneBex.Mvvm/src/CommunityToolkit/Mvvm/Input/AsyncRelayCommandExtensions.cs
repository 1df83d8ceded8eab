using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;

namespace CommunityToolkit.Mvvm.Input;

public static class AsyncRelayCommandExtensions
{
    // ConditionalWeakTable so that garbage collection of a command allows
    // for the garbage collection of the command's state value (which wouldn't happen with a Dictionary)
    private static readonly ConditionalWeakTable<IAsyncRelayCommand, DebounceState> Debouncers = new();

    // Helper to store the Cancellation Token and a lock per command
    private class DebounceState
    {
        public CancellationTokenSource Cts { get; set; }
        public object Lock { get; } = new object();
    }

    /// <summary>
    /// Debounces an asynchronous command.
    /// If executed multiple times within the <paramref name="delayMs"/> period, 
    /// only the last execution will occur after the delay.
    /// </summary>
    public static Task ExecuteDebouncedAsync(
        this IAsyncRelayCommand command,
        object parameter = null,
        int delayMs = 500)
    {
        // Retrieve or lazily create the state for this instance
        var state = Debouncers.GetOrCreateValue(command);

        // The lock makes cancelling the previous token and installing the new one atomic, so two
        // overlapping calls cannot both keep a live delay.
        lock (state.Lock)
        {
            // 1. Cancel previous delay if it exists
            state.Cts?.Cancel();
            // The cancelled source is disposed here, so the pending task for it must only observe
            // its token and never touch this instance through state.Cts again.
            state.Cts?.Dispose();

            // 2. Create new token
            state.Cts = new CancellationTokenSource();
            var token = state.Cts.Token;

            // 3. Start background task
            return Task.Run(async () =>
            {
                // Each call returns its own task; a superseded call completes normally without
                // running the command, because its cancellation is swallowed below.
                try
                {
                    // Wait
                    await Task.Delay(delayMs, token).ConfigureAwait(false);

                    // Execute on UI Thread
                    if (DorneBex.Mvvm.Mvvm.Current is {} app)
                    {
                        // The command runs through the UI dispatcher when an application context
                        // exists, so handlers that touch bound properties run on the UI thread.
                        await app.InvokeOnUIAsync(() => command.ExecuteAsync(parameter));
                    }
                    else
                    {
                        await command.ExecuteAsync(parameter).ConfigureAwait(false);
                    }

                }
                catch (TaskCanceledException)
                {
                    // Ignore cancellation
                }
                finally
                {
                    // Cleanup: Clear the reference only if we haven't been replaced 
                    // by a newer call
                    lock (state.Lock)
                    {
                        // Only the call that still owns the current source clears it; a superseded
                        // call sees a newer token and leaves the replacement untouched.
                        if (state.Cts is not null && state.Cts.Token == token)
                        {
                            // Dispose and null out to be clean
                            state.Cts.Dispose();
                            state.Cts = null;
                        }
                    }
                }
            }, token);
        }
    }
}
