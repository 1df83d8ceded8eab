namespace DorneBex.Core.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Least-recently-used cache with at most maxItems entries; every public member takes a single
	/// lock.
	/// </summary>
	public class ConcurrentLruCache<TKey, TValue>
	{
		private readonly object _cacheLock = new object();

		private readonly Dictionary<TKey, TValue> _cache;

		private readonly List<TKey> _lruList;

		private readonly int _maxItems;

		private readonly Func<TKey, TValue> _valueCreateFunc;

		public ConcurrentLruCache(Func<TKey, TValue> valueCreateFunc, int maxItems)
		{
			if (valueCreateFunc == null)
			{
				throw new ArgumentNullException(nameof(valueCreateFunc));
			}

			if (maxItems < 1)
			{
				throw new ArgumentException("The max items must be greater than 0.");
			}

			this._valueCreateFunc = valueCreateFunc;
			this._maxItems = maxItems;

			this._cache = new Dictionary<TKey, TValue>(maxItems);
			this._lruList = new List<TKey>(maxItems);
		}

		/// <summary>
		/// Update, or add if not found, all the items in the IEnumerable, using the valueFunc
		/// </summary>
		/// <param name="keys">enumerable of keys</param>
		/// <param name="valueFunc">how to create the new value items</param>
		public void BulkOverride(IEnumerable<TKey> keys, Func<TKey, TValue> valueFunc)
		{
			lock (this._cacheLock)
			{
				foreach (TKey key in keys)
				{
					// valueFunc runs while the lock is held, and a key repeated in keys is stored
					// once, keeping the last value.
					this.UpdateCache(key, valueFunc(key), !this._cache.ContainsKey(key));
				}
			}
		}

		/// <summary>
		/// Retrieve the item, promoting it to recently used, or create it using the passed-in delegate, if it is not found.
		/// </summary>
		public TValue Get(TKey key)
		{
			lock (this._cacheLock)
			{
				TValue value;
				bool newValue = false;

				if (!this.InternalTryGetValueFromCache(key, out value))
				{
					// The create function runs inside the lock, so a slow one blocks every other
					// caller, and one that calls back into this cache runs again on the same
					// thread.
					value = this._valueCreateFunc(key);
					newValue = true;
				}

				this.UpdateCache(key, value, newValue);

				return value;
			}
		}

		/// <summary>
		/// Removes item from Cache, or does nothing if not found. 
		/// </summary>
		public void Invalidate(TKey key)
		{
			lock (this._cacheLock)
			{
				this.RemoveKeyFromCache(key);
			}
		}

		/// <summary>
		/// Removes all item from the cache which match the predicate.
		/// </summary>
		public void Invalidate(Func<TKey, bool> keyPredicate)
		{
			lock (this._cacheLock)
			{
				// ToList copies the matching keys before removal, because removing while
				// enumerating Keys would throw.
				var foundKeys = this._cache.Keys.Where(keyPredicate).ToList();

				foreach (var key in foundKeys)
				{
					this.RemoveKeyFromCache(key);
				}
			}
		}

		/// <summary>
		/// Removes all keys from the cache. 
		/// </summary>
		public void InvalidateAll()
		{
			lock (this._cacheLock)
			{
				this._cache.Clear();
				this._lruList.Clear();
			}
		}

		/// <summary>
		/// Updates or Adds the passed-in value and key to the cache, and promotes it to most recently used.
		/// </summary>
		public void Override(TKey key, TValue value)
		{
			lock (this._cacheLock)
			{
				this.UpdateCache(key, value, !this._cache.ContainsKey(key));
			}
		}

		/// <summary>
		/// Looks for the key in the cache and gets if present. 
		/// If the cache doesn't contain the key, default(value) is set and false is returned.
		/// NOTE: will not call the value create func, even if created with one. 
		/// </summary>
		public bool TryGetValue(TKey key, out TValue value)
		{
			// Finding a key does not promote it, so reads made here do not protect an entry from
			// being evicted.
			lock (this._cacheLock)
			{
				return this.InternalTryGetValueFromCache(key, out value);
			}
		}

		private bool InternalTryGetValueFromCache(TKey key, out TValue value)
		{
			if (this._cache.ContainsKey(key))
			{
				value = this._cache[key];
				return true;
			}

			value = default;
			return false;
		}
		
		/// <summary>
		/// List.Remove scans the list, so every promotion takes time that grows with the cache
		/// size.
		/// </summary>
		private void PromoteKey(TKey key)
		{
			this._lruList.Remove(key);
			this._lruList.Add(key);
		}

		private void RemoveKeyFromCache(TKey key)
		{
			this._cache.Remove(key);
			this._lruList.Remove(key);
		}

		/// <summary>
		/// Evicts from the front of _lruList, the least recently used end, until there is room for
		/// one more. Example: maxItems 3 with 3 entries removes the oldest so a fourth key fits.
		/// </summary>
		private void TrimCacheIfNeeded()
		{
			while (this._cache.Count >= this._maxItems && this._lruList.Count > 0)
			{
				var oldestKey = this._lruList[0];
                this.RemoveKeyFromCache(oldestKey);
			}
		}

		/// <summary>
		/// The trim has to come before Add, or the count would go above maxItems.
		/// </summary>
		private void UpdateCache(TKey key, TValue value, bool newValue)
		{
			if (newValue)
			{
				this.TrimCacheIfNeeded();
				this._cache.Add(key, value);
			}
			else
			{
				this._cache[key] = value;
			}

			this.PromoteKey(key);
		}
	}
}
