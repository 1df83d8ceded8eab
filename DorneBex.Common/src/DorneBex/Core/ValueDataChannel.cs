/*
 * Runs one background loop that reads items from a System.Threading.Channels channel and awaits a
 * ValueTask-returning handler for each. Handler exceptions go to an error callback. Writers use
 * TryWrite or Write. Complete or either Dispose closes the writer and then waits for the loop to
 * exit. The loop and the shutdown methods share the cancellation source, the completion event set
 * when the loop ends, and the read task. The read task is set to null once shutdown has run, so
 * repeated shutdown calls return at once.
 */
using System.Threading.Channels;

namespace DorneBex.Core
{
    public sealed class ValueDataChannel<T> : IDisposable, IAsyncDisposable
    {
        #region Fields
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Channel<T> _channel;
        /// <summary>
        /// Set only in the loop's finally block, so it marks the loop's end whatever way it exited.
        /// CompleteReadSync waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _completeEvent = new(false);
#pragma warning disable IDE1006
        /// <summary>
        /// 0 while live and 1 after the first Dispose or DisposeAsync; the atomic exchange lets
        /// only that first call release resources.
        /// </summary>
        private int _disposed;
#pragma warning restore IDE1006
        private Task _readTask;
        #endregion

        #region Constructors

        internal ValueDataChannel(Func<T, CancellationToken, ValueTask> dataHandler, Action<Exception> errorHandler,
            Channel<T> channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _cancellationTokenSource = new CancellationTokenSource();
            // Starts the reader immediately, so the channel is consuming from the moment the
            // factory returns it.
            _readTask = Task.Run(async () =>
            {
                await RunValueDataChannel(dataHandler, errorHandler);
            }, _cancellationTokenSource.Token);
        }
        #endregion

        #region Dispose
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            await Complete(TimeSpan.FromSeconds(3));
            _cancellationTokenSource.Dispose();
            _completeEvent.Dispose();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Closes the writer and cancels straight away, then blocks for at most 3 seconds on
            // the event. Queued items the loop reads after cancellation are disposed rather than
            // handled.
            CompleteReadSync(TimeSpan.FromSeconds(3));
            _cancellationTokenSource.Dispose();
            _completeEvent.Dispose();
        }
        #endregion

        #region Methods

        /// <summary>
        /// A null timeout means Timeout.InfiniteTimeSpan, which waits without limit.
        /// </summary>
        public ValueTask Complete(TimeSpan? timeout = default)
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

        private async ValueTask CompleteRead(TimeSpan timeout)
        {
            // Adds 2 seconds to any finite timeout: 3 seconds from DisposeAsync gives a 5-second
            // wait, used once before cancelling and once after. The infinite value is kept as it
            // is.
            var wait = timeout == Timeout.InfiniteTimeSpan ? timeout : timeout.Add(TimeSpan.FromSeconds(2));
            try
            {
                if (_readTask == null)
                    return;
                if (_completeEvent.IsSet)
                    return;
                // Closing the writer lets the loop finish the queued items and then leave its wait
                // loop normally.
                _channel?.Writer.TryComplete();
                try
                {
                    await _readTask.WithTimeout(wait).ConfigureAwait(false);
                }
                catch
                {
                    // Cancelling only after a failed wait gives the handler the full padded time
                    // to drain the queue first.
                    if (_cancellationTokenSource != null)
                        await _cancellationTokenSource.CancelAsync();
                    try
                    {
                        await _readTask.WithTimeout(wait).ConfigureAwait(false);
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
                // Runs on every path, so the read task is forgotten even when both waits fail, and
                // later calls return at the first check.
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
                // The bool returned by Wait is ignored; disposal continues whether or not the loop
                // signalled within the timeout.
                _completeEvent.Wait(timeout);
            }
            finally
            {
                _readTask = null;
            }
        }

        private async Task RunValueDataChannel(Func<T, CancellationToken, ValueTask> dataHandler,
            Action<Exception> errorHandler)
        {
            try
            {
                var token = _cancellationTokenSource.Token;
                // Returns false after the writer is closed and the queue is empty. A cancelled
                // token makes the await throw, which the outer catch swallows.
                while (await _channel.Reader.WaitToReadAsync(token))
                    if (_channel.Reader.TryRead(out var value))
                    {
                        // If it's too late, dispose of the data
                        if (token.IsCancellationRequested)
                            await value.TryDisposeAsync().ConfigureAwait(false);
                        else
                            try
                            {
                                // The same token is passed to the handler, so cancelling during
                                // shutdown can stop work already in progress.
                                await dataHandler(value, token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException e)
                            {
                                // An OperationCanceledException that appears after this channel's
                                // token was cancelled is treated as shutdown and is not reported.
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
                // Signalling here, rather than after the loop, guarantees the event is set even
                // when the loop throws.
                _completeEvent.Set();
            }
        }
        #endregion
    }
}
