#nullable disable

using System.Collections;
using System.Collections.Generic;

namespace System.Collections.Concurrent
{
    // Represents a thread-safe collection of items that can be used in producer/consumer scenarios.
    public interface IProducerConsumerCollection<T> : IEnumerable<T>, ICollection
    {
        // Creates a snapshot of the POD
        T[] ToArray();

        // Provides a mechanism to copy the contents to an array
        void CopyTo(T[] array, int index);

        // Providers the means to remove and add elements
        bool TryAdd(T item);
        /// <summary>
        /// TryTake returns false and leaves item at its default when nothing can be removed; TryAdd
        /// returns false when the item is not accepted.
        /// </summary>
        bool TryTake(out T item);
    }
}
