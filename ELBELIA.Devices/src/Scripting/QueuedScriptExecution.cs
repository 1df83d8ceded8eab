/*
 * Awaitable handle for a queued script run: callers await the object itself, and the code that
 * runs the script settles it with Complete or Cancel. One TaskCompletionSource holds the outcome,
 * so only the first of Complete, Cancel or Dispose takes effect and later calls are ignored.
 * WhenAll awaits several handles in turn and rethrows their failures together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Devices.Scripting
{
    public abstract class QueuedScriptExecution : IDisposable
    {
        private readonly TaskCompletionSource<bool> _completion;
        
        private int _disposed;

        protected QueuedScriptExecution()
        {
            // RunContinuationsAsynchronously stops awaiting code from running inline on the thread
            // that calls Complete or Cancel.
            _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext)
        {
            return ((Task)_completion.Task).ConfigureAwait(continueOnCapturedContext);
        }

        /// <summary>
        /// GetAwaiter and ConfigureAwait let callers await an execution directly, with the bool
        /// result hidden behind a plain Task.
        /// </summary>
        public TaskAwaiter GetAwaiter()
        {
           return ((Task)_completion.Task).GetAwaiter();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Interlocked.Exchange lets disposal run only once, even under concurrent calls; a
            // still-pending execution becomes canceled.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            if (disposing)
            {
                Cancel();
            }
        }

        protected internal void Complete(Exception error = null)
        {
            if (error != null)
            {
                _completion.TrySetException(error);
            }
            else
            {
                _completion?.TrySetResult(true);
            }
        }

        protected internal void Cancel()
        {
            _completion?.TrySetCanceled();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static async Task WhenAll(params QueuedScriptExecution[] executions)
        {
            var errors = new List<ExceptionDispatchInfo>();
            // Awaits each execution in order, so one failure does not stop the remaining
            // executions from being awaited.
            foreach (var execution in executions)
            {
                try
                {
                    await execution.ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    errors.Add(ExceptionDispatchInfo.Capture(e));
                }
            }

            switch (errors.Count)
            {
                case 0:
                    return;
                case 1:
                    // A single failure is rethrown with its original stack trace kept.
                    errors[0].Throw();
                    break;
                default:
                    // Two or more failures are wrapped in one AggregateException; a canceled
                    // execution counts, because awaiting it throws.
                    throw new AggregateException(errors.Select(e => e.SourceException));
            }
        }
    }
}
