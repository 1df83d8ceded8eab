/*
 * Fixed-capacity circular buffer. Add writes at _head, while Peek and Remove read from _tail, and
 * both indices wrap to zero at Capacity. Count tracks how many items lie between the two indices.
 * When an Add would overflow, the OverflowBehavior given to the constructor decides whether
 * surplus input is dropped, the oldest items are overwritten, or an exception is thrown.
 */
using System;

namespace DorneBex.Core
{
	public class RingBuffer<T>
	{
		private readonly T[] _buffer;
		private readonly OverflowBehavior _overflowBehavior;

		private int _head;
		private int _tail;

		public RingBuffer(int capacity, OverflowBehavior overflowBehavior = OverflowBehavior.Throw)
		{
			_overflowBehavior = overflowBehavior;
			Capacity = capacity;
			_buffer = new T[capacity];
		}

		public int Capacity { get; }

		public int Count { get; private set; }

		/// <summary>
		/// Returns how many items of data were consumed, counting any that were overwritten
		/// straight away; with Discard this can be less than data.Length.
		/// </summary>
		public int Add(T[] data)
		{
			var totalInsertedData = 0;
			var dataLength = data.Length;

			if (dataLength + Count > Capacity)
			{
				switch (_overflowBehavior)
				{
					case OverflowBehavior.Discard:
						{
							// Only what fits is written: capacity 8, Count 6 and 5 new items
							// insert 2 and drop 3.
							dataLength = Capacity - Count;
							break;
						}
					case OverflowBehavior.Overwrite:
						{
							// The tail moves past the oldest items to make room: capacity 8, Count
							// 6 and 5 new items give an overflow of 3, so Count drops to 3 and
							// ends at 8 after the write.
							var overflowLength = dataLength + Count - Capacity;

							if (overflowLength > Count)
							{
								// Only the newest Capacity items are kept; the leading ones count as written and overwritten.
								overflowLength = Count;
								totalInsertedData = dataLength - Capacity;
								dataLength = Capacity;
								// Count goes temporarily negative so that adding the full
								// totalInsertedData at the end leaves it at Capacity. With
								// capacity 4, Count 2 and 10 items, the last 4 items are kept,
								// Count ends at 4 and the method returns 10.
								Count -= totalInsertedData;
							}

							_tail += overflowLength;
							Count -= overflowLength;

							if (_tail > Capacity)
								_tail %= Capacity;

							break;
						}
					case OverflowBehavior.Throw:
						throw new InvalidOperationException("Cannot add data to ring buffer. Added data would exceed buffer capacity.");
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			while (dataLength > 0)
			{
				// Writes in at most two chunks per wrap, first up to the end of the array and then
				// from index 0.
				var toInsert = Capacity - _head;

				if (toInsert > dataLength)
					toInsert = dataLength;

				Array.Copy(data, totalInsertedData, _buffer, _head, toInsert);

				totalInsertedData += toInsert;
				dataLength -= toInsert;
				_head += toInsert;

				if (_head >= Capacity)
					_head %= Capacity;
			}

			Count += totalInsertedData;

			return totalInsertedData;
		}

		public void Clear()
		{
			// Only the indices and Count are reset; old elements stay in the array, still
			// referenced, until they are overwritten.
			_head = 0;
			_tail = 0;
			Count = 0;
		}

		public T[] Peek(int count)
		{
			if (count > Count)
				throw new ArgumentException(@"Count must be less than or equal to the number of items in the ring buffer.");

			// Reads from a copy of _tail, so nothing is consumed and a later Remove returns the
			// same items.
			var index = _tail;
			var data = new T[count];
			var dataIndex = 0;

			while (count > 0)
			{
				var copyCount = Capacity - index;

				if (copyCount > count)
					copyCount = count;

				Array.Copy(_buffer, index, data, dataIndex, copyCount);

				dataIndex += copyCount;
				index += copyCount;
				count -= copyCount;

				if (index >= Capacity)
					index %= Capacity;
			}

			return data;
		}

		/// <summary>
		/// Works like Peek but advances _tail and lowers Count, which frees those slots for Add.
		/// </summary>
		public T[] Remove(int count)
		{
			if (count > Count)
				throw new ArgumentException(@"Count must be less than or equal to the number of items in the ring buffer.");

			var data = new T[count];
			var dataIndex = 0;

			while (count > 0)
			{
				var copyCount = Capacity - _tail;

				if (copyCount > count)
					copyCount = count;

				Array.Copy(_buffer, _tail, data, dataIndex, copyCount);

				dataIndex += copyCount;
				_tail += copyCount;
				count -= copyCount;

				if (_tail >= Capacity)
					_tail %= Capacity;
			}

			Count -= dataIndex;

			return data;
		}

		/// <summary>
		/// Chosen once in the constructor; Throw is the default.
		/// </summary>
		public enum OverflowBehavior
		{
			Discard,
			Overwrite,
			Throw
		}
	}
}
