/*
 * Runs one background loop that reads items from a System.Threading.Channels channel and passes
 * each to an async handler. Handler exceptions go to an error callback. Producers call TryWrite or
 * Write. Complete or either Dispose closes the writer and waits for the loop. The loop, the
 * shutdown methods and disposal share three things: the cancellation source, the completion event
 * set when the loop exits, and the read task. The read task is set to null once shutdown has run,
 * so later shutdown calls return at once.
 */
using System.Threading.Channels;

namespace DorneBex.Core
{
    public sealed class DataChannel<T> : IDisposable, IAsyncDisposable
    {
        #region Fields
        /// <summary>
        /// Cancelled during shutdown. The sync path cancels at once; the async path cancels only
        /// after its first wait on the read task throws. After that, items the loop reads are
        /// disposed instead of handled.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Channel<T> _channel;
        /// <summary>
        /// Set in the loop's finally block, so it signals that the loop has ended whether it
        /// drained, was cancelled or threw.
        /// </summary>
        private readonly ManualResetEventSlim _completeEvent = new(false);
#pragma warning disable IDE1006
        /// <summary>
        /// 0 while live and 1 once Dispose or DisposeAsync has started. It is exchanged atomically,
        /// so only the first of those calls tears anything down.
        /// </summary>
        private int _disposed;
#pragma warning restore IDE1006
        private Task _readTask;
        #endregion

        #region Constructors

        internal DataChannel(Func<T, CancellationToken, Task> dataHandler, Action<Exception> errorHandler,
            Channel<T> channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _cancellationTokenSource = new CancellationTokenSource();
            // The loop starts as soon as the object is built, so items written right after
            // construction are picked up without any further call.
            _readTask = Task.Run(async () =>
            {
                await RunDataChannel(dataHandler, errorHandler);
            }, _cancellationTokenSource.Token);
        }
        #endregion

        #region Dispose
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // The 3-second timeout becomes a 5-second wait on the read task in CompleteRead. If
            // that wait throws, the source is cancelled and the loop gets up to 5 seconds more.
            await Complete(TimeSpan.FromSeconds(3));
            _cancellationTokenSource.Dispose();
            _completeEvent.Dispose();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // The sync path does not drain the queue. It closes the writer and cancels at once,
            // then blocks up to 3 seconds on the completion event; the event's result is not
            // checked before disposal.
            CompleteReadSync(TimeSpan.FromSeconds(3));
            _cancellationTokenSource.Dispose();
            _completeEvent.Dispose();
        }
        #endregion

        #region Methods

        /// <summary>
        /// A null timeout waits without limit for queued items to drain;
        /// no padding is added to Timeout.InfiniteTimeSpan.
        /// </summary>
        public Task Complete(TimeSpan? timeout = default)
        {
            timeout ??= Timeout.InfiniteTimeSpan;
            return CompleteRead(timeout.Value);
        }

        public bool TryWrite(T data)
        {
            return _channel.Writer.TryWrite(data);
        }

        public ValueTask Write(T data)
        {
            return _channel.Writer.WriteAsync(data);
        }
        #endregion

        #region Private methods

        private async Task CompleteRead(TimeSpan timeout)
        {
            try
            {
                if (_readTask == null)
                    return;
                if (_completeEvent.IsSet)
                    return;
                // Closing the writer makes WaitToReadAsync return false once the queued items are
                // read, so the loop ends after draining them.
                _channel?.Writer.TryComplete();
                var padded = timeout == Timeout.InfiniteTimeSpan ? timeout : timeout.Add(TimeSpan.FromSeconds(2));
                try
                {
                    await _readTask.WithTimeout(padded).ConfigureAwait(false);
                }
                catch
                {
                    // If the first wait throws, cancelling stops the loop from handling further
                    // items and lets it exit. The read task then gets one more padded wait, whose
                    // failure is swallowed.
                    if (_cancellationTokenSource != null)
                        await _cancellationTokenSource.CancelAsync();
                    try
                    {
                        await _readTask.WithTimeout(padded).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Don't care, just release slot
                        return;
                    }
                }
            }
            finally
            {
                // Cleared on every path, including the early returns, so any later Complete or
                // Dispose call returns at its first check.
                _readTask = null;
            }
        }

        private void CompleteReadSync(TimeSpan timeout)
        {
            try
            {
                if (_readTask == null)
                    return;
                if (_completeEvent.IsSet)
                    return;
                _channel?.Writer.TryComplete();
                _cancellationTokenSource?.Cancel();
                _completeEvent.Wait(timeout);
            }
            finally
            {
                _readTask = null;
            }
        }

        private async Task RunDataChannel(Func<T, CancellationToken, Task> dataHandler, Action<Exception> errorHandler)
        {
            try
            {
                var token = _cancellationTokenSource.Token;
                // Ends normally when the writer is closed and the queue is empty. Once the token
                // is cancelled, awaiting WaitToReadAsync throws, and the outer catch absorbs it.
                while (await _channel.Reader.WaitToReadAsync(token))
                    if (_channel.Reader.TryRead(out var value))
                    {
                        // If it's too late, dispose of the data
                        if (token.IsCancellationRequested)
                            await value.TryDisposeAsync().ConfigureAwait(false);
                        else
                            try
                            {
                                await dataHandler(value, token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException e)
                            {
                                // A cancellation raised after this channel's own token was
                                // cancelled is treated as shutdown and not reported. One raised
                                // while the token is still live came from the handler's own work
                                // and is reported.
                                if (!token.IsCancellationRequested)
                                    errorHandler?.Invoke(e);
                            }
                            catch (Exception e)
                            {
                                errorHandler?.Invoke(e);
                            }
                    }
            }
            catch
            {
                // Ignored, the read loop just ends
            }
            finally
            {
                _completeEvent.Set();
            }
        }
        #endregion
    }
}
