/*
 * Builds the two channel wrappers. A handler returning Task yields a DataChannel<T>, and one
 * returning ValueTask yields a ValueDataChannel<T>. The public bounded overloads differ only in
 * the BoundedChannelFullMode they pass, Wait for CreateBounded, and all forward to a private
 * CreateBounded that creates the channel. The unbounded factories create theirs inline. Every
 * factory throws for a null handler before the channel or wrapper exists, so no background loop is
 * started for a bad call.
 */
using System.Threading.Channels;

namespace DorneBex.Core
{
    public sealed class DataChannel
    {
        #region Static methods

        /// <summary>
        /// Wait mode: once capacity items are queued, Write waits for room and TryWrite returns
        /// false, so nothing is discarded. itemDropped is forwarded but has nothing to report in
        /// this mode.
        /// </summary>
        public static ValueDataChannel<T> CreateBounded<T>(int capacity,
            Func<T, CancellationToken, ValueTask> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.Wait,
                itemDropped);
        }

        /// <summary>
        /// Parameter order differs from the private CreateBounded, where capacity comes after the
        /// two handlers; the forwarding call reorders them.
        /// </summary>
        public static DataChannel<T> CreateBounded<T>(int capacity,
            Func<T, CancellationToken, Task> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.Wait, itemDropped);
        }

        /// <summary>
        /// DropNewest: writing to a full channel removes the most recently queued item to make
        /// room. For example, with capacity 2 holding a and b, writing c removes b, leaves a and c
        /// queued, and passes b to itemDropped.
        /// </summary>
        public static ValueDataChannel<T> CreateBoundedWithDropNewest<T>(int capacity,
            Func<T, CancellationToken, ValueTask> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropNewest,
                itemDropped);
        }

        public static DataChannel<T> CreateBoundedWithDropNewest<T>(int capacity,
            Func<T, CancellationToken, Task> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropNewest,
                itemDropped);
        }

        /// <summary>
        /// DropOldest: with capacity 2 holding a and b, writing c removes a, leaves b and c queued,
        /// and passes a to itemDropped.
        /// </summary>
        public static ValueDataChannel<T> CreateBoundedWithDropOldest<T>(int capacity,
            Func<T, CancellationToken, ValueTask> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropOldest,
                itemDropped);
        }

        public static DataChannel<T> CreateBoundedWithDropOldest<T>(int capacity,
            Func<T, CancellationToken, Task> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropOldest,
                itemDropped);
        }

        /// <summary>
        /// DropWrite: the incoming item is discarded when the channel is full while the write still
        /// reports success. The discarded item goes to itemDropped.
        /// </summary>
        public static ValueDataChannel<T> CreateBoundedWithDropWrite<T>(int capacity,
            Func<T, CancellationToken, ValueTask> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropWrite,
                itemDropped);
        }

        public static DataChannel<T> CreateBoundedWithDropWrite<T>(int capacity,
            Func<T, CancellationToken, Task> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, Action<T> itemDropped = null)
        {
            return CreateBounded(handler, errorHandler, capacity, singleWriter, BoundedChannelFullMode.DropWrite,
                itemDropped);
        }

        /// <summary>
        /// The unbounded channel never waits or drops, so the queue grows with whatever the handler
        /// has not yet consumed. SingleReader is left at its default here, unlike the bounded
        /// factories.
        /// </summary>
        public static ValueDataChannel<T> CreateUnbounded<T>(Func<T, CancellationToken, ValueTask> handler,
            Action<Exception> errorHandler = null, bool singleWriter = false)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var channel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
            {
                AllowSynchronousContinuations = false,
                SingleWriter = singleWriter
            });
            return new ValueDataChannel<T>(handler, errorHandler, channel);
        }

        public static DataChannel<T> CreateUnbounded<T>(Func<T, CancellationToken, Task> handler,
            Action<Exception> errorHandler = null, bool singleWriter = false)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var channel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
            {
                AllowSynchronousContinuations = false,
                SingleWriter = singleWriter
            });
            return new DataChannel<T>(handler, errorHandler, channel);
        }

        /// <summary>
        /// Capacity is passed to BoundedChannelOptions, which throws for values below 1.
        /// SingleReader is set because the wrapper's loop is the only reader.
        /// AllowSynchronousContinuations is off, so completing a writer's call does not run the
        /// reader's continuation inline on the writer's thread.
        /// </summary>
        private static ValueDataChannel<T> CreateBounded<T>(Func<T, CancellationToken, ValueTask> handler,
            Action<Exception> errorHandler, int capacity, bool singleWriter, BoundedChannelFullMode fullMode,
            Action<T> itemDropped = null)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var channel = Channel.CreateBounded(new BoundedChannelOptions(capacity)
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = singleWriter,
                FullMode = fullMode
            }, itemDropped);
            return new ValueDataChannel<T>(handler, errorHandler, channel);
        }

        /// <summary>
        /// Same options as the ValueTask overload; only the wrapper built around the channel
        /// differs.
        /// </summary>
        private static DataChannel<T> CreateBounded<T>(Func<T, CancellationToken, Task> handler,
            Action<Exception> errorHandler, int capacity, bool singleWriter, BoundedChannelFullMode fullMode,
            Action<T> itemDropped = null)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var channel = Channel.CreateBounded(new BoundedChannelOptions(capacity)
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = singleWriter,
                FullMode = fullMode
            }, itemDropped);
            return new DataChannel<T>(handler, errorHandler, channel);
        }
        #endregion
    }
}
