namespace DorneBex.Core.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// The same LRU cache; Get and the members that change the cache take a lock on _cache.
	/// </summary>
	public class LruCache<TKey, TValue>
	{
		private readonly Dictionary<TKey, TValue> _cache;

		private readonly List<TKey> _lruList;

		private readonly int _maxItems;

		private readonly Func<TKey, TValue> _valueCreateFunc;

		public LruCache(Func<TKey, TValue> valueCreateFunc, int maxItems)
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
			// A key that appears twice in keys is stored once, keeping the value from its last
			// occurrence.
			lock (this._cache)
			{
				foreach (TKey key in keys)
				{
					this.UpdateCache(key, valueFunc(key), !this._cache.ContainsKey(key));
				}
			}
		}

		/// <summary>
		/// Retrieve the item, promoting it to recently used, or create it using the passed-in delegate, if it is not found.
		/// Thread-safe, caches getter. 
		/// </summary>
		public TValue Get(TKey key)
		{
			// The lock is on the dictionary itself; members that change the cache take it too.
			lock (this._cache)
			{
				TValue value;
				bool newValue = false;

				if (!this.InternalTryGetValueFromCache(key, out value))
				{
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
			// Takes the same lock as Get.
			lock (this._cache)
			{
				this.RemoveKeyFromCache(key);
			}
		}

		/// <summary>
		/// Removes all item from the cache which match the predicate.
		/// </summary>
		public void Invalidate(Func<TKey, bool> keyPredicate)
		{
			lock (this._cache)
			{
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
			lock (this._cache)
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
			lock (this._cache)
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
			// Does not promote the key or call the create function.
			return this.InternalTryGetValueFromCache(key, out value);
		}

		private bool InternalTryGetValueFromCache(TKey key, out TValue value)
		{
			if (this._cache.ContainsKey(key))
			{
				value = this._cache[key];
				return true;
			}

			value = default(TValue);
			return false;
		}

		/// <summary>
		/// Moves the key to the end of the list, which marks it as most recently used.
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

		private void TrimCacheIfNeeded()
		{
			// Makes room for one new entry by evicting from the least recently used end.
			while (this._cache.Count >= this._maxItems && this._lruList.Count > 0)
			{
				var oldestKey = this._lruList[0];
				this.RemoveKeyFromCache(oldestKey);
			}
		}

		private void UpdateCache(TKey key, TValue value, bool newValue)
		{
			if (newValue)
			{
				// Trimming before Add keeps the count at or below maxItems.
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
