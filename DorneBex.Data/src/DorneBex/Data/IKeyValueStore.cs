using System;

namespace DorneBex.Data
{
    /// <summary>
    /// A store of string values by key. The converters of <see cref="KeyValueStubs"/> turn typed
    /// values into the stored strings and back.
    /// </summary>
    public interface IKeyValueStore
    {
        bool ContainsKey(string key);

        /// <summary>
        /// Returns the converted value, or default when the key is not stored.
        /// </summary>
        T GetValue<T>(string key, Func<string, T> converter);

        void SetValue<T>(string key, T value, Func<T, string> converter);

        void Remove(string key);
    }
}
