using DorneBex.DataSync.Model.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Extensions to help with the custom metadata.
/// </summary>
public static class CustomMetaDataExtensions
{
    /// <summary>
    /// Create a copy of a meta data object with a new key added.
    /// </summary>
    /// <param name="record">Instance of the record to add to.</param>
    /// <param name="key">Key of the custom data to set.</param>
    /// <param name="value">Value to store with key, setting to null will remove it from the custom metadata.</param>
    /// <returns>A copy of the meta data with the new custom value included.</returns>
    public static Record WithCustomMetaData(this Record record, string key, object? value)
    {
        var metaData = record.MetaData;
        var newData = WithCustomMetaData(metaData, key, value);
        // When the record has no metadata yet, a new RecordMetaData is created to hold the custom
        // values.
        record = record with
        {
            MetaData = (record.MetaData ?? new RecordMetaData()) with { CustomMetaData = newData },
        };
        return record;
    }
    
    /// <summary>
    /// Create a copy of a meta data object with a new key added.
    /// </summary>
    /// <param name="metaData">Instance of the meta data to add to.</param>
    /// <param name="key">Key of the custom data to set.</param>
    /// <param name="value">Value to store with key, setting to null will remove it from the custom metadata.</param>
    /// <returns>A copy of the meta data with the new custom value included.</returns>
    private static Dictionary<string, object> WithCustomMetaData(this ICustomMetaData? metaData, string key, object? value)
    {
        // Works on a copy of the dictionary so the source metadata is left unchanged; a missing
        // dictionary starts as empty.
        var old = metaData?.CustomMetaData?.ToDictionary(k => k.Key, k => k.Value) ?? [];
        // A null value deletes the key; removing a key that is not there does nothing.
        if (value == null) old.Remove(key);
        else old[key] = value;
        return old;
    }

    /// <summary>
    /// Attempt to retrieve a custom key value and convert it to the given type.
    /// </summary>
    /// <param name="metaData">Object that provides access to custom metadata.</param>
    /// <param name="key">Key to lookup.</param>
    /// <param name="logger">Optional logger.</param>
    /// <typeparam name="T">Type to attempt to convert the value to.</typeparam>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public static T? GetCustomMetaData<T>(this ICustomMetaData metaData, string key, ILogger? logger = null)
    {
        if (metaData?.CustomMetaData is null) return default;
        if (string.IsNullOrEmpty(key)) return default;
        if (!metaData.CustomMetaData.ContainsKey(key))
        {
            // A key with a capital first letter falls back to the camel-case form, e.g. "Color" is
            // looked up again as "color"; lowercase keys get no fallback.
            if (char.IsUpper(key[0]))
            {
                key = char.ToLower(key[0]) + key[1..];
                if (!metaData.CustomMetaData.ContainsKey(key))
                    return default;
            }
            else
            {
                return default;
            }
        }
        var value = metaData.CustomMetaData[key];
        // Values read back from JSON arrive as JObject, JArray or string, so each form is
        // converted to T in its own way.
        if (value is T found) return found;
        if (value is JObject jObject) return jObject.ToObject<T>();
        if (value is JArray jArray) return jArray.ToObject<T>();
        if (value is string json)
        {
            // A string is returned unchanged when a string is requested; otherwise it is parsed as
            // JSON, which throws if it is not valid JSON.
            if(typeof(T) == typeof(string))
                return (T)(object)json;
            return JsonConvert.DeserializeObject<T>(json);
        }
        // A stored null gives the default value; any other type that cannot be converted is logged
        // and throws.
        if (value == null) return default;
        logger?.LogWarning("Failed to convert {Value} to {Type}", value, typeof(T));
        throw new InvalidOperationException($"Failed to convert {value.GetType().Name} to {typeof(T)}.");
    }

    /// <summary>
    /// Compare if two custom metadata instances are equal.
    /// </summary>
    /// <param name="left">Left hand side</param>
    /// <param name="right">Right hand side</param>
    /// <returns></returns>
    public static bool IsCustomMetaDataEqual(this ICustomMetaData left, ICustomMetaData right)
    {
        // This handles the same dictionary instance, or both dictionaries being null.
        if (Equals(left.CustomMetaData, right.CustomMetaData)) return true;
        // A null count differs from any real count, so a null and a non-null dictionary end up
        // here as unequal.
        if (left.CustomMetaData?.Count != right.CustomMetaData?.Count) return false;
        if (left.CustomMetaData is not null)
        {
            if (right.CustomMetaData is null) return false;
            foreach (var item in left.CustomMetaData)
            {
                // Values are compared with object.Equals, so JSON-parsed values such as JObject
                // compare by reference and may count as unequal even when their contents match.
                if (!right.CustomMetaData.ContainsKey(item.Key) 
                    || !Equals(right.CustomMetaData[item.Key], item.Value))
                    return false;
            }
        }
        else
        {
            return false;
        }
        return true;
    }
}
