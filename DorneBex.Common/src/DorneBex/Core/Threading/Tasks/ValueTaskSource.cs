/*
 * Pooled completion sources that back ValueTask and ValueTask<T> awaits without allocating a task
 * per wait. A borrower takes a source from a pool and hands out GetTask. It later completes that
 * round once, with a result, an exception or cancellation; an atomically exchanged flag lets only
 * the first of these take effect. Dispose ends the round: it cancels a still-pending waiter, and
 * when nothing was pending it resets the core, clears the flag and returns the source to the pool
 * recorded in Pool. The pools set that back-reference on Borrow and clear it on Return.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Sources;
using Microsoft.Extensions.ObjectPool;

namespace DorneBex.Core.Threading.Tasks
{
    public sealed class ValueTaskSource : IValueTaskSource, IDisposable
    {
        public ValueTaskSource()
        {
        }

        public void Dispose()
        {
            // Cancels any waiter that is still pending, so nothing stays blocked; a round cancelled
            // here is neither reset nor reused, so its waiter can still read the cancellation.
            var pending = _taskSource.GetStatus(_taskSource.Version) == ValueTaskSourceStatus.Pending;
            // The pending status is read before this call because cancelling moves a pending round
            // out of Pending. On a round that was already signalled, the flag makes this call a
            // no-op.
            TrySetCancelled();
            if (pending)
            {
                return;
            }

            // Reset advances Version, so a ValueTask from the finished round no longer matches the
            // core and the next GetTask gets a fresh token.
            _taskSource.Reset();

            // Cleared after Reset so the next borrower can signal again; without it every Try call
            // in later rounds would be ignored.
            _signaled = 0;

            // Pool is null for a source that was created directly or already returned, and then
            // the source is not put back anywhere.
            Pool?.Return(this);
        }

        void IValueTaskSource.GetResult(short token)
        {
            // The core rethrows a stored exception here, which is how an awaiter sees
            // TrySetException or cancellation. The bool payload is discarded.
            _taskSource.GetResult(token);
        }

        ValueTaskSourceStatus IValueTaskSource.GetStatus(short token)
        {
            return _taskSource.GetStatus(token);
        }

        void IValueTaskSource.OnCompleted(Action<object?> continuation, object? state, short token,
            ValueTaskSourceOnCompletedFlags flags)
        {
            _taskSource.OnCompleted(continuation, state, token, flags);
        }

        public void TrySetCancelled()
        {
            if (ShouldSignal())
            {
                _taskSource.SetException(new OperationCanceledException());
            }
        }

        public void TrySetResult()
        {
            if (ShouldSignal())
            {
                _taskSource.SetResult(true);
            }
        }

        public void TrySetException(Exception ex)
        {
            if (ShouldSignal())
            {
                _taskSource.SetException(ex);
            }
        }

        public ValueTask GetTask()
        {
            // The token is the current Version, so a task taken before the last Dispose refers to
            // the old round, not this one.
            return new ValueTask(this, _taskSource.Version);
        }

        private bool ShouldSignal()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and signals;
            // later or racing callers see 1. Example: TrySetResult followed by TrySetCancelled
            // completes with the result only.
            return Interlocked.Exchange(ref _signaled, 1) == 0;
        }

        private int _signaled;

        /// <summary>
        /// Not readonly because the core is a mutable struct, and calls made on a readonly copy
        /// would lose their state changes. RunContinuationsAsynchronously keeps awaiter
        /// continuations off the thread that calls a Try method.
        /// </summary>
        private ManualResetValueTaskSourceCore<bool> _taskSource = new()
            { RunContinuationsAsynchronously = true };

        internal ValueTaskSourcePool? Pool { get; set; }
    }

    public sealed class ValueTaskSourcePool : IDisposable
    {
        /// <summary>
        /// maxRetained bounds how many idle sources the pool keeps; sources returned beyond that
        /// count are not retained.
        /// </summary>
        public ValueTaskSourcePool(int maxRetained = DefaultMaxRetained)
        {
            var defaultOptions = new DefaultObjectPoolProvider
            {
                MaximumRetained = maxRetained
            };
            _pool = defaultOptions.Create<ValueTaskSource>();
        }

        public void Dispose()
        {
            _pool.TryDispose();
        }

        public ValueTaskSource Borrow()
        {
            var taskSource = _pool.Get();
            // Records the owning pool so the source's Dispose can return itself here.
            taskSource.Pool = this;
            return taskSource;
        }

        public void Return(ValueTaskSource taskSource)
        {
            _pool.Return(taskSource);
            // Cleared so a source sitting in the pool holds no pool reference until Borrow sets it
            // again.
            taskSource.Pool = null;
        }

        private const int DefaultMaxRetained = 128;
        private readonly ObjectPool<ValueTaskSource> _pool;
    }

    /// <summary>
    /// Same as the non-generic pool, but for ValueTaskSource&lt;T&gt;.
    /// </summary>
    public sealed class ValueTaskSourcePool<T> : IDisposable
    {
        public ValueTaskSourcePool(int maxRetained = DefaultMaxRetained)
        {
            var defaultOptions = new DefaultObjectPoolProvider()
            {
                MaximumRetained = maxRetained
            };
            _pool = defaultOptions.Create<ValueTaskSource<T>>();
        }

        public void Dispose()
        {
            _pool.TryDispose();
        }

        public ValueTaskSource<T> Borrow()
        {
            var taskSource = _pool.Get();
            taskSource.Pool = this;
            return taskSource;
        }

        public void Return(ValueTaskSource<T> taskSource)
        {
            _pool.Return(taskSource);
            taskSource.Pool = null;
        }

        private const int DefaultMaxRetained = 128;
        private readonly ObjectPool<ValueTaskSource<T>> _pool;
    }

    public sealed class ValueTaskSource<T> : IValueTaskSource<T>, IDisposable
    {
        public ValueTaskSource()
        {
        }

        public void Dispose()
        {
            // Cancels any pending waiter; as above, a round cancelled here is neither reset nor
            // reused, so its waiter can still read the cancellation.
            var pending = _taskSource.GetStatus(_taskSource.Version) == ValueTaskSourceStatus.Pending;
            // The same order as the non-generic Dispose applies: read the pending status first,
            // then cancel.
            TrySetCancelled();
            if (pending)
            {
                return;
            }

            _taskSource.Reset();
            _signaled = 0;

            Pool?.Return(this);
        }

        T IValueTaskSource<T>.GetResult(short token)
        {
            // Returns the value given to TrySetResult, or rethrows the stored exception.
            return _taskSource.GetResult(token);
        }

        ValueTaskSourceStatus IValueTaskSource<T>.GetStatus(short token)
        {
            return _taskSource.GetStatus(token);
        }

        void IValueTaskSource<T>.OnCompleted(Action<object?> continuation, object? state, short token,
            ValueTaskSourceOnCompletedFlags flags)
        {
            _taskSource.OnCompleted(continuation, state, token, flags);
        }

        public ValueTask<T> GetTask()
        {
            return new ValueTask<T>(this, _taskSource.Version);
        }

        public void TrySetCancelled()
        {
            if (ShouldSignal())
            {
                _taskSource.SetException(new OperationCanceledException());
            }
        }

        public void TrySetException(Exception ex)
        {
            if (ShouldSignal())
            {
                _taskSource.SetException(ex);
            }
        }

        public void TrySetResult(T result)
        {
            if (ShouldSignal())
            {
                _taskSource.SetResult(result);
            }
        }

        private bool ShouldSignal()
        {
            return Interlocked.Exchange(ref _signaled, 1) == 0;
        }

        private int _signaled;

        private ManualResetValueTaskSourceCore<T> _taskSource = new() { RunContinuationsAsynchronously = true };
        internal ValueTaskSourcePool<T>? Pool { get; set; }
    }
}
